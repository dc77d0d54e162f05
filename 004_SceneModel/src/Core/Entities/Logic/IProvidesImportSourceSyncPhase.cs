namespace Scene.Model.Core.Entities.Logic {
    public interface IProvidesImportSourceSyncPhase {
        ImportSourceSyncPhase Phase { get; }
    }

    /// <summary>
    /// Phases listed in the order a sync runs, ending with Completed.
    /// </summary>
    public enum ImportSourceSyncPhase {
        None = -1,
        ApplySiteFolders,
        RefreshStatus,
        ApplyServerFolders,
        PrepareSourceUpload,
        ScanPhotos,
        PopulatePhotos,
        PrepareFolderUpload,
        UploadPhotos,
        Completed
    }
}
