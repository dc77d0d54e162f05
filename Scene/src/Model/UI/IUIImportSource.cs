/*
 * An import source as the UI sees it: its site type, path, caption, status, scan state and folder
 * and photo counts, with change notification through INotifyPropertyChanged. Asynchronous
 * operations change the path, synchronize, update caption or default-scan setting and fetch the
 * folder tree.
 */
using System;
using System.ComponentModel;
using Zalritia.Common;
using Zalritia.Common.Async;
using Scene.Model.Core.Entities;
using Scene.Model.Values;
using Scene.Model.Values.Requests;
using Scene.Model.Site;

namespace Scene.Model.UI {
    public interface IUIImportSource : IUIModelEntity, System.ComponentModel.INotifyPropertyChanged {
        int Id { get; }

        SiteType SiteType { get; }
        string Path { get; }
        string Caption { get; }
        string Name { get; }
        SourceStatus Status { get; }
        SiteStatus SiteStatus { get; }

        string ServerType { get; }
        bool IsDefaultScan { get; }
        bool IsScanCompleted { get; }
        DateTime? LastScanDate { get; }

        int TotalFolderCount { get; }
        int PreparingPhotoCount { get; }

        int PopulatedPhotoCount { get; }
        int UploadedPhotoCount { get; }
        int TotalPhotoCount { get; }

        IRxAsyncOperation SetPath(string path, bool force);
        IRxAsyncOperation<IPhotoSyncResult> Synchronize();
        IRxAsyncOperation UpdateCaption(string caption);
        IRxAsyncOperation UpdateDefaultScan(bool defaultScan);
        IRxAsyncOperation<IUISourceFolder> GetFolderTree(bool reload);
    }
}
