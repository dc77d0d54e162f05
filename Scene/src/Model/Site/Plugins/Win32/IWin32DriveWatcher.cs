namespace Scene.Model.Site.Plugins.Win32 {
    /// <summary>
    /// Provides data or process about Win32 raw drive event / detail notifications.
    /// </summary>
    public interface IWin32DriveWatcher {
        /// <summary>
        /// Watches all drives.
        /// </summary>
        void WatchDrives();

        /// <summary>
        /// Watches the drive.
        /// </summary>
        /// <param name="driveLetter"></param>
        void WatchDrive(char driveLetter);

        /// <summary>
        /// Finishes (possibly uninstalls) the drive watching.
        /// </summary>
        /// <param name="driveLetter"></param>
        void StopWatchDrive(char driveLetter);
        /// <summary>
        /// Stops all drive watching.
        /// </summary>
        void Stop();

        bool IsWatching { get; }
        /// <summary>
        /// Raised for the events listed in Win32DriveEventType.
        /// </summary>
        event Win32DriveEventHandler DriveChanged;
    }
}
