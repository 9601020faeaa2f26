using System;
using dorvefen.crossplatform.core.Expertise;

namespace dorvefen.crossplatform.viewmodels.Devices.Nameplate
{
    /// <summary>
    /// Event argument used when a device property value is cleared.
    /// </summary>
    internal class PropertyClearedEventArgs : EventArgs
    {
        /// <summary>
        /// Nullable, so the event can be raised without naming a property type.
        /// </summary>
        public ExpPropertyDefType? PropertyType { get; set; }
    }
}
