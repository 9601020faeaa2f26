/*
 * Declares DeviceFinding queries on top of the shared device-link SQL contract: by one device, by
 * lists of device ids, or by findings with a new photo.
 */
using dorvefen.crossplatform.core.Devices;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Devices
{
    public interface IDeviceFindingService : IDeviceLinkSqlService<DeviceFinding>
    {
        /// <summary>
        /// Unlike the synchronous GetByDevice, this takes an extra integer filter next to the
        /// device id.
        /// </summary>
        Task<List<DeviceFinding>> GetByDeviceAsync(int deviceId, int expConstatRecType);
        IList<DeviceFinding> GetByDevice(int deviceId);
        List<DeviceFinding> GetDeviceFindingsWithNewPhoto();
        List<DeviceFinding> GetByDeviceIds(List<int> deviceIds);
        List<DeviceFinding> GetDeviceWithDatasByIds(List<int> deviceIds);
    }
}
