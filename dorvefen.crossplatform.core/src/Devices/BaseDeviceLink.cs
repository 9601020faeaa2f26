/*
 * Abstract row tied to one device by DeviceId, which sqlite-net indexes.
 */
using SQLite;

namespace dorvefen.crossplatform.core.Devices
{
    public abstract class BaseDeviceLink : BaseSqlItem
    {
        [Indexed]
        public int DeviceId { get; set; }
    }
}
