/*
 * A source folder as the UI sees it: scan type, paths, names, child folders and photo counts, with
 * change notification, disposal, and asynchronous operations to include it, optionally with its
 * children, or exclude it.
 */
using System;
using Zalritia.Common;
using Scene.Model.Values;
using System.Collections.Generic;

namespace Scene.Model.UI {
    public interface IUISourceFolder : IUIModelEntity, System.ComponentModel.INotifyPropertyChanged, IDisposable {
        int Id { get; }
		FolderScanType ScanType { get; }
		string ServerType { get; }
        string DevicePath { get; }
        string Name { get; }
        string Caption { get; }
        bool IsExcludedInChildren { get; }
        /// <summary>Gets or sets children. You must copy whole and replace this collection to update.</summary>
        IList<IUISourceFolder> Children { get; }

        int PreparingPhotoCount { get; }

        int PopulatedPhotoCount { get; }
        int UploadedPhotoCount { get; }
        int TotalPhotoCount { get; }

        IRxAsyncOperation Include(bool includeRecursively);
        IRxAsyncOperation Exclude();
    }
}
