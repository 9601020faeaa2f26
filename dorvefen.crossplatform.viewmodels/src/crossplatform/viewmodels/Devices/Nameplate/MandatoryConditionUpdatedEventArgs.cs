/*
 * Event data carrying the code of a property whose mandatory condition changed.
 */
using System;

namespace dorvefen.crossplatform.viewmodels.Devices.Nameplate
{
    internal class MandatoryConditionUpdatedEventArgs : EventArgs
    {
        public string UpdatedPropertyCode { get; set; }
    }
}
