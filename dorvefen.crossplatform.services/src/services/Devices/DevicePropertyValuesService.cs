/*
 * Creates and reads device property values from the table provided by the base service. The list
 * overload queries ids in groups from Split(999). GetDeviceAndPropertyContainingProperties builds
 * on that overload and filters the devices in memory.
 */
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.services.Devices;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Plugin.File;
using dorvefen.crossplatform.core.extensions.List;

namespace dorvefen.services.Devices
{
	public class DevicePropertyValuesService: DeviceLinkSqlService<DevicePropertyValue>, IDevicePropertyValuesService
	{
		public DevicePropertyValuesService(IMvxFileStore fileStore) : base(fileStore) { }
		
		/// <summary>
		/// Only builds the object in memory; nothing is inserted into the table here.
		/// </summary>
		public DevicePropertyValue Create(int deviceId, string propertyDefCode, string value)
		{
			var devicePropertyValue = new DevicePropertyValue();
			devicePropertyValue.DeviceId = deviceId;
			devicePropertyValue.PropertyDefCode = propertyDefCode;
			devicePropertyValue.Value = value;

			return devicePropertyValue;
		}

		public IList<DevicePropertyValue> Get(int deviceId)
		{
			return Table.Where(e => e.DeviceId == deviceId)
				.ToList();
		}
		
		public IList<DevicePropertyValue> Get(List<int> deviceIds)
		{
			var deviceIdLists = deviceIds.Split(999);
			var result = new List<DevicePropertyValue>();

			foreach (var split in deviceIdLists)
			{
				var queryResult = Table
					.Where(e => split.Contains(e.DeviceId))
					.ToList();

				result.AddRange(queryResult);
			}
			return result;
		}

		public DevicePropertyValue Get(int deviceId, string propertyDefCode)
		{
			// Returns null when the device has no value for this property code.
			return Table.Where(e => e.DeviceId == deviceId && e.PropertyDefCode == propertyDefCode)
				.FirstOrDefault();
		}

		/// <summary>
		/// Groups all properties by device and keeps a device only if each requested code has a
		/// non-null value, checking the first property with that code. For example, with codes "A"
		/// and "B", a device with A="x" and B=null is dropped. The dictionary values hold every
		/// property of the device, not just the requested ones, and with no codes given every
		/// device that has any property is kept.
		/// </summary>
		public Dictionary<int, List<DevicePropertyValue>> GetDeviceAndPropertyContainingProperties(List<int> deviceIds, params string[] propertyCodes)
		{
			var allProperties = Get(deviceIds);
			var groupedPropertyByDevice = allProperties.GroupBy(p => p.DeviceId);

			var groupedPropertyByDeviceReduced = groupedPropertyByDevice.Where(group => propertyCodes.All(code => group.FirstOrDefault(property => property.PropertyDefCode.Equals(code))?.Value != null));

			return groupedPropertyByDeviceReduced.ToDictionary(group => group.Key, group => group.ToList());
		}
	}
}
