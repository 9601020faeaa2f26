/*
 * Event data carrying the integer parent id given when a device is added.
 */
using System;
namespace dorvefen.crossplatform.viewmodels.Sites.Events
{
    public class DeviceAddedEventArgs : EventArgs
    {
        public int ParentId { get; private set; }

        public DeviceAddedEventArgs(int parentId)
        {
            ParentId = parentId;
        }
    }
}
