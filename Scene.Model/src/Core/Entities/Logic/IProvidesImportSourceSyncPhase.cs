namespace Scene.Model.Core.Entities.Logic {
    public interface IProvidesImportSourceSyncPhase {
        ImportSourceSyncPhase Phase { get; }
    }

    /// <summary>
    /// Phases listed in the order a sync runs, ending with Completed.
    /// </summary>
    public enum ImportSourceSyncPhase {
        ApplySiteFolders,
        RefreshStatus,
        ApplyServerFolders,
        PrepareSourceUpload,
        ScanPhotos,
        PopulatePhotos,
        PrepareFolderUpload,
        UploadPhotos,
        Completed,

        /// <summary>
        /// No step has run yet: a sync begins at the first phase.
        /// </summary>
        None = ApplySiteFolders
    }
}
