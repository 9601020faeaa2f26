/*
 * Reads device maintenance rows from the table provided by the base service, by one device, by
 * device and maintenance code, or by a list of device ids queried in groups.
 */
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.services.Devices;
using System.Collections.Generic;
using MvvmCross.Plugin.File;
using dorvefen.crossplatform.core.extensions.List;

namespace dorvefen.services.Devices
{
	public class DeviceMaintenancesService: DeviceLinkSqlService<DeviceMaintenance>, IDeviceMaintenancesService
	{
		public DeviceMaintenancesService(IMvxFileStore fileStore) : base(fileStore) { }

		public IList<DeviceMaintenance> Get(int deviceId)
		{
			return Table.Where(e => e.DeviceId == deviceId).ToList();
		}

		public DeviceMaintenance Get(int deviceId, string code)
		{
			// Returns null when the device has no maintenance with this code; with several
			// matches, only the first is returned.
			return Table.FirstOrDefault(e => e.DeviceId == deviceId && e.MaintenanceCode == code);
		}

		public List<DeviceMaintenance> Get(List<int> deviceIds)
		{
			// Ids are queried one Split(999) group at a time, and the rows from every group are
			// appended into a single list.
			var deviceIdLists = deviceIds.Split(999);
			var result = new List<DeviceMaintenance>();

			foreach(var split in deviceIdLists)
			{
				var queryResult = Table
					.Where(e => split.Contains(e.DeviceId))
					.ToList();

				result.AddRange(queryResult);
			}

			return result;
		}
	}
}
