/*
 * Stores and queries Device rows in the local SQLite database through the Table and AsyncTable
 * queries of BaseSqlService. Devices belong to a diagnostic and form a hierarchy through
 * DeviceParentId and PosteId. GetDevicesTree links them into parent and child nodes, and
 * SetWorstTXRChildren pushes the highest child TXRStatus up that hierarchy, one ancestor at a
 * time. DeleteByDiagnostic removes all devices of a diagnostic with a single SQL statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Sites;
using MvvmCross.Plugin.File;
using SQLite;

namespace dorvefen.services.Devices
{
    public class DevicesService : BaseSqlService<Device>, IDevicesService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DevicesService" /> class.
        /// </summary>
        /// <param name="fileStore">The file store.</param>
        public DevicesService(IMvxFileStore fileStore)
            : base(fileStore)
        {
        }

        #region Child device with parent Devid

        public int GetChildrenMaxRank(int parentDeviceId)
        {
            List<Device> children = Table.Where(e => e.DeviceParentId == parentDeviceId).ToList();
            // Max throws on an empty sequence, hence the Any check. Children ranked 1, 3 and 2
            // give 3; no children give 0.
            return children.Any() ? children.Max(e => e.Ordre) : 0;
        }

        #endregion

        #region By Diagnostic

        /// <summary>
        /// Counts the devices of a diagnostic.
        /// </summary>
        /// <param name="diagnosticId">The diagnostic identifier.</param>
        /// <returns></returns>
        public async Task<int> CountByDiagnosticId(int diagnosticId)
        {
            return await AsyncTable.CountAsync(e => e.DiagnosticId == diagnosticId);
        }

        /// <summary>
        /// Gets the devices in a tree.
        /// </summary>
        /// <param name="diagnosticId">The diagnostic identifier.</param>
        /// <returns></returns>
        public async Task<IDictionary<int, TreeViewDevice>> GetDevicesTree(int diagnosticId)
        {
            TreeViewDevice parentDevice;
            // Every device of the diagnostic becomes a node keyed by its Id. Nodes stay in the
            // dictionary after being attached to a parent, so the result holds roots and children
            // alike.
            Dictionary<int, TreeViewDevice> devices = (await AsyncTable
                    .Where(e => e.DiagnosticId == diagnosticId)
                    .ToListAsync())
                .ToDictionary(
                    d => d.Id,
                    e => new TreeViewDevice
                    {
                        Id = e.Id,
                        Name = e.Name,
                        DeviceTypeCode = e.DeviceTypeCode,
                        DeviceParentId = e.DeviceParentId,
                        Ordre = e.Ordre,
                        TXRStatus = e.TXRStatus,
                        PosteId = e.PosteId
                    });

            foreach (KeyValuePair<int, TreeViewDevice> device in devices)
            {
                // A node is attached only when its parent id is set, non-zero and belongs to the
                // same diagnostic. For devices 1 (no parent), 2 (parent 1) and 3 (parent 0), only
                // 2 lands in the Children of 1. Children follow dictionary order, not Ordre.
                if (device.Value.DeviceParentId.HasValue && device.Value.DeviceParentId.Value != 0
                    && devices.TryGetValue(device.Value.DeviceParentId.Value, out parentDevice))
                {
                    parentDevice.Children.Add(device.Value);
                }
                parentDevice = null;
            }
            return devices;
        }

        public IList<Device> GetChildren(int parentDeviceId)
        {
            return Table.Where(e => e.DeviceParentId == parentDeviceId).OrderBy(e => e.Ordre).ToList();
        }

        public void SetWorstTXRChildren(int substationId)
        {
            // FullyFilled is the status assigned when the device has no children.
            int worstTXR = (int)DeviceTXRStatus.FullyFilled;
            // Devices linked to this id either as substation or as direct parent count as
            // children. The query runs once for Any and again for Max, and higher TXRStatus values
            // count as worse, so statuses 1, 4 and 2 give 4.
            TableQuery<Device> children = Table.Where(e => e.PosteId == substationId || e.DeviceParentId == substationId);
            if (children.Any())
            {
                worstTXR = children.Max(q => q.TXRStatus);
            }

            Device parent = GetById(substationId);
            int previousTXR = parent.TXRStatus;

            // An unchanged status also ends the upward walk, since the ancestors' values cannot
            // change because of it.
            if (previousTXR == worstTXR)
                return;

            parent.TXRStatus = worstTXR;
            UpdateOnly(parent, nameof(Device.TXRStatus));
            // The substation link takes priority over the direct parent link when walking upward;
            // each ancestor is recomputed in turn until one is unchanged. A parent id of 0 counts
            // as no parent, as in GetDevicesTree.
            if (parent.PosteId.HasValue)
            {
                SetWorstTXRChildren(parent.PosteId.Value);
            }
            else if (parent.DeviceParentId.HasValue && parent.DeviceParentId.Value != 0)
            {
                SetWorstTXRChildren(parent.DeviceParentId.Value);
            }
        }
        #endregion

        #region Photos

        public List<Device> GetDevicesWithNewPhotoByDiagnostic(int diagnosticId)
        {
            // A device is returned when at least one of its three images is flagged new while the
            // matching photo id is still null.
            return Table.Where(e => e.DiagnosticId == diagnosticId &&
            (
                (e.LocalImageIsNew && e.PhotoId == null) ||
                (e.TechnicalImageIsNew && e.TechnicalPhotoId == null) ||
                (e.ImminentDangerImageIsNew && e.ImminentDangerPhotoId == null)
            )
            ).ToList();
        }

        public List<Device> GetByDiagnostic(int diagnosticId)
        {
            return Table.Where(e => e.DiagnosticId == diagnosticId).ToList();
        }

        public Task<List<Device>> GetByDiagnosticAsync(int diagnosticId)
        {
            return AsyncTable.Where(e => e.DiagnosticId == diagnosticId).ToListAsync();
        }

        public List<Device> GetByDiagnostics(List<int> diagnosticIds)
        {
            return Table.Where(e => diagnosticIds.Contains(e.DiagnosticId)).ToList();
        }

        public IList<Device> GetByIds(IEnumerable<int> deviceIds)
        {
            return Table.Where(e => deviceIds.Contains(e.Id)).ToList();
        }
        #endregion

        #region Delete

        public async Task DeleteByDiagnostic(int diagnosticId)
        {
            // The table name comes from the sqlite-net mapping and the column name from nameof, so
            // the statement relies on the column being named like the DiagnosticId property. The
            // id is bound as a parameter.
            string query = $@"DELETE FROM {Connection.GetMapping<Device>().TableName} WHERE {nameof(Device.DiagnosticId)} = ?";

            try
            {
                await ConnectionAsync.ExecuteAsync(query, diagnosticId);
            }
            catch (Exception e)
            {
                // Failures are only tracked, so the task completes normally even when no row was
                // deleted.
                Error.Track(Error.Create(e));
            }
        }
        #endregion

    }
}
