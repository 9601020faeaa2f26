/*
 * Declares DeviceRisque queries over the device-link SQL contract: by device, by codes or key, and
 * custom entries by maintenance code. It also covers lookups by device id lists, custom entries to
 * sync, and deletion of existing codes.
 */
using dorvefen.crossplatform.core.Devices;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Devices
{
    public interface IDeviceRisksService : IDeviceLinkSqlService<DeviceRisque>
    {
        List<DeviceRisque> GetCustomByMaintenanceCodeAndDeviceId(int deviceId, string maintenanceCode);
        Task<List<DeviceRisque>> GetByDeviceAsync(int deviceId, int expConstatRecType);
        IList<DeviceRisque> GetByDevice(int deviceId);
        IList<DeviceRisque> GetByDeviceAndCodes(int deviceId, IList<string> risquesCode);
        IList<DeviceRisque> GetByDeviceAndKey(int deviceId, string key);
        /// <summary>
        /// limitToChecked defaults to false here and in GetBaseByIds.
        /// </summary>
        List<DeviceRisque> GetByDeviceIds(List<int> deviceIds, bool limitToChecked = false);
        IEnumerable<DeviceRisque> GetCustomsToSync(List<int> deviceIds, IEnumerable<string> customKeys);
        List<DeviceRisque> GetBaseByIds(List<int> deviceIds, bool limitToChecked = false);
        Task<bool> DeleteIfExist(int deviceId, IEnumerable<string> codes);
    }
}
