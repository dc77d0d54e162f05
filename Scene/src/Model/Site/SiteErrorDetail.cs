namespace Scene.Model.Site {
    /// <summary>
    /// Describes detailed error from a <see cref="ISiteAccessor"/>.
    /// </summary>
    public enum SiteErrorDetail {
        /// <summary>An unexpected failure like file operation error.</summary>
        Unknown = 0,

        /// <summary>The device does not exist like an unplugged USB storage. Usually, attempts to retry later to adapt to the situation.</summary>
        DeviceNotReady,
        /// <summary>
        /// The folder is not found in the device. The folder may be moved or renamed.
        /// This error will be shown as "Disconnected" to UI.
        /// </summary>
        NotFound,
        /// <summary>
        /// The associated dcim_id is missing. Will asks user to short cut
        /// a folder that non-associated to ANY folders that is in source list.
        /// </summary>
        NoDeviceId,
        /// <summary>
        /// The associated dcim_id is mismatch. This indicates that the folder
        /// "normally" no longer exist (might be case such as renamed sorta case...).
        /// User confirm is always must.
        /// This error will be shown as "Missing" to UI.
        /// </summary>
        DeviceIdUnmatch,
        /// <summary>
        /// The folder is valid, but something is uncomfortable (reserved for future reasons;
        /// local nas or local other folders = InboxDisabled)... Need to be implemented later on.
        /// </summary>
        RequiresConfirmation,

        // Names the callers use for the details above.
        None = Unknown,
        Unavailable = DeviceNotReady,
        NotFoundProperties = NoDeviceId,
        DeviceIdMismatch = DeviceIdUnmatch,
    }
}
