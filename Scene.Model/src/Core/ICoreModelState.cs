/*
 * Model-wide status flags, the list of sync sources, and one StateChanged event that carries a
 * change type.
 */
using System;
using System.Collections.Generic;
using Scene.Model.Core.Entities;

namespace Scene.Model.Core {
    public interface ICoreModelState {
        bool IsNetworkError { get; }
        bool IsUnauthorized { get; }
        bool IsQuotaExceeded { get; }
        bool IsClientObsolete { get; }
        bool IsAccountDeleted { get; }
        bool IsClientUpdateAvailable { get; }
        bool IsClientDeleted { get; }
        IList<CImportSource> SyncSources { get; }

        event Action<CoreModelStateChangeType> StateChanged;
    }

    /// <summary>
    /// Has one value per boolean flag above, plus SyncSourcesChanged for the source list.
    /// StateChanged passes it so handlers can tell which value changed.
    /// </summary>
    public enum CoreModelStateChangeType {
        NetworkError,
        Unauthorized,
        AccountDeleted,
        QuotaExceeded,
        ClientObsolete,
        ClientDeleted,
        ClientUpdateAvailable,
        SyncSourcesChanged
    }
}
