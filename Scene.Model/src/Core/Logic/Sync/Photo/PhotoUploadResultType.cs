namespace Scene.Model.Core.Logic.Sync.Photo {
    /// <summary>
    /// The outcome of a folder's photo pass when it is known without running one.
    /// </summary>
    internal enum PhotoUploadResultType {
        /// <summary>
        /// The folder has not changed since its last scan.
        /// </summary>
        Unmodified
    }
}
