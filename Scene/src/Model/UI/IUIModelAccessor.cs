using System.Runtime.CompilerServices;
using Zalritia.Common;
using Zalritia.Common.Async;
using System;

namespace Scene.Model.UI {
    /// <summary>An anchor object that provides access to a unique model entities in the application.</summary>
    public interface IUIModelAccessor {
        IUIAccount Account { get; }
        IUILocalClient ThisClient { get; }

        IUILocalSite LocalSite { get; }
        IUIServer Server { get; }

        /// <summary>Begins an asynchronous operation in UI thread and model lock.</summary>
        DelegatingAsyncOperation<T> CreateUIOperation<T>(bool alwaysAsync);
        /// <summary>Executes an operation in UI thread and model lock.</summary>
        IRxAsyncOperation<T> ExecuteAsync<T>(Func<T> task, string name, bool completedInUI, TaskPriority priority);

        IRxAsyncOperation Logout();
        IRxAsyncOperation DeleteClient();
        void RestartApplication();

        /// <summary>
        /// Reports whether the application is shutting down.
        /// </summary>
        bool IsShutdown { get; }
    }
}
