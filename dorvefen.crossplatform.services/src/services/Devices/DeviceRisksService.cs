/*
 * Reads and deletes device risk rows in the local SQLite store through the Table and AsyncTable
 * queries inherited from DeviceLinkSqlService. Single-device lookups filter in SQL by device id
 * plus a risk type, code list, custom key or maintenance code. GetByDeviceIds loads rows for many
 * devices in batches, and the base-only and custom-sync helpers filter its result further in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.services.Devices;
using MvvmCross.Plugin.File;
using dorvefen.crossplatform.core.extensions.List;

namespace dorvefen.services.Devices
{
    public class DeviceRisksService : DeviceLinkSqlService<DeviceRisque>, IDeviceRisksService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceRisksService" /> class.
        /// </summary>
        /// <param name="fileStore">The file store.</param>
        public DeviceRisksService(IMvxFileStore fileStore)
            : base(fileStore)
        {
        }

        public Task<List<DeviceRisque>> GetByDeviceAsync(int deviceId, int expConstatRecType)
        {
            // The type filter compares expConstatRecType with RisqueType, in SQL, alongside the
            // device id.
            return AsyncTable.Where(e => e.DeviceId == deviceId && e.RisqueType == expConstatRecType).ToListAsync();
        }

        public IList<DeviceRisque> GetByDevice(int deviceId)
        {
            return Table.Where(e => e.DeviceId == deviceId).ToList();
        }

        public IList<DeviceRisque> GetByDeviceAndCodes(int deviceId, IList<string> risquesCode)
        {
            return Table.Where(e => e.DeviceId == deviceId && risquesCode.Contains(e.RisqueCode)).ToList();
        }

        public IList<DeviceRisque> GetByDeviceAndKey(int deviceId, string key)
        {
            return Table.Where(e => e.DeviceId == deviceId && e.CustomKey == key).ToList();
        }

        public List<DeviceRisque> GetByDeviceIds(List<int> deviceIds, bool limitToChecked = false)
        {
            // The ids are queried batch by batch, with one IN clause per batch, so no statement
            // binds more than SQLite's classic default of 999 parameters. The rows are
            // concatenated in batch order.
            List<List<int>> splitted = deviceIds.Split(999);
            List<DeviceRisque> results = new List<DeviceRisque>();
            foreach (List<int> split in splitted)
            {
                results.AddRange(Table.Where(e => split.Contains(e.DeviceId)).ToList());
            }
            // Checked is tested only after loading, so all rows of the listed devices are read
            // whatever the flag.
            if (limitToChecked)
            {
                results = results.Where(e => e.Checked).ToList();
            }
            return results.ToList();
        }

        public List<DeviceRisque> GetBaseByIds(List<int> deviceIds, bool limitToChecked = false)
        {
            // IsCustom cannot be turned into SQL, so the base-risk filter runs in memory over the
            // loaded rows.
            return GetByDeviceIds(deviceIds, limitToChecked).Where(r => !r.IsCustom()).ToList();
        }

        public IEnumerable<DeviceRisque> GetCustomsToSync(List<int> deviceIds, IEnumerable<string> customKeys)
        {
            // Custom risks survive when checked, or when unchecked with a CustomKey listed in
            // customKeys; every non-custom risk is removed. The Where runs lazily, on enumeration.
            return GetByDeviceIds(deviceIds).Where(r => r.IsCustom() && (r.Checked || customKeys.Contains(r.CustomKey)));
        }

        /// <summary>
        /// Gets the custom device risk by maintenance code device identifier.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="maintenanceCode">The maintenance code.</param>
        /// <returns></returns>
        public List<DeviceRisque> GetCustomByMaintenanceCodeAndDeviceId(int deviceId, string maintenanceCode)
        {
            var risks = Table.Where(e => e.DeviceId == deviceId && e.MaintenanceCode == maintenanceCode).ToList();
            // The maintenance code narrows the rows in SQL, and IsCustom then runs in memory on
            // that smaller list.
            return risks.Where(r => r.IsCustom()).ToList();
        }

        public async Task<bool> DeleteIfExist(int deviceId, IEnumerable<string> codes)
        {
            // Codes are matched in memory against every risk of the device, and the matching rows
            // are deleted together.
            var risks = GetByDevice(deviceId)
                .Where(risk => codes.Any(c => c == risk.RisqueCode))
                .ToList();

            return await DeleteAllAsync(risks);
        }
    }
}
