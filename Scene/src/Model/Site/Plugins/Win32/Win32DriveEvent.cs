using System.Linq;

namespace Scene.Model.Site.Plugins.Win32 {
    /// <summary>
    /// Handler for DriveChanged on IWin32DriveWatcher.
    /// </summary>
    public delegate void Win32DriveEventHandler(object sender, Win32DriveEventArgs args);

    public enum Win32DriveEventType {
        /// <summary>A disk is added to the system.</summary>
        DriveAdded,
        /// <summary>A disk is removed from the system.</summary>
        DriveRemoved,
        /// <summary>A disk is about to be removed from the system.</summary>
        DriveRemoving,
        /// <summary>Requested to remove the disk, but received failure response from targeted application(s).</summary>
        DriveRemoveFailed,
        /// <summary>
        /// The status information of the disk is changed,
        /// and such hints have received through the IOControl feature of the device driver.
        /// Such notifications are sometimes not available.
        /// </summary>
        StatusChanged,
    }
}
