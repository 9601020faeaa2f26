/*
 * Event data asking to open or close a device's expanded state, identified by device id.
 */
using System;
namespace dorvefen.crossplatform.viewmodels.Sites.Events
{
    public class ExpandRequestEventArgs : EventArgs
    {
        public ExpandRequestEventArgs(int deviceId, bool open)
        {
            DeviceId = deviceId;
            Open = open;
        }

        public int DeviceId { get; private set; }

        public bool Open { get; private set; }
    }
}
