/*
 * Wipes all locally stored mobile data and leaves the app with empty, ready-to-use stores.
 * DeleteMobileData runs in three phases: it resets and closes every injected store, deletes every
 * folder and file under the file store's root, then initializes each store again. Settings are
 * cleared last, after the stores have been rebuilt. The class keeps no state of its own beyond the
 * injected services, so each call repeats the full cycle.
 */
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Interfaces.Application;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Localization;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Interfaces.Synchronization;
using dorvefen.crossplatform.core.Localization;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.core.Synchronization.Photo;
using MvvmCross.Plugin.File;

namespace dorvefen.crossplatform.helpers.Application
{
    public class ApplicationHelper : IApplicationHelper
    {
        /// <summary>
        /// File store whose root, taken from NativePath(""), is the folder that DeleteMobileData
        /// empties.
        /// </summary>
        private readonly IMvxFileStore storageService;
        private readonly ISettingsService settingsService;
        private readonly IDevicesService devicesService;
        private readonly IDiagnosticsService diagnosticsService;
        private readonly IDevicePropertyValuesService devicePropertyValuesService;
        private readonly ISitesService sitesService;
        private readonly IDeviceMaintenancesService deviceMaintenancesService;
        private readonly IDeviceRecommendationsService deviceRecommendationsService;
        private readonly IDeviceRisksService deviceRisksService;
        private readonly IDeviceFindingService deviceConstatsService;
        private readonly ITextService textService;
        private readonly IDiagnosticRootItemsService rootItemsService;
        private readonly IQueueItemService<PhotoQueueItem> photoQueueItemService;

        public ApplicationHelper(
            IMvxFileStore storageService,
            ISettingsService settingsService,
            IDevicesService devicesService,
            IDiagnosticsService diagnosticsService,
            IDevicePropertyValuesService devicePropertyValuesService,
            ISitesService sitesService,
            IDeviceMaintenancesService deviceMaintenancesService,
            IDeviceRecommendationsService deviceRecommendationsService,
            IDeviceRisksService deviceRisksService,
            IDeviceFindingService deviceConstatsService,
            ITextService textService,
            IDiagnosticRootItemsService rootItemsService,
            IQueueItemService<PhotoQueueItem> photoQueueItemService
        )
        {
            this.settingsService = settingsService;
            this.storageService = storageService;
            this.deviceConstatsService = deviceConstatsService;
            this.deviceMaintenancesService = deviceMaintenancesService;
            this.devicePropertyValuesService = devicePropertyValuesService;
            this.devicesService = devicesService;
            this.diagnosticsService = diagnosticsService;
            this.sitesService = sitesService;
            this.deviceRisksService = deviceRisksService;
            this.deviceRecommendationsService = deviceRecommendationsService;
            this.textService = textService;
            this.rootItemsService = rootItemsService;
            this.photoQueueItemService = photoQueueItemService;
        }

        /// <summary>
        /// The steps must run in this order: close the stores, delete their files, re-create the
        /// stores. Initializing before the deletion would create stores whose files are then
        /// removed from under them.
        /// </summary>
        public void DeleteMobileData()
        {
            // Each store is reset and closed before anything on disk is deleted, so no store is
            // still using a file when that file is removed.
            deviceConstatsService.ResetAndClose();
            deviceMaintenancesService.ResetAndClose();
            devicePropertyValuesService.ResetAndClose();
            devicesService.ResetAndClose();
            diagnosticsService.ResetAndClose();
            sitesService.ResetAndClose();
            deviceRisksService.ResetAndClose();
            deviceRecommendationsService.ResetAndClose();
            textService.ResetAndClose();
            rootItemsService.ResetAndClose();
            photoQueueItemService.ResetAndClose();

            // Subfolders of the root are deleted recursively, because the second argument is true,
            // so nested content goes with them.
            foreach (var folder in storageService.GetFoldersIn(storageService.NativePath("")))
                storageService.DeleteFolder(folder, true);

            // This loop removes only the files that sit directly in the root. Files inside
            // subfolders were already removed by the recursive folder deletion above.
            foreach (var file in storageService.GetFilesIn(storageService.NativePath("")))
                storageService.DeleteFile(file);


            // Re-creates the stores on the now-empty file system.
            deviceConstatsService.Initialize();
            deviceMaintenancesService.Initialize();
            devicePropertyValuesService.Initialize();
            devicesService.Initialize();
            diagnosticsService.Initialize();
            sitesService.Initialize();
            deviceRisksService.Initialize();
            deviceRecommendationsService.Initialize();
            textService.Initialize();
            rootItemsService.Initialize();
            photoQueueItemService.Initialize();

            // Settings are cleared after the stores are re-created, so the wipe ends with both
            // storage and settings empty.
            settingsService.ClearAll();
        }
    }
}
