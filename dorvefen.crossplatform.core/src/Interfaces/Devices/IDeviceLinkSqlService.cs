/*
 * Base contract for records tied to a device; it adds bulk deletion by device ids to the generic
 * SQL service.
 */
using System.Collections.Generic;
using dorvefen.crossplatform.core.Devices;

namespace dorvefen.crossplatform.core.Interfaces.Devices
{
    public interface IDeviceLinkSqlService<T> : IBaseSqlServiceInterface<T> where T : BaseDeviceLink
    {
        void DeleteByDeviceIds(IEnumerable<int> deviceIds);
    }
}
