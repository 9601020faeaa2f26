/*
 * Declares storage and lookup of device property values, keyed by device id and property
 * definition code, on top of bulk deletion from the device-link contract.
 */
using dorvefen.crossplatform.core.Devices;
using System.Collections.Generic;
using SQLite;

namespace dorvefen.crossplatform.core.Interfaces.Devices
{
    public interface IDevicePropertyValuesService : IDeviceLinkSqlService<DevicePropertyValue>
    {
        DevicePropertyValue Create(int deviceId, string propertyDefCode, string value);
        IList<DevicePropertyValue> Get(int deviceId);
        IList<DevicePropertyValue> Get(List<int> deviceIds);
        DevicePropertyValue Get(int deviceId, string propertyDefCode);
        /// <summary>
        /// Results are grouped per device id; the params array lets callers pass any number of
        /// property codes.
        /// </summary>
        Dictionary<int, List<DevicePropertyValue>> GetDeviceAndPropertyContainingProperties(List<int> deviceIds, params string[] propertyCodes);
    }
}
