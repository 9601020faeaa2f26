using dorvefen.crossplatform.core.Expertise;

namespace dorvefen.crossplatform.viewmodels.Devices.Nameplate
{
    /// <summary>
    /// Event argument used when a device property value is updated.
    /// </summary>
    internal class PropertyUpdatedEventArgs : PropertyClearedEventArgs
    {
        /// <summary>
        /// True if the model value is in obsolescence.
        /// </summary>
        public bool IsObsolescence { get; set; }
        /// <summary>
        /// When true, handlers should rebuild the nameplate and not only update the changed field.
        /// </summary>
        public bool NeedToRefreshNameplate { get; set; }
    }
}
