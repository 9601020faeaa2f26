/*
 * Reads and deletes device recommendation rows in the local SQLite store through the Table and
 * AsyncTable queries inherited from DeviceLinkSqlService. Single-device lookups filter in SQL by
 * device id plus a type, codes, custom key or maintenance code. GetByDeviceIds batches many ids
 * and feeds the base-only and custom-sync helpers, which narrow its rows in memory.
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
    public class DeviceRecommendationsService : DeviceLinkSqlService<DeviceRecommandation>, IDeviceRecommendationsService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceRecommendationsService" /> class.
        /// </summary>
        /// <param name="fileStore">The file store.</param>
        public DeviceRecommendationsService(IMvxFileStore fileStore)
            : base(fileStore)
        {
        }

        public Task<List<DeviceRecommandation>> GetByDeviceAsync(int deviceId, int expConstatRecType)
        {
            // Only rows of the device whose RecommandationType equals expConstatRecType are
            // returned; both conditions go into the SQL where clause.
            return AsyncTable.Where(e => e.DeviceId == deviceId && e.RecommandationType == expConstatRecType).ToListAsync();
        }

        public IList<DeviceRecommandation> GetByDevice(int deviceId)
        {
            return Table.Where(e => e.DeviceId == deviceId).ToList();
        }

        public IList<DeviceRecommandation> GetByDeviceAndCodes(int deviceId, IList<string> recommandationsCode)
        {
            return Table.Where(e => e.DeviceId == deviceId && recommandationsCode.Contains(e.RecommandationCode)).ToList();
        }

        public IList<DeviceRecommandation> GetByDeviceAndKey(int deviceId, string key)
        {
            return Table.Where(e => e.DeviceId == deviceId && e.CustomKey == key).ToList();
        }

        public List<DeviceRecommandation> GetByDeviceIds(List<int> deviceIds, bool limitToChecked = false)
        {
            // Each batch becomes its own IN clause, which keeps the bound parameters per statement
            // within 999, SQLite's classic default limit. Rows from all batches are appended in
            // batch order.
            List<List<int>> splitted = deviceIds.Split(999);
            List<DeviceRecommandation> results = new List<DeviceRecommandation>();
            foreach (List<int> split in splitted)
            {
                results.AddRange(Table.Where(e => split.Contains(e.DeviceId)).ToList());
            }
            // The Checked filter runs in memory after every batch is loaded, so unchecked rows are
            // still read from the database.
            if (limitToChecked)
            {
                results = results.Where(e => e.Checked).ToList();
            }
            return results.ToList();
        }

        public List<DeviceRecommandation> GetBaseByIds(List<int> deviceIds, bool limitToChecked = false)
        {
            // sqlite-net cannot translate the IsCustom extension method into SQL, so non-custom
            // rows are picked from the loaded list in memory.
            return GetByDeviceIds(deviceIds, limitToChecked).Where(p => !p.IsCustom()).ToList();
        }

        public IEnumerable<DeviceRecommandation> GetCustomsToSync(List<int> deviceIds, IEnumerable<string> customKeys)
        {
            // A custom row is kept when it is checked, or when it is unchecked but its CustomKey
            // is in customKeys; non-custom rows are dropped. The filter is deferred, so customKeys
            // is read when the result is enumerated.
            return GetByDeviceIds(deviceIds).Where(r => r.IsCustom() && (r.Checked || customKeys.Contains(r.CustomKey)));
        }

        /// <summary>
        /// Gets the custom device recommendation by maintenance code device identifier.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="maintenanceCode">The maintenance code.</param>
        /// <returns></returns>
        public List<DeviceRecommandation> GetCustomByMaintenanceCodeAndDeviceId(int deviceId, string maintenanceCode)
        {
            var recommendations = Table.Where(e => e.DeviceId == deviceId && e.MaintenanceCode == maintenanceCode).ToList();
            return recommendations.Where(r => r.IsCustom()).ToList();
        }

        public async Task<bool> DeleteIfExist(int deviceId, IEnumerable<string> codes)
        {
            // All rows of the device are loaded and matched against codes in memory; only the
            // matches reach DeleteAllAsync, whose result is returned.
            var recommendations = GetByDevice(deviceId)
                .Where(recommendation => codes.Any(c => c == recommendation.RecommandationCode))
                .ToList();

            return await DeleteAllAsync(recommendations);
        }
    }
}
