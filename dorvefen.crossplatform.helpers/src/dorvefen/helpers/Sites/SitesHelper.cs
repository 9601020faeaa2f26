/*
 * Manages sites and their device trees across local storage and the REST API under ApiName. It
 * creates temporary sites, downloads a server site into local tables, and uploads a site after
 * pushing its pending report and photos. It also creates, copies and deletes devices along with
 * their property values, findings, risks, recommendations, maintenances, images and photo-sync
 * jobs. Devices form a tree through DeviceParentId, and PosteId points at the enclosing
 * substation; recursive walks via GetChildren and CopyDevice cover whole subtrees. A maintenance
 * saved on a device is propagated to descendants whose type supports its code, and their TXR
 * status is then recomputed.
 */
using dorvefen.crossplatform.core;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Application;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.extensions;
using dorvefen.crossplatform.core.extensions.Customers;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Documents;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.core.Synchronization;
using dorvefen.crossplatform.core.Synchronization.Photo;
using MvvmCross.Logging;
using MvvmCross.Plugin.File;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dorvefen.helpers.Sites
{
    public class SitesHelper : IService, ISitesHelper
    {
        private readonly ISettingsService settingsService;
        private readonly ISitesService sitesService;
        private readonly IExpertiseService expertiseService;
        private readonly IDiagnosticsService diagnosticsService;
        private readonly ISiteSynchroService siteSynchroService;
        private readonly IDevicesService devicesService;
        private readonly IDevicePropertyValuesService devicePropertyValuesService;
        /// <summary>
        /// Reads and writes DeviceFinding rows; findings are loaded, copied, deleted and
        /// photo-synced through it.
        /// </summary>
        private readonly IDeviceFindingService deviceConstatsService;
        private readonly IPhotosService photosService;
        private readonly IAttachmentsService attachmentsService;
        private readonly IDeviceRisksService deviceRisksService;
        private readonly IDeviceRecommendationsService deviceRecommendationsService;
        private readonly IDeviceMaintenancesService deviceMaintenancesService;
        private readonly IHttpRestService restService;
        /// <summary>
        /// File store for images and the PDF report; the image names stored on devices, findings
        /// and the diagnostic are passed to it as file paths.
        /// </summary>
        private readonly IMvxFileStore storageService;
        private readonly IExpertiseLabelsService expertiseLabelsService;
        private readonly IDevicesHelper devicesHelper;
        private readonly IDiagnosticRootItemsService diagnosticRootItemsService;
        private readonly IMvxLog logger;
        private readonly IPhotoSyncService photoSyncService;

        /// <summary>
        /// Base route: the POST for temporary sites uses it as is, while GET and PUT append "/" and
        /// the site's sync id.
        /// </summary>
        private const string ApiName = "api/Sites";

        public SitesHelper(
            IHttpRestService restService,
            ISettingsService settingsService,
            IExpertiseLabelsService expertiseLabelsService,
            ISitesService sitesService,
            ISiteSynchroService siteSynchroService,
            IPhotosService photosService,
            IAttachmentsService attachmentsService,
            IDiagnosticsService diagnosticsService,
            IDevicesService devicesService,
            IDevicePropertyValuesService devicePropertyValuesService,
            IDeviceFindingService deviceConstatsService,
            IDeviceMaintenancesService deviceMaintenancesService,
            IDeviceRecommendationsService deviceRecommendationsService,
            IDeviceRisksService deviceRisksService,
            IMvxFileStore storageService,
            IExpertiseService expertiseService,
            IDevicesHelper devicesHelper,
            IDiagnosticRootItemsService diagnosticRootItemsService,
            IMvxLog logger,
            IPhotoSyncService photoSyncService)
        {
            this.restService = restService;
            this.settingsService = settingsService;
            this.expertiseLabelsService = expertiseLabelsService;
            this.attachmentsService = attachmentsService;
            this.sitesService = sitesService;
            this.deviceRisksService = deviceRisksService;
            this.siteSynchroService = siteSynchroService;
            this.deviceRecommendationsService = deviceRecommendationsService;
            this.diagnosticsService = diagnosticsService;
            this.photosService = photosService;
            this.devicesService = devicesService;
            this.devicePropertyValuesService = devicePropertyValuesService;
            this.deviceMaintenancesService = deviceMaintenancesService;
            this.deviceConstatsService = deviceConstatsService;
            this.storageService = storageService;
            this.expertiseService = expertiseService;
            this.devicesHelper = devicesHelper;
            this.logger = logger;
            this.diagnosticRootItemsService = diagnosticRootItemsService;
            this.photoSyncService = photoSyncService;
        }

        /// <summary>
        /// Id 0 marks a maintenance not yet stored, so it is inserted; any other Id updates the
        /// existing row. Either way the maintenance is then pushed down to the device's
        /// descendants.
        /// </summary>
        public async Task SaveMaintenance(DeviceMaintenance currentMaintenance)
        {
            if (currentMaintenance.Id == 0)
            {
                deviceMaintenancesService.Insert(currentMaintenance);
            }
            else
            {
                deviceMaintenancesService.Update(currentMaintenance);
            }

            await ChildrenInheritanceManagement(currentMaintenance);
        }

        /// <summary>
        /// Returns SuccessWithWarnings without contacting the server when any device still has the
        /// Default TXR status; the site is then saved as Incomplete. A site with no devices passes
        /// this check.
        /// </summary>
        public async Task<UploadSiteStatus> UploadSite(Site site)
        {
            var diagnostic = diagnosticsService.GetBySite(site.Id);
            var devices = devicesService.GetByDiagnostic(diagnostic.Id);

            if (devices.Any(d => d.TXRStatus == (int)DeviceTXRStatus.Default))
            {
                site.SiteStatus = (int)SiteStatus.Incomplete;
                sitesService.Update(site);
                return UploadSiteStatus.SuccessWithWarnings;
            }

            // The report and pending photos are posted first so their server ids are stored before
            // the model is built from them.
            await SynchronizePdfReportFile(site);
            await SynchronizeSitePhotos(site);

            // Diagnostic and devices are read again because the photo step stored new photo ids on
            // separate instances; the ones read earlier don't carry them.
            diagnostic = diagnosticsService.GetBySite(site.Id);
            devices = devicesService.GetByDiagnostic(diagnostic.Id);
            SiteModel model = null;

            try
            {
                // Next maintenance dates are refreshed before building the model so the uploaded
                // data carries them. Failures here return InternalError, separate from a
                // network or server failure, which returns UploadError.
                await devicesHelper.UpdateAllNextMaintenanceDate(devices);
                model = await CreateSiteModel(site, diagnostic, devices);
            }
            catch (Exception e)
            {
                logger.Error(e, $"Error while update maintenance dates for site {site.Id}");
                Error.Track(Error.WithParameter(Error.Create(e), "Site Id", site.Id));

                return UploadSiteStatus.InternalError;
            }

            // Exceptions from the POST or PUT are logged and reported as UploadError. A false
            // result from the server also yields UploadError, but without an exception.
            try
            {
                var uploadStatus = await UploadSite(site, model);
                // Analytics are sent whenever the upload call returns, whether its status is
                // Success or UploadError.
                SendFindingsAnalytics(devices);
                return uploadStatus;
            }
            catch (Exception e)
            {
                logger.Error(e, $"Error while upload site {site.Id}");
                Error.Track(Error.WithParameter(Error.Create(e), "Site Id", site.Id));

                return UploadSiteStatus.UploadError;
            }
        }

        /// <summary>
        /// Returns false only when the server returns no model; otherwise it inserts the site, then
        /// its diagnostic and device tree, then derives substations, nameplates, obsolescence and
        /// TXR. Exceptions propagate to the caller.
        /// </summary>
        public async Task<bool> DownloadSiteBySyncId(int syncSiteId, IProgress<SyncProgress> progress)
        {
            var loguedUser = settingsService.GetCurrentLoguedUser();
            var siteModel = await restService.Get<SiteModel>(ApiName + "/" + syncSiteId.ToString(), true);

            if (siteModel == null)
            {
                return false;
            }

            // When the server gives no country, the logged-in user's country code is used, which
            // is an empty string if that country isn't in the user's list.
            var countryFree = siteModel.CountryFree;

            if (string.IsNullOrEmpty(countryFree))
            {
                countryFree = GetUserCountry(loguedUser);
            }

            logger.Info($"Downloading SyncSite Id : {syncSiteId}");

            // The site is inserted first so its local Id is available to the diagnostic and photo
            // paths below.
            var site = siteModel.ToAppModel(loguedUser.Id, syncSiteId, countryFree);
            sitesService.Insert(site);

            Diagnostic diagnostic;
            // Without a server diagnostic, a new one is created holding only a root site device
            // named after the account.
            if (siteModel.Diagnostic == null)
            {
                diagnostic = CreateDiagnostic(site.Id, site.AccountName, loguedUser.DefaultAuditType());
            }
            else
            {
                diagnostic = await CreateDiagnostic(siteModel.Diagnostic, site, site.AccountName, loguedUser.DefaultAuditType());
            }

            logger.Info("Computing substations");
            progress.Report(new SyncProgress { Code = "mobile.syncsite.computesubstation" });

            // Substation ids are computed over the whole tree first, and the list it returns is
            // what the following steps work on.
            var diagnosticDevices = await devicesHelper.ComputeAllSubstationIds(diagnostic.Id);
            
            logger.Info("Updating nameplates");
            await devicesHelper.UpdateCatalogProperties(diagnosticDevices, progress);

            logger.Info("Updating obsolescences");
            progress.Report(new SyncProgress { Code = "mobile.syncsite.updateobsolescence" });
            
            await devicesHelper.UpdateObsolescence(diagnosticDevices);

            logger.Info("Updating TXR");
            progress.Report(new SyncProgress { Code = "mobile.syncsite.finalizing" });
            // Only substations are recomputed here. Downloaded substations were set to ToCompute,
            // and SetWorstTXRChildren is called with each substation's Id.
            var substations = diagnosticDevices.Where(e => expertiseService.Expertise.IsSubstationDeviceTypeCode(e.DeviceTypeCode)).ToList();
            
            foreach (Device substation in substations)
            {
                devicesService.SetWorstTXRChildren(substation.Id);
            }

            // Marked Downloaded only after every step succeeds, so a failure midway leaves the
            // sync status unchanged.
            await siteSynchroService.SetSyncStatus(syncSiteId, SyncSiteStatus.Downloaded);

            logger.Info($"SyncSite Id : {syncSiteId} downloaded");
            return true;
        }

        /// <summary>
        /// Builds a local-only site whose TemporaryCode is the user's login joined to the local
        /// time in yyyyMMdd_HHmmss form. Two calls by one user within the same second therefore
        /// produce the same code.
        /// </summary>
        public int CreateTemporarySite()
        {
            var user = settingsService.GetCurrentLoguedUser();
            var temporaryCode = user.Login + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var countryFree = GetUserCountry(user);

            var tempSite = new Site()
            {
                TemporaryCode = temporaryCode,
                CustomerId = user.Id,
                CountryId = user.CountryId,
                CountryFree = countryFree,
                SiteStatus = (int)SiteStatus.Incomplete
            };
            // Insert is relied on to fill tempSite.Id, which the diagnostic and the return value
            // both use.
            sitesService.Insert(tempSite);

            // The temporary code also names the root site device.
            CreateDiagnostic(tempSite.Id, temporaryCode, user.DefaultAuditType());

            return tempSite.Id;
        }

        public async Task<bool> DeleteSite(Site site)
        {
            // Delete the site from the database
            var deletionSucceed = sitesService.DeleteById(site.Id) == 1;
            // Queued photo jobs for the site are dropped even when the row deletion did not
            // succeed.
            photoSyncService.DequeueForSiteId(site.Id);

            if (deletionSucceed)
            {
                // Retreive the diagnostic and the devices of the site
                var diagnostic = diagnosticsService.GetBySite(site.Id);
                // Photo jobs for the diagnostic are removed while its row still exists, then the
                // row itself is deleted.
                photoSyncService.Delete(diagnostic, true);
                // Delete the diagnostic from the database
                diagnosticsService.DeleteById(diagnostic.Id);

                // Devices are still found by the diagnostic id held locally, even though the
                // diagnostic row is already gone.
                var devices = devicesService.GetByDiagnostic(diagnostic.Id);
                photoSyncService.Delete(site.Id, devices, true);

                // Ids are collected before the devices are deleted, because dependent rows are
                // removed by these ids afterwards.
                var deviceIds = devices.Select(i => i.Id).ToList();
                var findings = deviceConstatsService.GetByDeviceIds(deviceIds);
                photoSyncService.Delete(site.Id, findings, true);

                // Delete the devices of the site from the database with all it's links
                await DeleteAllDevices(diagnostic.Id, deviceIds);

                // Delete the diagnostic root items linked to the diagnostic and the site
                await diagnosticRootItemsService.DeleteByDiagnosticId(diagnostic.Id);

                // Delete the pictures folder linked to the site
                if (storageService.FolderExists(site.GetFolderPath()))
                {
                    // Deleted recursively, taking every image stored under the site's folder with
                    // it.
                    storageService.DeleteFolder(site.GetFolderPath(), true);
                }
            }

            return deletionSucceed;
        }

        /// <summary>
        /// Creates a child under parentDevice, copies the inheritable properties and visual state,
        /// and builds composite children recursively. For a non-composite device it then re-applies
        /// the parent's maintenances and sets the TXR status. Returns the stored device.
        /// </summary>
        public async Task<Device> CreateDevice(Device parentDevice, string deviceTypeCode, string name, int order, bool isComposite = false)
        {
            // When the parent is a substation, the new device's PosteId is the parent's Id;
            // otherwise the parent's own PosteId is carried down.
            var substationId = expertiseService.Expertise.IsSubstationDeviceTypeCode(parentDevice.DeviceTypeCode) ? parentDevice.Id : parentDevice.PosteId;
            var device = new Device
            {
                DiagnosticId = parentDevice.DiagnosticId,
                DeviceParentId = parentDevice.Id,
                DeviceTypeCode = deviceTypeCode,
                Name = name,
                Ordre = order,
                Quantite = 1,
                SyncParentDeviceId = parentDevice.SyncDeviceId,
                PosteId = substationId
            };

            // Inserted before anything else so the device has an Id for the inherited property
            // rows and composite children.
            devicesService.Insert(device);

            // Only inserted when non-empty, so InsertAllAsync is never called with an empty list.
            var inheritedProperties = devicesHelper.GetPropertiesToInherit(parentDevice, device);

            if (inheritedProperties.Any())
            {
                await devicePropertyValuesService.InsertAllAsync(inheritedProperties);
            }

            if (expertiseService.Expertise.CanInheritsVisualState(parentDevice.DeviceTypeCode, device.DeviceTypeCode))
            {
                device.VisualStateCode = parentDevice.VisualStateCode;
            }

            // Saves the visual state set just above; the TXR status is saved again at the end.
            devicesService.Update(device);

            // Create composite childs
            var composites = expertiseService.Expertise.GetCompositeChilds(deviceTypeCode);
            // Composite ranks start at 1 in the order the expertise lists them; each composite can
            // itself have composite children.
            int compositeRank = 1;
            foreach(var composite in composites)
            {
                // The true flag makes composites skip the maintenance pass below, since the outer
                // call covers them.
                await CreateDevice(device, composite, expertiseLabelsService.GetString(composite), compositeRank, true);
                compositeRank++;
            }

            if (!isComposite) {
                // Each parent maintenance is propagated through ChildrenInheritanceManagement,
                // which walks all of the parent's descendants. This reaches the new device and its
                // composites in a single pass.
                var parentMaints = deviceMaintenancesService.Get(parentDevice.Id);
                foreach (var maint in parentMaints) {
                    await ChildrenInheritanceManagement(maint);
                }
            }

            // Site, sub-site and substation devices get ToCompute; their status is derived from
            // children elsewhere, while other types are computed directly.
            if(expertiseService.Expertise.IsSubstationDeviceTypeCode(device.DeviceTypeCode)
                || expertiseService.Expertise.IsSubSiteDeviceTypeCode(device.DeviceTypeCode)
                || expertiseService.Expertise.IsSiteDeviceTypeCode(device.DeviceTypeCode))
            {
                device.TXRStatus = (int)DeviceTXRStatus.ToCompute;
            }
            else
            {
                device.TXRStatus = devicesHelper.ComputeDeviceTXRStatus(device);
            }

            devicesService.Update(device);

            return device;
        }

        /// <summary>
        /// Copies deviceToCopy and its whole subtree into newDiagId by mutating the passed instance
        /// and inserting it as a new row. The caller's object therefore becomes the copy. Images,
        /// property values, maintenances, findings, risks and recommendations follow it.
        /// </summary>
        public async Task<Device> CopyDevice(Site site, Device deviceToCopy, int newDiagId, Int32? parentId = null)
        {
            // Moving to another diagnostic clears the server parent link, which only has meaning
            // within the source diagnostic.
            if(newDiagId != deviceToCopy.DiagnosticId)
            {
                deviceToCopy.SyncParentDeviceId = null;
                deviceToCopy.DiagnosticId = newDiagId;
            }

            // The copy has no server identity yet and no substation; PosteId is not recomputed
            // here.
            deviceToCopy.SyncDeviceId = null;
            deviceToCopy.PosteId = null;

            // The source Id is kept because Insert is relied on to give the instance the copy's
            // new Id; every dependent lookup below uses the old Id.
            int oldDeviceId = deviceToCopy.Id;

            // Recursive calls pass the new parent's Id, so each copied child attaches to the
            // copied parent.
            if(parentId != null)
            {
                deviceToCopy.DeviceParentId = parentId.Value;
                deviceToCopy.SyncParentDeviceId = null;
            }

            devicesService.Insert(deviceToCopy);

            // Images are copied after the insert so photo jobs refer to the copy's Id.
            CopyImage(site, deviceToCopy, SyncPhotoType.Device, deviceToCopy.PhotoId, deviceToCopy.LocalImageName);
            CopyImage(site, deviceToCopy, SyncPhotoType.Technical, deviceToCopy.TechnicalPhotoId, deviceToCopy.TechnicalImageName);
            CopyImage(site, deviceToCopy, SyncPhotoType.Danger, deviceToCopy.ImminentDangerPhotoId, deviceToCopy.ImminentDangerImageName);

            IList<DevicePropertyValue> properties = devicePropertyValuesService.Get(oldDeviceId);
            List<DevicePropertyValue> propertiesToDelete = new List<DevicePropertyValue>();
            foreach(DevicePropertyValue property in properties)
            {
                // Values of the property whose definition has type PROPERTY_NUMBER are not copied.
                if(property.PropertyDefCode == expertiseService.Expertise.GetPropertyDefCodeByType(dorvefen.crossplatform.core.Expertise.ExpPropertyDefType.PROPERTY_NUMBER))
                {
                    propertiesToDelete.Add(property);
                    continue;
                }

                property.DeviceId = deviceToCopy.Id;
            }

            // Removal happens in a separate loop because removing from the list while enumerating
            // it would throw.
            foreach(DevicePropertyValue property in propertiesToDelete)
            {
                properties.Remove(property);
            }

            await devicePropertyValuesService.InsertAllAsync(properties);

            // Maintenances are reassigned to the copy and inserted as new rows; this relies on
            // InsertAllAsync creating rows rather than reusing the old Ids.
            IList<DeviceMaintenance> maintenances = deviceMaintenancesService.Get(oldDeviceId);
            foreach(DeviceMaintenance maintenance in maintenances)
            {
                maintenance.DeviceId = deviceToCopy.Id;
            }

            await deviceMaintenancesService.InsertAllAsync(maintenances);

            IList<DeviceFinding> findings = deviceConstatsService.GetByDevice(oldDeviceId);
            foreach(DeviceFinding finding in findings)
            {
                finding.DeviceId = deviceToCopy.Id;
            }

            await deviceConstatsService.InsertAllAsync(findings);

            // As for the device, the images are copied once each finding has its own Id, so the
            // image columns saved and the photo jobs queued are the copy's, not the source's.
            foreach(DeviceFinding finding in findings)
            {
                CopyImage(site, finding, SyncPhotoType.Finding, finding.PhotoId, finding.LocalImageName);
            }

            IList<DeviceRisque> risks = deviceRisksService.GetByDevice(oldDeviceId);
            foreach(DeviceRisque risk in risks)
            {
                risk.DeviceId = deviceToCopy.Id;
            }

            await deviceRisksService.InsertAllAsync(risks);

            IList<DeviceRecommandation> recommendations = deviceRecommendationsService.GetByDevice(oldDeviceId);
            foreach(DeviceRecommandation recommendation in recommendations)
            {
                recommendation.DeviceId = deviceToCopy.Id;
            }

            await deviceRecommendationsService.InsertAllAsync(recommendations);

            // Children are read by the source Id and copied recursively under the new Id, so the
            // entire subtree is duplicated.
            IList<Device> deviceChildren = devicesService.GetChildren(oldDeviceId);
            foreach(Device child in deviceChildren)
            {
                await CopyDevice(site, child, newDiagId, deviceToCopy.Id);
            }
            return deviceToCopy;
        }

        /// <summary>
        /// Deletes a device and all its descendants. When the device rows are deleted, their
        /// dependent rows and image files go too. Finally the TXR status of the enclosing
        /// substation is recomputed. Returns the result of the device-row deletion.
        /// </summary>
        public async Task<bool> DeleteDevice(int id)
        {
            bool result = true;
            var imagePaths = new List<string>();

            var devicesToDelete = new List<Device>();
            var deviceToDelete = devicesService.GetById(id);
            devicesToDelete.Add(deviceToDelete);

            //Get the diagnosticId and the siteId
            var diagnostic = diagnosticsService.GetById(deviceToDelete.DiagnosticId);

            // GetChildren returns every descendant, not just direct children.
            devicesToDelete.AddRange(GetChildren(deviceToDelete.Id));

            var deviceIds = devicesToDelete.Select(p => p.Id).ToList();
            // Photo jobs are cancelled with false here, whereas site deletion passes true.
            photoSyncService.Delete(diagnostic.SiteId, devicesToDelete, false);

            foreach (var device in devicesToDelete)
            {
                AddImagePathIfPathIsNotNull(device.LocalImageName, imagePaths);
                AddImagePathIfPathIsNotNull(device.TechnicalImageName, imagePaths);
                AddImagePathIfPathIsNotNull(device.ImminentDangerImageName, imagePaths);
            }

            // Dependent rows and files are only removed when the device rows were; otherwise they
            // stay and false is returned.
            result &= await devicesService.DeleteAllAsync(devicesToDelete);

            if (result)
            {

                // Finding image paths are gathered before the finding rows are deleted, since
                // their names are lost afterwards.
                await devicePropertyValuesService.DeleteAllAsync(devicePropertyValuesService.Get(deviceIds));

                var findings = deviceConstatsService.GetByDeviceIds(deviceIds);
                photoSyncService.Delete(diagnostic.SiteId, findings, false);
                foreach (var finding in findings)
                {
                    AddImagePathIfPathIsNotNull(finding.LocalImageName, imagePaths);
                }
                deviceConstatsService.DeleteByDeviceIds(deviceIds);
                deviceRecommendationsService.DeleteByDeviceIds(deviceIds);
                deviceRisksService.DeleteByDeviceIds(deviceIds);
                deviceMaintenancesService.DeleteByDeviceIds(deviceIds);

                // Device and finding files are deleted only after every row deletion has been
                // issued.
                foreach (var path in imagePaths)
                {
                    storageService.DeleteFile(path);
                }
            }
            
            // The substation is recomputed even when deletion failed; a device with no PosteId
            // skips this step.
            if(deviceToDelete.PosteId is int substationId)
            {
                devicesService.SetWorstTXRChildren(substationId);
            }

            return result;
        }

        /// <summary>
        /// Blank or whitespace names are skipped, so DeleteFile is only given real names.
        /// </summary>
        private static void AddImagePathIfPathIsNotNull(string imagePath, IList<string> imagePathList)
        {
            if (!string.IsNullOrWhiteSpace(imagePath))
            {
                imagePathList.Add(imagePath);
            }
        }

        /// <summary>
        /// Temporary sites are created with a POST; others are updated with a PUT on their sync id.
        /// For a non-temporary site SyncSiteId must have a value, or .Value throws.
        /// </summary>
        private async Task<UploadSiteStatus> UploadSite(Site site, SiteModel model)
        {
            bool result;
            var isTemporarySite = site.IsTemporarySite();

            if (isTemporarySite)
            {
                result = await restService.Post<SiteModel, bool>(ApiName, model, true);
            }
            else
            {
                result = await restService.Put<SiteModel, bool>(ApiName + "/" + site.SyncSiteId.Value.ToString(), model, true);

                if(result)
                {
                    // Only the PUT path records Uploaded on the sync entry; a temporary site has
                    // no sync id yet.
                    await siteSynchroService.SetSyncStatus(site.SyncSiteId.Value, SyncSiteStatus.Uploaded);
                }
            }

            // Only a true result marks the site Uploaded; a false result leaves the local state
            // unchanged and returns UploadError.
            if (result)
            {
                // A successful upload turns the site into a synchronized one and records that it
                // has been uploaded once.
                site.SiteStatus = (int)SiteStatus.Synchronized;
                site.AlreadyUploaded = true;
                sitesService.Update(site);
                return UploadSiteStatus.Success;
            }

            return UploadSiteStatus.UploadError;
        }

        /// <summary>
        /// Loads each dependent table once for all device ids, then lets each device's ToApiModel
        /// pick its own rows from these shared lists. It wraps the devices in the diagnostic model
        /// and that in the site model, along with the root items.
        /// </summary>
        private async Task<SiteModel> CreateSiteModel(Site site, Diagnostic diagnostic, IEnumerable<Device> devices)
        {
            var ids = devices.Select(e => e.Id).ToList();

            // Get other Database info
            var properties = devicePropertyValuesService.Get(ids);
            var findings = deviceConstatsService.GetDeviceWithDatasByIds(ids);
            // The keys of custom findings select which custom risks and recommendations are added
            // to the base ones. The query is deferred and evaluated when those calls use it.
            var customKeys = findings.Where(f => f.IsCustom()).Select(f => f.CustomKey);
            var risks = deviceRisksService.GetBaseByIds(ids, true);
            risks.AddRange(deviceRisksService.GetCustomsToSync(ids, customKeys));
            var recommendations = deviceRecommendationsService.GetBaseByIds(ids, true);
            recommendations.AddRange(deviceRecommendationsService.GetCustomsToSync(ids, customKeys));
            var maintenances = deviceMaintenancesService.Get(ids);

            var devicesModel = new List<DeviceModel>();

            foreach (var device in devices)
            {
                devicesModel.Add(device.ToApiModel(properties, findings, risks, recommendations, maintenances));
            }

            var loguedUser = settingsService.GetCurrentLoguedUser();
            // Reads the PdfReportAttachementId stored by SynchronizePdfReportFile earlier in the
            // upload.
            DiagnosticModel diagnosticModel = diagnostic.ToApiModel(site.PdfReportAttachementId, loguedUser.DefaultAuditType(), devicesModel);
            var baseRootItems = await diagnosticRootItemsService.GetByDiagnosticId(diagnostic.Id);
            // Only DeviceId and ManageAll of each root item are sent.
            var rootItemModels = baseRootItems.Select(item => new SiteRootItemModel { DeviceId = item.DeviceId, ManageAll = item.ManageAll }).ToList();

            return site.ToApiModel(diagnosticModel, rootItemModels);
        }

        /// <summary>
        /// Three cases. If a local image name is set and its file can be read, the file is copied
        /// to a new site path; the item is pointed at it and marked new, its server photo id is
        /// cleared, and an upload is queued. If the name is set but the file can't be read, the
        /// item's image is reset. If there is no name but there is a server photo id, a download
        /// for the copy is queued.
        /// </summary>
        private void CopyImage(Site site, BaseSqlItem itemToCopy, SyncPhotoType photoType, int? photoId, string originImageName)
        {
            if (!string.IsNullOrWhiteSpace(originImageName))
            {
                if (TryCopyImage(site, originImageName, out string imageName))
                {
                    // A photoType that does not match the item's class leaves its fields
                    // unchanged, but the upload below is still queued.
                    switch (photoType)
                    {
                        case SyncPhotoType.Device:
                            if (itemToCopy is Device devLocal) { devLocal.LocalImageName = imageName; devLocal.LocalImageIsNew = true; devLocal.PhotoId = default; }
                            break;
                        case SyncPhotoType.Technical:
                            if (itemToCopy is Device devTechnical) { devTechnical.TechnicalImageName = imageName; devTechnical.TechnicalImageIsNew = true; devTechnical.TechnicalPhotoId = default; }
                            break;
                        case SyncPhotoType.Danger:
                            if (itemToCopy is Device devDanger) { devDanger.ImminentDangerImageName = imageName; devDanger.ImminentDangerImageIsNew = true; devDanger.ImminentDangerPhotoId = default; }
                            break;
                        case SyncPhotoType.Finding:
                            if (itemToCopy is DeviceFinding devFinding) { devFinding.LocalImageName = imageName; devFinding.LocalImageIsNew = true; devFinding.PhotoId = default; }
                            break;
                    }

                    if (itemToCopy is Device deviceToUpload)
                    {
                        photoSyncService.Upload(deviceToUpload, site, photoType);
                    }
                    else if (itemToCopy is DeviceFinding findingToUpload)
                    {
                        photoSyncService.Upload(findingToUpload, site);
                    }
                }
                else
                {
                    ResetImage(itemToCopy, photoType);
                }
            }
            else if (photoId is int)
            {
                if (itemToCopy is Device deviceToDownload)
                {
                    photoSyncService.Download(site.Id, deviceToDownload, photoType);
                }
                else if (itemToCopy is DeviceFinding findingToDownload)
                {
                    photoSyncService.Download(site.Id, findingToDownload);
                }
            }
        }

        /// <summary>
        /// Clears one image slot and saves only that slot's photo columns, leaving the rest of the
        /// row as stored.
        /// </summary>
        private void ResetImage(BaseSqlItem itemToCopy, SyncPhotoType photoType)
        {
            switch (photoType)
            {
                case SyncPhotoType.Device:
                    if (itemToCopy is Device devLocal)
                    {
                        devLocal.DeleteImage();
                        devicesService.UpdateOnly(devLocal, Device.LocalPhotoProperties());
                    }
                    break;
                case SyncPhotoType.Technical:
                    if (itemToCopy is Device devTechnical)
                    {
                        devTechnical.DeleteTechnicalImage();
                        devicesService.UpdateOnly(devTechnical, Device.TechnicalPhotoProperties());
                    }
                    break;
                case SyncPhotoType.Danger:
                    if (itemToCopy is Device devDanger)
                    {
                        devDanger.DeleteImminentDangerImage();
                        devicesService.UpdateOnly(devDanger, Device.DangerPhotoProperties());
                    }
                    break;
                case SyncPhotoType.Finding:
                    if (itemToCopy is DeviceFinding devFinding)
                    {
                        devFinding.DeleteImage();
                        deviceConstatsService.UpdateOnly(devFinding, DeviceFinding.SyncPhotoProperties());
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns false with an empty name when the source can't be read; otherwise writes the
        /// bytes to a new site image path, creating its folder first.
        /// </summary>
        private bool TryCopyImage(Site site, string? origineImageName, out string newImageName)
        {
            newImageName = string.Empty;

            if (this.storageService.TryReadBinaryFile(origineImageName, out var bytes))
            {
                newImageName = site.GetNewImageFilePath();
                this.storageService.EnsureFolderExists(System.IO.Path.GetDirectoryName(newImageName));
                this.storageService.WriteFile(newImageName, bytes);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pushes currentMaintenance to every descendant whose device type lists its maintenance
        /// code. A descendant that already has a row with that code is updated; otherwise a new row
        /// is inserted. For example, with three descendants of which two support the code and one
        /// already has it, this gives one update and one insert. All descendants then get their TXR
        /// status recomputed.
        /// </summary>
        private async Task ChildrenInheritanceManagement(DeviceMaintenance currentMaintenance)
        {
            var updateList = new List<DeviceMaintenance>();
            var insertList = new List<DeviceMaintenance>();

            var childrenDevice = GetChildren(currentMaintenance.DeviceId).ToList();
            // All descendants' maintenances are loaded in one query and filtered per device below.
            var childrenMaint = deviceMaintenancesService.Get(childrenDevice.Select(t => t.Id).ToList());
            foreach (var childDevice in childrenDevice)
            {
                if (expertiseService.Expertise.GetMaintenances(childDevice.DeviceTypeCode).Select(t => t.MaintenanceCode).Contains(currentMaintenance.MaintenanceCode))
                {
                    var existingChildMaintenance = childrenMaint.Where(h => h.DeviceId == childDevice.Id).FirstOrDefault(g => g.MaintenanceCode == currentMaintenance.MaintenanceCode);

                    if (existingChildMaintenance != null)
                    {
                        // A fresh object carrying the existing row's Id, so the update overwrites
                        // that row with the parent's values.
                        var updatedMaintenance = new DeviceMaintenance()
                        {
                            DeviceId = childDevice.Id,
                            Auteur = currentMaintenance.Auteur,
                            Commentaire = currentMaintenance.Commentaire,
                            Date = currentMaintenance.Date,
                            Frequence = currentMaintenance.Frequence,
                            MaintenanceCode = currentMaintenance.MaintenanceCode,
                            Id = existingChildMaintenance.Id,
                            ConstatCode = currentMaintenance.ConstatCode
                        };
                        updateList.Add(updatedMaintenance);
                    }
                    else
                    {
                        var newMaint = new DeviceMaintenance(childDevice.Id,
                        currentMaintenance.MaintenanceCode,
                        currentMaintenance.ConstatCode,
                        currentMaintenance.Date,
                        currentMaintenance.Frequence,
                        currentMaintenance.Commentaire,
                        currentMaintenance.Auteur);

                        insertList.Add(newMaint);
                    }
                }
            }

            // Each list is written only when non-empty.
            if (insertList.Any())
                await deviceMaintenancesService.InsertAllAsync(insertList);
            if (updateList.Any())
                await deviceMaintenancesService.UpdateAllAsync(updateList);

            // Every descendant is recomputed, including those whose maintenances did not change.
            foreach (var child in childrenDevice)
                child.TXRStatus = devicesHelper.ComputeDeviceTXRStatus(child);
            
            // The columns listed by Device.SyncPhotoProperties are left out of the update, so
            // saving TXR does not overwrite photo fields.
            await devicesService.UpdateExceptAsync(childrenDevice, Device.SyncPhotoProperties());
        }

        /// <summary>
        /// Lists all descendants: the direct children first, then the subtree of each child,
        /// recursively. A device with no children yields an empty list.
        /// </summary>
        private IList<Device> GetChildren(int deviceId)
        {
            var devices = new List<Device>();

            var children = devicesService.GetChildren(deviceId);
            devices.AddRange(children);

            foreach (var child in children)
            {
                devices.AddRange(GetChildren(child.Id));
            }

            return devices;
        }

        /// <summary>
        /// Creates a new-state diagnostic for the site together with its single root site device.
        /// </summary>
        private Diagnostic CreateDiagnostic(int siteId, string siteName, int diagnosticAuditType)
        {
            var diagnostic = new Diagnostic
            {
                AuditType = diagnosticAuditType,
                SiteId = siteId,
                DiagnosticState = (int)DiagnosticState.New
            };

            diagnosticsService.Insert(diagnostic);
            CreateSiteDevice(diagnostic.Id, siteName);

            return diagnostic;
        }

        /// <summary>
        /// Builds the local diagnostic from the server model: it fetches the site photo, inserts
        /// the device tree with its dependent rows, computes TXR statuses and queues photo
        /// downloads. When the model has no devices, a root site device is created instead.
        /// </summary>
        private  async Task<Diagnostic> CreateDiagnostic(DiagnosticModel diagnosticModel, Site site, string siteName, int diagnosticAuditType)
        {
            var diagnostic = diagnosticModel.ToAppModel(diagnosticAuditType, site.Id);

            if(diagnosticModel.SitePhotoId != null)
            {
                var newImageFilePath = site.GetNewImageFilePath();
                // The photo path is stored only when the download reports success; otherwise the
                // diagnostic keeps no local image.
                if (await photosService.Get((int)diagnosticModel.SitePhotoId, newImageFilePath, true))
                {
                    diagnostic.SetImageFilePath(newImageFilePath, diagnosticModel.SitePhotoId, false);
                }
            }

            diagnosticsService.Insert(diagnostic);

            // A null or empty device list falls through to creating a lone site device.
            if (diagnosticModel.Devices != null && diagnosticModel.Devices.Any())
            {
                List<DevicePropertyValue> devicePropertyValues = new List<DevicePropertyValue>();
                List<DeviceFinding> deviceConstats = new List<DeviceFinding>();
                List<DeviceRecommandation> deviceRecommendations = new List<DeviceRecommandation>();
                List<DeviceRisque> deviceRisks = new List<DeviceRisque>();
                List<DeviceMaintenance> deviceMaintenances = new List<DeviceMaintenance>();
                // Keyed by server device Id, so server references can be mapped to the local rows.
                var devices = CreateDevices(diagnosticModel.Devices, diagnostic.Id);

                // This insert gives every device a local Id, which the parent links and dependent
                // rows below rely on.
                await devicesService.InsertAllAsync(devices.Values.ToList());

                foreach (var deviceModel in diagnosticModel.Devices)
                {
                    // Server parent ids are translated into local Ids; a parent missing from the
                    // same list throws KeyNotFoundException. The new links are saved by the
                    // UpdateAllAsync call further down.
                    var device = devices[deviceModel.Id];

                    if (deviceModel.DeviceParentId != null)
                        device.DeviceParentId = devices[(int)deviceModel.DeviceParentId].Id;

                    // Create device properties
                    var devicePropertiesToAdd = deviceModel.DevicePropertyValues.Where(x => !string.IsNullOrWhiteSpace(x.Value)).Select(y => devicePropertyValuesService.Create(device.Id, y.PropertyDefCode, y.Value));
                    // Properties with blank values are not stored.
                    devicePropertyValues.AddRange(devicePropertiesToAdd);

                    // Create device findings
                    deviceConstats.AddRange(deviceModel.Constats.Select(x => x.ToAppModel(device.Id)));

                    // Create device risks
                    deviceRisks.AddRange(deviceModel.Risques.Select(x => x.ToAppModel(device.Id)));

                    // Create device recommendations
                    deviceRecommendations.AddRange(deviceModel.Recommandations.Select(x => x.ToAppModel(device.Id)));

                    // Create device maintenances
                    deviceMaintenances.AddRange(deviceModel.Maintenances.Select(x => x.ToAppModel(device.Id)));
                }

                await devicePropertyValuesService.InsertAllAsync(devicePropertyValues);
                await deviceConstatsService.InsertAllAsync(deviceConstats);
                await deviceRisksService.InsertAllAsync(deviceRisks);
                await deviceRecommendationsService.InsertAllAsync(deviceRecommendations);
                await deviceMaintenancesService.InsertAllAsync(deviceMaintenances);
                // TXR is computed only after findings, risks, recommendations and maintenances are
                // stored.
                ComputeTXRStatus(devices.Values);
                await devicesService.UpdateAllAsync(devices.Values.ToList());

                // Queues downloads for all devices; for findings, only those with a server PhotoId
                // are queued.
                photoSyncService.Download(site.Id, devices.Values.ToList());
                photoSyncService.Download(site.Id, deviceConstats.Where(c => c.PhotoId != null).ToList());
            }
            else
            {
                CreateSiteDevice(diagnostic.Id, siteName);
            }

            return diagnostic;
        }

        /// <summary>
        /// Substations are set to ToCompute, and site and sub-site devices keep the status they
        /// came with. Every other device is computed directly.
        /// </summary>
        private void ComputeTXRStatus(ICollection<Device> devicesToUpdate)
        {
            // update TXR status
            foreach (var d in devicesToUpdate)
            {
                if(expertiseService.Expertise.IsSubstationDeviceTypeCode(d.DeviceTypeCode))
                {
                    d.TXRStatus = (int)DeviceTXRStatus.ToCompute;
                }
                else if (!expertiseService.Expertise.IsSiteDeviceTypeCode(d.DeviceTypeCode) && !expertiseService.Expertise.IsSubSiteDeviceTypeCode(d.DeviceTypeCode))
                {
                    d.TXRStatus = devicesHelper.ComputeDeviceTXRStatus(d, true);
                }
            }
        }

        /// <summary>
        /// Maps each server device Id to a new local device for the diagnostic; a repeated server
        /// Id makes Dictionary.Add throw ArgumentException.
        /// </summary>
        private IDictionary<int, Device> CreateDevices(IList<DeviceModel> deviceModels, int diagnosticId)
        {
            if (deviceModels == null)
                throw new ArgumentNullException(nameof(deviceModels));

            var devices = new Dictionary<int, Device>();

            foreach (var deviceModel in deviceModels)
            {
                devices.Add(deviceModel.Id, deviceModel.ToAppModel(diagnosticId));
            }

            return devices;
        }

        /// <summary>
        /// The root device has no parent, order 1 and quantity 1, and takes the site device type
        /// from the expertise.
        /// </summary>
        private void CreateSiteDevice(int diagnosticId, string siteName)
        {
            var siteDevicetype = expertiseService.Expertise.GetSiteDeviceTypeCode();
            var device = new Device
            {
                DiagnosticId = diagnosticId,
                Name = siteName,
                DeviceTypeCode = siteDevicetype.DeviceTypeCode,
                Ordre = 1,
                Quantite = 1
            };
            devicesService.Insert(device);
        }

        /// <summary>
        /// Returns the code of the country whose Id matches the user's CountryId, or an empty
        /// string when none matches.
        /// </summary>
        private string GetUserCountry(dorvefen.crossplatform.core.Settings.LoguedUserSettings userSettings)
        {
            var countryFree = string.Empty;

            var user = settingsService.GetAppUser(userSettings.Login);
            var country = user.Countries.FirstOrDefault(c => c.Id == userSettings.CountryId);
            if (country != null)
            {
                countryFree = country.Code;
            }
            return countryFree;
        }

        /// <summary>
        /// The predefined count is the total minus the custom ones; for example, 10 findings with 3
        /// custom give 7 and 3.
        /// </summary>
        private void SendFindingsAnalytics(IEnumerable<Device> devices)
        {
            var ids = devices.Select(e => e.Id).ToList();
            var findings = deviceConstatsService.GetDeviceWithDatasByIds(ids);

            var customFindingsNumber = findings.Count(x => x.IsCustom());
            var predefinedFindingNumber = findings.Count - customFindingsNumber;

            this.TrackEvent("Number of predefined findings", new Dictionary<string, string> { { "Count", predefinedFindingNumber.ToString() } });
            this.TrackEvent("Number of custom findings", new Dictionary<string, string> { { "Count", customFindingsNumber.ToString() } });
        }

        /// <summary>
        /// Only posts when a name is set and the file exists; the returned attachment id is stored
        /// on the site for the model.
        /// </summary>
        private async Task SynchronizePdfReportFile(Site site)
        {
            if (!string.IsNullOrWhiteSpace(site.LocalPdfFileName) && this.storageService.Exists(site.LocalPdfFileName))
            {
                logger.Info($"Synchronize report file - Sync site Id : {site.SyncSiteId}");
                var idAttachement = await attachmentsService.PostFile(site.LocalPdfFileName);
                site.PdfReportAttachementId = idAttachement;
                sitesService.Update(site);
            }
        }

        /// <summary>
        /// Posts, before the upload, photos still marked new that have no server id and whose file
        /// exists: first the diagnostic's, then its devices', then its findings'.
        /// </summary>
        private async Task SynchronizeSitePhotos(Site site)
        {
            var diagnostic = diagnosticsService.GetBySite(site.Id);
            if (diagnostic.LocalImageIsNew && 
                diagnostic.SitePhotoId == null &&
                !string.IsNullOrWhiteSpace(diagnostic.LocalImageName) && 
                this.storageService.Exists(diagnostic.LocalImageName))
            {
                var idPhoto = await photosService.PostFile(diagnostic.LocalImageName, true);
                diagnostic.SetPhotoId(idPhoto);
                diagnosticsService.Update(diagnostic);
                logger.Info($"Synchronize last chance diagnostic photo - Sync site ID : {site.SyncSiteId}, Photo ID : {idPhoto}");
            }

            var devices = devicesService.GetDevicesWithNewPhotoByDiagnostic(diagnostic.Id);
            if (devices.Any())
            {
                await SynchronizeDevicePhotos(site, devices);
            }

            // The findings query is not limited to this site, so only findings on this
            // diagnostic's devices are posted. Every finding returned is still written back.
            var findings = deviceConstatsService.GetDeviceFindingsWithNewPhoto();
            if (findings.Any())
            {
                var deviceIds = devicesService.GetByDiagnostic(diagnostic.Id).Select(e => e.Id).ToList();
                foreach (var finding in findings.Where(f => deviceIds.Contains(f.DeviceId)))
                {
                    if (!string.IsNullOrWhiteSpace(finding.LocalImageName) && this.storageService.Exists(finding.LocalImageName))
                    {
                        var idPhoto = await photosService.PostFile(finding.LocalImageName, true);
                        finding.SetPhotoId(idPhoto);
                        logger.Info($"Synchronize last chance finding device photo - Sync site ID : {site.SyncSiteId}, Photo ID : {idPhoto}");
                    }
                }

                await deviceConstatsService.UpdateAllAsync(findings);
            }
        }

        /// <summary>
        /// Each device has three independent image slots, each posted only if new, without a server
        /// id, and present on disk. All devices are saved in one batch at the end.
        /// </summary>
        private async Task SynchronizeDevicePhotos(Site site, List<Device> devices)
        {
            foreach (var device in devices)
            {
                if (device.LocalImageIsNew && 
                    device.PhotoId == null &&
                    !string.IsNullOrWhiteSpace(device.LocalImageName) &&
                    this.storageService.Exists(device.LocalImageName))
                {
                    var idPhoto = await photosService.PostFile(device.LocalImageName, true);
                    device.SetPhotoId(idPhoto);
                    logger.Info($"Synchronize last chance local device photo - Sync site ID : {site.SyncSiteId}, Photo ID : {idPhoto}");
                }

                if (device.TechnicalImageIsNew && 
                    device.TechnicalPhotoId == null &&
                    !string.IsNullOrWhiteSpace(device.TechnicalImageName) && 
                    this.storageService.Exists(device.TechnicalImageName))
                {
                    var idPhoto = await photosService.PostFile(device.TechnicalImageName, true);
                    device.SetTechnicalPhotoId(idPhoto);
                    logger.Info($"Synchronize last chance technical device photo - Sync site ID : {site.SyncSiteId}, Photo ID : {idPhoto}");
                }

                if (device.ImminentDangerImageIsNew && 
                    device.ImminentDangerPhotoId == null &&
                    !string.IsNullOrWhiteSpace(device.ImminentDangerImageName) && 
                    this.storageService.Exists(device.ImminentDangerImageName))
                {
                    var idPhoto = await photosService.PostFile(device.ImminentDangerImageName, true);
                    device.SetImminentDangerPhotoId(idPhoto);
                    logger.Info($"Synchronize last chance imminent danger device photo - Sync site ID : {site.SyncSiteId}, Photo ID : {idPhoto}");
                }
            }

            await devicesService.UpdateAllAsync(devices);
        }

        /// <summary>
        /// Device rows are removed by diagnostic, and dependent rows by the ids the caller
        /// collected before this call.
        /// </summary>
        private async Task DeleteAllDevices(int diagnosticId, IEnumerable<int> deviceIds)
        {
            await devicesService.DeleteByDiagnostic(diagnosticId);
            devicePropertyValuesService.DeleteByDeviceIds(deviceIds);
            deviceConstatsService.DeleteByDeviceIds(deviceIds);
            deviceRecommendationsService.DeleteByDeviceIds(deviceIds);
            deviceRisksService.DeleteByDeviceIds(deviceIds);
            deviceMaintenancesService.DeleteByDeviceIds(deviceIds);
        }
    }
}
