/*
 * Reads device findings from the table provided by the base service. Findings can be selected by
 * device and constat type, by device alone, by a new local photo not yet uploaded, or by a list of
 * device ids. GetByDeviceIds queries one id group at a time from Split(999) and concatenates the
 * rows, and GetDeviceWithDatasByIds narrows that result in memory.
 */
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.services.Devices;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Plugin.File;
using dorvefen.crossplatform.core.extensions.List;
using dorvefen.crossplatform.core.extensions.InstalledBase;

namespace dorvefen.services.Devices
{
	public class DeviceFindingService : DeviceLinkSqlService<DeviceFinding>, IDeviceFindingService
	{
		public DeviceFindingService(IMvxFileStore fileStore) : base(fileStore) { }

		public Task<List<DeviceFinding>> GetByDeviceAsync(int deviceId, int expConstatRecType)
		{
			return AsyncTable.Where(e => e.DeviceId == deviceId && e.ConstatType == expConstatRecType)
				.ToListAsync();
		}

		public IList<DeviceFinding> GetByDevice(int deviceId)
		{
			return Table.Where(e => e.DeviceId == deviceId)
				.ToList();
		}
		
		/// <summary>
		/// Selects findings whose local image is flagged as new and that have no PhotoId yet.
		/// </summary>
		public List<DeviceFinding> GetDeviceFindingsWithNewPhoto()
		{
			return Table.Where(e => e.LocalImageIsNew && e.PhotoId == null)
				.ToList();
		}

		public List<DeviceFinding> GetByDeviceIds(List<int> deviceIds)
		{
			// Each group from Split(999) becomes its own query, so the ids are never sent as one
			// large Contains list.
			var deviceIdLists = deviceIds.Split(999);
			var result = new List<DeviceFinding>();

			foreach(var devicesIdsSplit in deviceIdLists)
			{
				var queryResult = Table
					.Where(e => devicesIdsSplit.Contains(e.DeviceId))
					.ToList();

				result.AddRange(queryResult);
			}

			return result;
		}

		/// <summary>
		/// Keeps findings that carry data, or custom findings even when they are empty.
		/// </summary>
		public List<DeviceFinding> GetDeviceWithDatasByIds(List<int> deviceIds)
		{
			return GetByDeviceIds(deviceIds)
				.Where(c => HasData(c) || c.IsCustom())
				.ToList();
		}

		private bool HasData(DeviceFinding finding)
		{
			// A finding counts as having data when it is checked or has a non-empty local image
			// name or comment. Empty strings count as absent.
			return (finding.Checked || string.IsNullOrEmpty(finding.LocalImageName) == false) || string.IsNullOrEmpty(finding.Comment) == false;
		}
	}
}
