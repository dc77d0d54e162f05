using System;

namespace Scene.Model.Site.Plugins.Win32 {
    /// <summary>
    /// Arguments of DriveChanged on IWin32DriveWatcher: what happened, and to which drive.
    /// </summary>
    public class Win32DriveEventArgs : EventArgs {
        public Win32DriveEventArgs(Win32DriveEventType type, char driveLetter) {
            Type = type;
            DriveLetter = driveLetter;
        }

        public Win32DriveEventType Type { get; private set; }

        public char DriveLetter { get; private set; }

        public override string ToString() {
            return "Win32DriveEventArgs[" + Type + ":" + DriveLetter + "]";
        }
    }
}
