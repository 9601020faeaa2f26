/*
 * Declares DeviceRecommandation queries over the device-link SQL contract: by device, by codes or
 * key, and custom entries by maintenance code. It also covers lookups by device id lists,
 * selection of custom entries to sync, and deletion of codes that exist.
 */
using dorvefen.crossplatform.core.Devices;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Devices
{
    public interface IDeviceRecommendationsService : IDeviceLinkSqlService<DeviceRecommandation>
    {
        List<DeviceRecommandation> GetCustomByMaintenanceCodeAndDeviceId(int deviceId, string maintenanceCode);
        Task<List<DeviceRecommandation>> GetByDeviceAsync(int deviceId, int expConstatRecType);
        IList<DeviceRecommandation> GetByDevice(int deviceId);
        IList<DeviceRecommandation> GetByDeviceAndCodes(int deviceId, IList<string> recommandationsCode);
        IList<DeviceRecommandation> GetByDeviceAndKey(int deviceId, string key);
        /// <summary>
        /// limitToChecked defaults to false here and in GetBaseByIds, so callers that omit it get
        /// no checked-only restriction.
        /// </summary>
        List<DeviceRecommandation> GetByDeviceIds(List<int> deviceIds, bool limitToChecked = false);
        List<DeviceRecommandation> GetBaseByIds(List<int> deviceIds, bool limitToChecked = false);
        /// <summary>
        /// Filters on both device ids and custom keys and returns an IEnumerable rather than a
        /// List.
        /// </summary>
        IEnumerable<DeviceRecommandation> GetCustomsToSync(List<int> deviceIds, IEnumerable<string> customKeys);
        Task<bool> DeleteIfExist(int deviceId, IEnumerable<string> codes);
    }
}
