/*
 * Stores diagnostic root items in a SQL table through BaseSqlService, keyed by diagnostic id.
 * InsertAsSite creates one item for each device of a diagnostic that has no parent device, with
 * ManageAll set. The async methods fetch, count and delete the rows for a diagnostic id.
 */
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using dorvefen.services;
using MvvmCross.Plugin.File;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.services.Sites
{
    public class DiagnosticRootItemsService : BaseSqlService<DiagnosticRootItem>, IDiagnosticRootItemsService
    {
        private readonly IDevicesService devicesService;
        public DiagnosticRootItemsService(IMvxFileStore fileStore, IDevicesService devicesService) : base(fileStore)
        {
            this.devicesService = devicesService;
        }

        public void InsertAsSite(int diagnosticId)
        {
            // A device counts as a root when DeviceParentId has no value; each root device gets
            // its own synchronous Insert.
            var rootDevices = devicesService.GetByDiagnostic(diagnosticId).Where(device => !device.DeviceParentId.HasValue);
            foreach (var device in rootDevices)
            {
                Insert(new DiagnosticRootItem()
                {
                    DiagnosticId = diagnosticId,
                    DeviceId = device.Id,
                    ManageAll = true,
                });
            }
        }


        public async Task<List<DiagnosticRootItem>> GetByDiagnosticId(int id)
        {
            return await AsyncTable.Where(item => item.DiagnosticId == id).ToListAsync();
        }

        public async Task<bool> HasDiagnosticRootitems(int id)
        {
            // True when at least one row belongs to the diagnostic.
            return await AsyncTable.CountAsync(item => item.DiagnosticId == id) > 0;
        }

        public async Task DeleteByDiagnosticId(int id)
        {
            // Removes every row of the diagnostic in a single call.
            await AsyncTable.DeleteAsync(item => item.DiagnosticId == id);
        }
    }
}
