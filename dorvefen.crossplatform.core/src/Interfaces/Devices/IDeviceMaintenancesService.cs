/*
 * Declares DeviceMaintenance lookups over the device-link SQL contract: all maintenances of one
 * device, one maintenance by device and code, or those of several devices.
 */
using dorvefen.crossplatform.core.Devices;
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Interfaces.Devices
{
    public interface IDeviceMaintenancesService : IDeviceLinkSqlService<DeviceMaintenance>
    {
        IList<DeviceMaintenance> Get(int deviceId);
        DeviceMaintenance Get(int deviceId, string code);
        List<DeviceMaintenance> Get(List<int> deviceIds);
    }
}
