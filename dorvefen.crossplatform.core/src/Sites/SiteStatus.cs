namespace dorvefen.crossplatform.core.Sites
{
    /// <summary>
    /// Numbering starts at 1, so an uninitialised SiteStatus is 0 and matches no named member;
    /// WaitForSynchro is 2 and Synchronized is 3.
    /// </summary>
    public enum SiteStatus
    {
        /// <summary>
        /// Es sind bisher keine Änderungen im Standort aufgetreten
        /// </summary>
        Default = 1,

        /// <summary>
        /// Es sind Änderungen im Standort aufgetreten, die auf dem Server noch zu löschen, zu ersetzen oder synchron zu halten sind.
        /// </summary>
        WaitForSynchro,

        /// <summary>
        /// Der Standort wurde auf das Gerät vollständig Synchronisiert
        /// </summary>
        Synchronized,

        /// <summary>
        /// The diagnostic of the site is not finished (devices without a TXR status).
        /// </summary>
        Incomplete,

        /// <summary>
        /// The diagnostic of the site is finished.
        /// </summary>
        Completed
    }

    public enum UploadSiteStatus
    {
        /// <summary>
        /// Success is 0, so it is the default value of an UploadSiteStatus.
        /// </summary>
        Success,
        DeviceError,
        InternalError,
        UploadError,
        /// <summary>
        /// Uploaded, but some devices have no TXR status yet.
        /// </summary>
        SuccessWithWarnings
    }
}
