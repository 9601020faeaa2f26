/*
 * Maintains values derived from each device: obsolescence codes, the next recommended maintenance,
 * property values inherited down the device tree, TXR completeness status, substation ids
 * (PosteId) and properties filled from the catalogue. Each public operation reads devices and
 * property values through the injected services. It computes new values with the expertise service
 * and writes them back through the devices or property-value services. MoveDevice and
 * SetNewParentDeviceId first rewrite ranks or parent links, then recompute PosteId for the whole
 * diagnostic with ComputeAllSubstationIds, and only then refresh substation TXR so that it sees
 * the new ids. The dictionaries used as caches live for a single UpdateCatalogProperties call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using dorvefen.crossplatform.core;
using dorvefen.crossplatform.core.Application;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extension.Expertise;
using dorvefen.crossplatform.core.extensions.Customers;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.Sites;

namespace dorvefen.helpers.Devices
{
    /// <summary>
    /// Its only fields are the nine readonly services set in the constructor; all working data is
    /// loaded again on each call.
    /// </summary>
    public class DevicesHelper : IDevicesHelper
    {
        private readonly ISettingsService settingsService;
        private readonly ISitesService sitesService;
        private readonly IDiagnosticsService diagnosticsService;
        private readonly IDevicesService devicesService;
        private readonly IDevicePropertyValuesService devicePropertyValuesService;
        private readonly IExpertiseService expertiseService;
        private readonly IDeviceMaintenancesService deviceMaintenancesService;
        private readonly ICatalogService catalogService;
        private readonly IExpertiseMandatoryRulesService expertiseMandatoryRulesService;

        public DevicesHelper(
            ISettingsService settingsService, IExpertiseService expertiseService,
            ISitesService sitesService, IDiagnosticsService diagnosticsService, IDevicesService devicesService,
            IDevicePropertyValuesService devicePropertyValuesService,
            IDeviceMaintenancesService deviceMaintenancesService,
            ICatalogService catalogService,
            IExpertiseMandatoryRulesService expertiseMandatoryRulesService)
        {
            this.settingsService = settingsService;
            this.expertiseService = expertiseService;
            this.sitesService = sitesService;
            this.diagnosticsService = diagnosticsService;
            this.devicesService = devicesService;
            this.devicePropertyValuesService = devicePropertyValuesService;
            this.deviceMaintenancesService = deviceMaintenancesService;
            this.catalogService = catalogService;
            this.expertiseMandatoryRulesService = expertiseMandatoryRulesService;
        }

        /// <summary>
        /// The scope is the current user's country: the sites of that country, then their
        /// diagnostics, then the devices of those diagnostics, each step fed with the ids found by
        /// the previous one. The whole chain runs inside Task.Run, so the synchronous service calls
        /// happen off the calling thread, and the returned task completes once UpdateObsolescence
        /// has saved.
        /// </summary>
        public async Task UpdateAllObsolescence()
        {
            await Task.Run(async () =>
            {
                // GetCurrentLoguedUser is dereferenced directly, so a logged user is required
                // here.
                var countrySites = sitesService.GetSitesByCountry(settingsService.GetCurrentLoguedUser().CountryId);
                var countryDiags = diagnosticsService.GetBySites(countrySites.Select(o => o.Id).ToList());
                var allDevices = devicesService.GetByDiagnostics(countryDiags.Select(n => n.Id).ToList());
                await UpdateObsolescence(allDevices);
            });
        }

        /// <summary>
        /// Null or empty input returns without any service call. Otherwise each device's properties
        /// are loaded one device at a time and its code is recomputed in memory. All devices are
        /// then saved in one call that names only ObsolescenceCode.
        /// </summary>
        public async Task UpdateObsolescence(IList<Device> allDevices)
        {
            if (allDevices == null || !allDevices.Any())
            {
                return;
            }

            foreach (var device in allDevices)
            {
                var properties = devicePropertyValuesService.Get(device.Id);
                device.ObsolescenceCode = expertiseService.CalculateObsolescenceCode(properties, device);
            }

            await devicesService.UpdateOnlyAsync(allDevices,
                new string[] {nameof(Device.ObsolescenceCode)});
        }

        /// <summary>
        /// Maintenances and property values are loaded once for all devices and filtered per device
        /// later, instead of being queried per device. Every device in the list is saved, including
        /// those whose type is not checked; both next-maintenance fields of those devices are reset
        /// to null.
        /// </summary>
        public async Task UpdateAllNextMaintenanceDate(IList<Device> devices)
        {
            var deviceTypesToCheck = expertiseService.Expertise.GetAvailableDeviceTypeForNextMaintenanceDate();
            var allMaintenances =
                deviceMaintenancesService.Get(devices.Select(d => d.Id)
                    .ToList());
            var allProperties =
                this.devicePropertyValuesService.Get(devices.Select(d => d.Id)
                    .ToList());

            foreach (var device in devices)
            {
                string nextRecommendedMaintenanceCode = null,
                    nextRecommendedMaintenanceValue = null;
                // Device types outside the expertise list keep the nulls set above.
                if (deviceTypesToCheck.Any(d => d.Equals(device.DeviceTypeCode)))
                {
                    var nextDates = GetNextMaintenanceDatesByDevice(device, allMaintenances, allProperties);

                    if (nextDates.Any())
                    {
                        // Several candidate dates can come from the device and its inheriting
                        // children; the expertise service picks one, and its code and value are
                        // stored together.
                        var worstNextDate = expertiseService.GetWorstNextMaintenanceDate(nextDates);
                        
                        nextRecommendedMaintenanceCode = worstNextDate.ResultCode;
                        nextRecommendedMaintenanceValue = worstNextDate.ResultValue;
                    }
                }

                device.NextRecommendedMaintenanceCode = nextRecommendedMaintenanceCode;
                device.NextRecommendedMaintenanceValue = nextRecommendedMaintenanceValue;
            }

            await this.devicesService.UpdateAllAsync(devices);
        }

        /// <summary>
        /// Values are split by Id: 0 means not yet stored and goes to insert, and positive ids go
        /// to update. Negative ids fall into neither list and are ignored.
        /// </summary>
        public void SavePropertiesByDevice(int deviceId,
            IEnumerable<DevicePropertyValue> devicePropertyValues,
            bool canInheritProperties)
        {
            var propertiesToAdd = devicePropertyValues.Where(property => property.Id == 0).ToList();
            var propertiesToChange = devicePropertyValues.Where(property => property.Id > 0).ToList();

            if (propertiesToAdd.Any())
            {
                // This must run before the update below, because it can append existing rows to
                // propertiesToChange, and the Any check and UpdateAll then include them. Example:
                // an Id 0 value for a code the device already stores becomes an update of that
                // stored row.
                var propertiesToInsert = EnsurePropertiesToAddAreNew(deviceId, propertiesToAdd, propertiesToChange);
                devicePropertyValuesService.InsertAll(propertiesToInsert);
            }

            if (propertiesToChange.Any())
            {
                this.devicePropertyValuesService.UpdateAll(propertiesToChange);
            }

            // Inheritance reads the parent's properties back from storage, so it runs after the
            // inserts and updates above.
            if (canInheritProperties)
            {
                InheritProperties(deviceId);
            }
        }

        /// <summary>
        /// Walks the tree under deviceId depth first. A child that received properties is saved
        /// and, if it has children of its own, handled recursively before the recomputation below.
        /// A child that received nothing is not descended into, so its subtree is left as it is.
        /// After the loop, every direct child has its obsolescence and TXR recomputed from stored
        /// properties, and all of them are saved in one call that excludes the photo sync
        /// properties.
        /// </summary>
        private void InheritProperties(int deviceId)
        {
            var parentDevice = this.devicesService.GetById(deviceId);
            var children = this.devicesService.GetChildren(parentDevice.Id);

            foreach (var device in children)
            {
                var propertiesToInherit = GetPropertiesToInherit(parentDevice, device);

                if (propertiesToInherit.Any())
                {
                    SaveInheritedProperties(device, propertiesToInherit);
                    var deviceChildren = this.devicesService.GetChildren(device.Id);
                    if (deviceChildren.Any())
                    {
                        InheritProperties(device.Id);
                    }
                }
            }

            // This pass runs after the saves, so the values read back include the inherited ones.
            foreach (var device in children)
            {
                var currentProperties = this.devicePropertyValuesService.Get(device.Id);
                device.ObsolescenceCode = this.expertiseService.CalculateObsolescenceCode(currentProperties, device);
                device.TXRStatus = this.ComputeDeviceTXRStatus(device);
            }

            if (children.Any())
            {
                this.devicesService.UpdateExcept(children, Device.SyncPhotoProperties());
            }
        }

        /// <summary>
        /// Builds new, unsaved values (Id left at 0) for the child from the parent's stored values.
        /// Only codes the expertise declares inheritable for this parent and child type pair are
        /// copied. A code is skipped when the parent has no value for it or only whitespace.
        /// Definitions are collected alongside so that the catalogue check can tell which copied
        /// codes are product identifiers. An empty list is returned when no code is inheritable.
        /// </summary>
        public IList<DevicePropertyValue> GetPropertiesToInherit(Device parentDevice, Device currentDevice)
        {
            var propertiesToInherit = new List<DevicePropertyValue>();

            var inheritsProperties =
                this.expertiseService.Expertise.GetInheritsProperties(parentDevice.DeviceTypeCode,
                    currentDevice.DeviceTypeCode);

            if (!inheritsProperties.Any())
            {
                return propertiesToInherit;
            }

            var usedProperties = this.devicePropertyValuesService.Get(parentDevice.Id);
            var propertiesDefinitions = new Dictionary<string, ExpPropertyDef>();

            foreach (var inheritsProperty in inheritsProperties)
            {
                // If the parent has several rows with the code, only the first one is used.
                var usedProperty = usedProperties.FirstOrDefault(e => e.PropertyDefCode == inheritsProperty);
                if (usedProperty == null || string.IsNullOrWhiteSpace(usedProperty.Value))
                {
                    continue;
                }

                // TryAdd keeps the first definition if a code repeats in inheritsProperties.
                propertiesDefinitions.TryAdd(inheritsProperty,
                    this.expertiseService.Expertise.GetPropertyDef(inheritsProperty));
                propertiesToInherit.Add(new DevicePropertyValue
                {
                    PropertyDefCode = inheritsProperty,
                    Value = usedProperty.Value,
                    DeviceId = currentDevice.Id
                });
            }

            return CheckPropertiesToInheritsInCatalog(currentDevice, propertiesToInherit, propertiesDefinitions);
        }

        /// <summary>
        /// Copies the parent's visual state to each child whose type pair allows it, recomputes
        /// that child's TXR, saves it and recurses into it. A child that cannot inherit ends the
        /// descent on its branch. Each device is saved on its own here, unlike InheritProperties,
        /// which saves the children together.
        /// </summary>
        public void InheritVisualState(Device parentDevice)
        {
            var children = this.devicesService.GetChildren(parentDevice.Id);
            foreach (var device in children)
            {
                if (this.expertiseService.Expertise.CanInheritsVisualState(parentDevice.DeviceTypeCode,
                        device.DeviceTypeCode))
                {
                    device.VisualStateCode = parentDevice.VisualStateCode;
                    device.TXRStatus = this.ComputeDeviceTXRStatus(device);
                    this.devicesService.UpdateExcept(device, Device.SyncPhotoProperties());
                    this.InheritVisualState(device);
                }
            }
        }

        /// <summary>
        /// Shortcut for the non-downloaded case, where missing mandatory properties give Error.
        /// </summary>
        public int ComputeDeviceTXRStatus(Device device)
        {
            return ComputeDeviceTXRStatus(device, false);
        }

        /// <summary>
        /// Returns Default when the device type is unknown to the expertise or no user is logged.
        /// Otherwise the mandatory properties are checked first, then gaps are counted. A gap is a
        /// TXR property with no row or a blank value. A missing visual state counts when the user
        /// has the visual state right and the type requires one. Mandatory maintenances without a
        /// constat code count when the user has the maintenance right. The total is mapped to a
        /// fill level.
        /// </summary>
        public int ComputeDeviceTXRStatus(Device device, bool isDownloaded)
        {
            var expDeviceTypeCode = this.expertiseService.Expertise.GetDeviceTypeCode(device.DeviceTypeCode);
            var user = this.settingsService.GetCurrentLoguedUser();

            if (expDeviceTypeCode == null || user == null)
            {
                return (int) DeviceTXRStatus.Default;
            }

            var currentPropertyValues = this.devicePropertyValuesService.Get(device.Id);
            var mandatoryProperties = new List<string>();

            // The mandatory rules fill the list asynchronously. The method blocks on Wait because
            // the check below reads the list, and an exception inside the task surfaces from Wait
            // wrapped in an AggregateException.
            var fillTask = Task.Run(async () =>
            {
                await this.expertiseMandatoryRulesService.FillMandatoryPropertyCodesList(device,
                    mandatoryProperties);
            });

            fillTask.Wait();

            // An empty mandatory list counts as satisfied; otherwise every mandatory code needs at
            // least one row with a non-blank value.
            var canAccessToCatalog = !mandatoryProperties.Any() || mandatoryProperties.All(x =>
                currentPropertyValues.Any(y => y.PropertyDefCode == x && !string.IsNullOrWhiteSpace(y.Value)));

            // Downloaded devices skip the mandatory check and fall through to the missing-property
            // count, so they never get Error here.
            if (!isDownloaded && !canAccessToCatalog)
            {
                return (int) DeviceTXRStatus.Error;
            }

            var propertiesToCheckTxr = expDeviceTypeCode.TXRProperties;
            // A code counts as missing if no row has it, or if any row with it is blank, even when
            // another row with the same code has a value. Example: TXR codes A, B and C, with A
            // filled, B blank and C absent, give 2.
            var propertiesCodeMissing = propertiesToCheckTxr.Where(x =>
                !currentPropertyValues.Any(y => y.PropertyDefCode == x) ||
                currentPropertyValues.FirstOrDefault(y => y.PropertyDefCode == x && string.IsNullOrWhiteSpace(y.Value)) !=
                null);
            // The lazy query is enumerated here, once.
            var missingProperties = propertiesCodeMissing.Count();

            if (user.HasRight("mobile.site.device.visualstate") &&
                expDeviceTypeCode.TXRVisualStateMandatory &&
                string.IsNullOrWhiteSpace(device.VisualStateCode))
            {
                missingProperties++;
            }

            if (user.HasRight("mobile.site.device.maintenance"))
            {
                var deviceMaintenances = this.deviceMaintenancesService.Get(device.Id);
                var maintenanceMandatories = expDeviceTypeCode.TXRMaintenances;
                // Counts mandatory maintenances that do have a constat code. Subtracting it from
                // the mandatory count gives those still missing.
                // Example: 3 mandatory and 2 with a constat add 1.
                var filledMandatoryMaintenances =
                    deviceMaintenances.Count(u => !string.IsNullOrEmpty(u.ConstatCode) &&
                                                  maintenanceMandatories.Contains(u.MaintenanceCode));
                missingProperties += maintenanceMandatories.Count - filledMandatoryMaintenances;
            }

            return (int) GetTXRStatusAccordingToNumberOfMissingProperties(missingProperties);
        }

        /// <summary>
        /// 0 missing gives FullyFilled, exactly 1 gives MediumFilled, and 2 or more give
        /// LowFilled. Negative counts also map to LowFilled.
        /// </summary>
        private static DeviceTXRStatus GetTXRStatusAccordingToNumberOfMissingProperties(int numberOfMissingProperties)
        {
            if (numberOfMissingProperties == 0)
            {
                return DeviceTXRStatus.FullyFilled;
            }

            if (numberOfMissingProperties == 1)
            {
                return DeviceTXRStatus.MediumFilled;
            }

            return DeviceTXRStatus.LowFilled;
        }

        /// <summary>
        /// Loads every device of the diagnostic and starts from the roots, which have no parent.
        /// Each device's PosteId becomes the id of its nearest substation-type ancestor, or null
        /// when there is none; a substation's own PosteId is that of its ancestor, not itself.
        /// Example: a root substation S with id 5, its child F and its grandchild G give S null, F
        /// 5 and G 5. Only PosteId is written back, and the loaded devices are returned.
        /// </summary>
        public async Task<IList<Device>> ComputeAllSubstationIds(int diagnosticId)
        {
            var devices = await this.devicesService.GetByDiagnosticAsync(diagnosticId);
            // Devices whose parent is not in this list are never reached, so their PosteId is
            // saved as it was loaded.
            this.SetParentSubstationId(devices, devices.Where(d => !d.DeviceParentId.HasValue).ToList(), null);
            await this.devicesService.UpdateOnlyAsync(devices, new[] {nameof(Device.PosteId)});
            return devices;
        }

        /// <summary>
        /// Places the device beside the reference device, under the reference's parent. Siblings at
        /// or after the insertion slot are shifted by one first, then the moved device takes the
        /// freed rank. Example: with reference rank 3 and asNextDevice true, ranks 4 and above
        /// shift and the device takes 4; with false, ranks 3 and above shift and the device takes
        /// 3.
        /// </summary>
        public async Task MoveDevice(int deviceId, int referenceDeviceId, bool asNextDevice)
        {
            var referenceDevice = this.devicesService.GetById(referenceDeviceId);
            var referenceRank = referenceDevice.Ordre;
            // The reference must have a parent, because the cast on the nullable id needs a value.
            var besideDevices = this.devicesService.GetChildren((int) referenceDevice.DeviceParentId);

            for (int i = 0; i < besideDevices.Count; i++)
            {
                IncreaseDeviceRank(besideDevices[i], referenceRank, asNextDevice);
            }

            // Siblings are saved before the moved device is read. If the device was among them, it
            // comes back with its shifted rank, which the rank set below then replaces.
            await this.devicesService.UpdateExceptAsync(besideDevices, Device.SyncPhotoProperties());

            var device = this.devicesService.GetById(deviceId);
            var previousParentId = device.DeviceParentId;
            device.Ordre = asNextDevice ? referenceRank + 1 : referenceRank;
            device.DeviceParentId = referenceDevice.DeviceParentId;
            device.SyncParentDeviceId = referenceDevice.SyncParentDeviceId;

            // The PosteId set here is recomputed for the whole diagnostic by
            // ComputeAllSubstationIds below.
            device.PosteId = this.expertiseService.Expertise.IsSubstationDeviceTypeCode(referenceDevice.DeviceTypeCode)
                ? referenceDevice.Id
                : referenceDevice.PosteId;

            this.devicesService.UpdateExcept(device, Device.SyncPhotoProperties());

            await this.ComputeAllSubstationIds(device.DiagnosticId);

            // Runs after the substation ids are recomputed, so the worst-TXR refresh targets the
            // new substation; the old parent's substation is refreshed too when the parent
            // changed.
            this.RefreshSubstationsTxr(device, previousParentId);
        }

        /// <summary>
        /// Appends the device as the last child of the new parent: its rank is the parent's current
        /// maximum child rank plus one. The sync parent id comes from the parent's own
        /// SyncDeviceId, whereas MoveDevice copies the reference's SyncParentDeviceId because the
        /// reference there is a sibling.
        /// </summary>
        public async Task SetNewParentDeviceId(int deviceId, int parentDeviceId)
        {
            var device = this.devicesService.GetById(deviceId);
            var previousParentId = device.DeviceParentId;
            var parentDevice = this.devicesService.GetById(parentDeviceId);
            device.Ordre = this.devicesService.GetChildrenMaxRank(parentDeviceId) + 1;
            device.DeviceParentId = parentDeviceId;
            device.SyncParentDeviceId = parentDevice.SyncDeviceId;
            this.devicesService.UpdateExcept(device, Device.SyncPhotoProperties());

            await this.ComputeAllSubstationIds(device.DiagnosticId);

            this.RefreshSubstationsTxr(device, previousParentId);
        }

        /// <summary>
        /// Reads the ref= and sn= path segments from the scanned value. Without a commercial
        /// reference, the catalogue is not queried, and the result carries an empty item list plus
        /// whatever serial number was found, possibly null. Otherwise the reference is searched
        /// under the expertise's REFERENCE property code, and the catalogue properties are paired
        /// with the serial number.
        /// </summary>
        public async Task<QrCodeResult> GetPropertiesForQRCodeValue(string deviceTypeCode, string value)
        {
            this.ParseQRCodeUrl(value, out var commercialReference, out var serialNumberValue);
            if (string.IsNullOrWhiteSpace(commercialReference))
            {
                return new QrCodeResult(new List<CatalogueItem>(), serialNumberValue);
            }

            var properties = await catalogService.GetDevicePropertiesForFirstMatch(
                deviceTypeCode,
                new List<SearchProperty>(1)
                {
                    new SearchProperty(
                        this.expertiseService.Expertise.GetPropertyDefCodeByType(ExpPropertyDefType.REFERENCE),
                        commercialReference)
                });

            return new QrCodeResult(properties, serialNumberValue);
        }

        /// <summary>
        /// Refreshes the substation of the moved device itself, which ComputeAllSubstationIds has
        /// just set. previousParentId is a parent id, not a substation id, so the overload that
        /// loads it through GetById finds that device's substation.
        /// </summary>
        private void RefreshSubstationsTxr(Device device, int? previousParentId)
        {
            this.UpdateSubstationTxr(device.Id);
            if (previousParentId != device.DeviceParentId)
            {
                this.UpdateSubstationTxr(previousParentId);
            }
        }

        /// <summary>
        /// Null ids, such as that of a device that had no parent, are ignored.
        /// </summary>
        private void UpdateSubstationTxr(int? deviceId)
        {
            if (deviceId == null)
            {
                return;
            }

            this.UpdateSubstationTxr(this.devicesService.GetById((int) deviceId));
        }

        /// <summary>
        /// The device's own PosteId takes precedence. A device with no PosteId is refreshed as a
        /// substation only if its type is a substation type; otherwise nothing happens.
        /// </summary>
        private void UpdateSubstationTxr(Device device)
        {
            if (device.PosteId != null)
            {
                this.devicesService.SetWorstTXRChildren((int) device.PosteId);
            }
            else if (this.expertiseService.Expertise.IsSubstationDeviceTypeCode(device.DeviceTypeCode))
            {
                this.devicesService.SetWorstTXRChildren(device.Id);
            }
        }

        /// <summary>
        /// Ids of 0 can still match an existing row by PropertyDefCode. Such rows get the new value
        /// and are appended to propertiesToChange, which is the caller's update list, so they are
        /// updated instead of duplicated.
        /// </summary>
        private IEnumerable<DevicePropertyValue> EnsurePropertiesToAddAreNew(int deviceId,
            List<DevicePropertyValue> propertiesToCheck, ICollection<DevicePropertyValue> propertiesToChange)
        {
            // Existing rows are loaded once. When the device has none, the input is returned as
            // is, so the result can be the argument list itself.
            var linkedProperties = devicePropertyValuesService.Get(deviceId);
            var propertiesToAdd = new List<DevicePropertyValue>();

            if (linkedProperties.Any())
            {
                foreach (var propertyToCheck in propertiesToCheck)
                {
                    var linkedProperty =
                        linkedProperties.FirstOrDefault(t => t.PropertyDefCode == propertyToCheck.PropertyDefCode);

                    if (linkedProperty != null)
                    {
                        // The loaded row is changed in place so that it carries its stored Id into
                        // the update.
                        linkedProperty.Value = propertyToCheck.Value;
                        propertiesToChange.Add(linkedProperty);
                    }
                    else
                    {
                        propertiesToAdd.Add(propertyToCheck);
                    }
                }
            }
            else
            {
                propertiesToAdd = propertiesToCheck;
            }

            return propertiesToAdd;
        }

        /// <summary>
        /// Matches each inherited value to the child's stored rows by code. On a match, the value
        /// is copied onto the stored row, which is updated; otherwise the new Id 0 value is
        /// inserted. Updates run before inserts.
        /// </summary>
        private void SaveInheritedProperties(Device device, IList<DevicePropertyValue> inheritedProperties)
        {
            var propertiesToInsert = new List<DevicePropertyValue>();
            var propertiesToUpdate = new List<DevicePropertyValue>();
            var usedProperties = this.devicePropertyValuesService.Get(device.Id);

            foreach (var inheritedProperty in inheritedProperties)
            {
                var usedProperty = usedProperties.FirstOrDefault(t => t.PropertyDefCode == inheritedProperty.PropertyDefCode);

                if (usedProperty == null)
                {
                    propertiesToInsert.Add(inheritedProperty);
                    continue;
                }

                usedProperty.Value = inheritedProperty.Value;
                propertiesToUpdate.Add(usedProperty);
            }

            if (propertiesToUpdate.Any())
            {
                this.devicePropertyValuesService.UpdateAll(propertiesToUpdate);
            }

            if (propertiesToInsert.Any())
            {
                this.devicePropertyValuesService.InsertAll(propertiesToInsert);
            }
        }

        /// <summary>
        /// With excludeReferenceRank true, only ranks strictly above the reference shift, so the
        /// reference stays and the device goes after it. With false, the reference shifts too, so
        /// the device goes before it.
        /// </summary>
        private static void IncreaseDeviceRank(Device device, int referenceRank, bool excludeReferenceRank)
        {
            if (excludeReferenceRank)
            {
                if (device.Ordre > referenceRank)
                {
                    device.Ordre++;
                }
            }
            else
            {
                if (device.Ordre >= referenceRank)
                {
                    device.Ordre++;
                }
            }
        }

        /// <summary>
        /// allDevices is scanned in full to find each visited device's children, and the recursion
        /// is as deep as the tree.
        /// </summary>
        private void SetParentSubstationId(IList<Device> allDevices, IList<Device> devices, int? parentSubstationId)
        {
            foreach (var device in devices)
            {
                device.PosteId = parentSubstationId;
                var childSubstationId = this.expertiseService.Expertise.IsSubstationDeviceTypeCode(device.DeviceTypeCode)
                    ? device.Id
                    : parentSubstationId;

                SetParentSubstationId(allDevices, allDevices.Where(e => e.DeviceParentId == device.Id).ToList(),
                    childSubstationId);
            }
        }

        /// <summary>
        /// The device's own type code is used as the type for the computation.
        /// </summary>
        private IList<NextMaintenanceDateResult> GetNextMaintenanceDatesByDevice(Device device, IEnumerable<DeviceMaintenance> allMaintenances,
            IEnumerable<DevicePropertyValue> allProperties)
        {
            return GetNextMaintenanceDatesByDevice(device, device.DeviceTypeCode, allMaintenances, allProperties);
        }
        
        /// <summary>
        /// deviceTypeCode is the type whose rules compute the date, which can differ from the
        /// device's own type. Dates from the device itself and, recursively, from children of
        /// inheriting types are gathered into one list. A child whose type must check its own date
        /// uses its own type; otherwise it is computed with the deviceTypeCode passed down.
        /// Maintenances and properties are filtered to the current device from the preloaded sets.
        /// </summary>
        private IList<NextMaintenanceDateResult> GetNextMaintenanceDatesByDevice(Device device, string deviceTypeCode, IEnumerable<DeviceMaintenance> allMaintenances,
            IEnumerable<DevicePropertyValue> allProperties)
        {
            var allDates = new List<NextMaintenanceDateResult>();
            var nextDate = this.expertiseService.ComputeNextMaintenanceDate(
                device,
                deviceTypeCode,
                allMaintenances.Where(m => m.DeviceId == device.Id).ToList(),
                allProperties.Where(m => m.DeviceId == device.Id).ToList());

            if (nextDate != null)
            {
                allDates.Add(nextDate);
            }

            // This lookup uses the device's own type, not deviceTypeCode, so the descent follows
            // the types actually present in the tree.
            var inheritedExpDeviceTypeCodes =
                this.expertiseService.Expertise.GetInheritedDeviceTypeForNextMaintenanceDate(device.DeviceTypeCode);

            if (inheritedExpDeviceTypeCodes.Any())
            {
                var children = this.devicesService.GetChildren(device.Id);
                // Keeps the children whose type is in the inherited list; a type listed twice
                // would yield such a child twice.
                var joinChildrenWithInherited = children.Join(inheritedExpDeviceTypeCodes, dev => dev.DeviceTypeCode, dtc => dtc,
                    (d, e) => d);

                foreach (var inheritedDevice in joinChildrenWithInherited)
                {
                    if (this.expertiseService.Expertise.MustCheckNextMaintenanceDate(inheritedDevice.DeviceTypeCode))
                    {
                        allDates.AddRange(this.GetNextMaintenanceDatesByDevice(
                            inheritedDevice,
                            allMaintenances,
                            allProperties));
                    }
                    else
                    {
                        allDates.AddRange(this.GetNextMaintenanceDatesByDevice(
                            inheritedDevice,
                            deviceTypeCode,
                            allMaintenances,
                            allProperties));
                    }
                }
            }

            return allDates;
        }

        /// <summary>
        /// Example: a/ref=X1/sn=9 is decoded and split into segments, giving reference X1 and
        /// serial 9. Empty segments are dropped, a missing prefix leaves its out value null, and
        /// only the first segment with each prefix counts.
        /// </summary>
        private void ParseQRCodeUrl(string url, out string commercialReference, out string serialNumber)
        {
            url = WebUtility.UrlDecode(url);
            var split = url.Split('/').Where(s => !string.IsNullOrEmpty(s));
            commercialReference = split.FirstOrDefault(s => s.StartsWith("ref="))?.Remove(0, "ref=".Length);
            serialNumber = split.FirstOrDefault(s => s.StartsWith("sn="))?.Remove(0, "sn=".Length);
        }

        /// <summary>
        /// Acts only when a copied value is a product identifier. The copied identifiers and the
        /// child's other non-empty identifier values form a catalogue search. When no reference is
        /// found, everything is discarded and nothing is inherited. Exactly one reference keeps the
        /// copied values, the child's other identifiers, and each catalogue property whose code is
        /// not already present. Any other count keeps just the copied values.
        /// </summary>
        private IList<DevicePropertyValue> CheckPropertiesToInheritsInCatalog(Device currentDevice, List<DevicePropertyValue> propertiesToInherit, Dictionary<string, ExpPropertyDef> propertiesDefinitions)
        {
            // The indexer needs an entry for every copied code in propertiesDefinitions;
            // GetPropertiesToInherit adds one for each value it copies.
            var productIdentifierProperties =
                propertiesToInherit.Where(property => propertiesDefinitions[property.PropertyDefCode].IsProductIdentifier());

            if (!productIdentifierProperties.Any())
            {
                return propertiesToInherit;
            }

            var allDevicePropertyValues = devicePropertyValuesService.Get(currentDevice.Id);
            var foundProductIdentifiers =
                allDevicePropertyValues.Where(
                    p => this.expertiseService.Expertise.IsPropertyProductIdentifier(p.PropertyDefCode)
                         && !productIdentifierProperties.Any(prop => prop.PropertyDefCode == p.PropertyDefCode)
                         && !string.IsNullOrEmpty(p.Value));

            var usedProperties = productIdentifierProperties.Concat(foundProductIdentifiers);

            var searchCriterias = usedProperties.Select(p => new SearchProperty
            {
                PropertyCode = p.PropertyDefCode,
                Value = p.Value
            });

            var references = catalogService.GetReferences(currentDevice.DeviceTypeCode, searchCriterias, 2);

            var nbResult = references.Count;
            if (nbResult == 0)
            {
                return new List<DevicePropertyValue>();
            }

            if (nbResult == 1)
            {
                var propertiesToSelect = propertiesToInherit.Concat(foundProductIdentifiers).ToList();
                var properties = catalogService.GetDevicePropertiesByRef(currentDevice.DeviceTypeCode, references.First());

                // Catalogue items become new Id 0 values for the child; SaveInheritedProperties
                // later chooses insert or update by code.
                propertiesToSelect.AddRange(properties.Where(item => !propertiesToSelect.Any(p => p.PropertyDefCode == item.PropertyDefcode)).Select(item => new DevicePropertyValue
                {
                    DeviceId = currentDevice.Id,
                    PropertyDefCode = item.PropertyDefcode,
                    Value = item.Value
                }));

                return propertiesToSelect;
            }

            return propertiesToInherit;
        }

        /// <summary>
        /// Results are cached by device type and by the exact, ordered list of identifier codes and
        /// values, so devices with the same nameplate cause one catalogue query per call. Only
        /// codes belonging to the device type are kept, and a code is kept only when all returned
        /// values for it agree. Example: two items for code X with values 10 and 10 keep one; with
        /// 10 and 12, X is dropped.
        /// </summary>
        private async Task<List<CatalogueItem>> LoadCatalogProperties(Dictionary<string, List<CatalogueItem>> catalogCache, ExpDeviceTypeCode deviceType,
            IEnumerable<DevicePropertyValue> productIdentifierValues)
        {
            var cacheKey = $"{deviceType.DeviceTypeCode}-{string.Join("||", productIdentifierValues.Select(p => p.PropertyDefCode + "_" + p.Value))}";

            if (!catalogCache.TryGetValue(cacheKey, out var catalogProperties))
            {
                var searchProperties = productIdentifierValues.Select(p => new SearchProperty
                {
                    PropertyCode = p.PropertyDefCode,
                    Value = p.Value
                });

                var catalogResult = await catalogService.GetDeviceProperties(deviceType.DeviceTypeCode, searchProperties);

                var groupedCatalogProperties = catalogResult.Where(p => deviceType.PropertyDefCodes.Any(propertyDef => propertyDef.Code == p.PropertyDefcode)).GroupBy(item => item.PropertyDefcode);

                catalogProperties = groupedCatalogProperties.Where(properties => properties.GroupBy(p => p.Value).Count() == 1).Select(properties => properties.First()).ToList();

                catalogCache.Add(cacheKey, catalogProperties);
            }

            return catalogProperties;
        }

        /// <summary>
        /// Processes the devices the property service returns for the BRAND and REFERENCE codes,
        /// keyed by device id. Progress is reported before each device, so the last report stays
        /// below 100. All values derived from the catalogue are collected and saved at the end:
        /// those reusing a stored row's Id are updated, and the others are inserted.
        /// </summary>
        public async Task UpdateCatalogProperties(IList<Device> devices, IProgress<SyncProgress> progress)
        {
            var deviceDictionary = devices.ToDictionary(d => d.Id, d => d);
            var devicesToManage =
                this.devicePropertyValuesService.GetDeviceAndPropertyContainingProperties(deviceDictionary.Keys.ToList(),
                    this.expertiseService.Expertise.GetPropertyDefCodeByType(ExpPropertyDefType.BRAND),
                    this.expertiseService.Expertise.GetPropertyDefCodeByType(ExpPropertyDefType.REFERENCE));

            var deviceTypeCache = new Dictionary<string, ExpDeviceTypeCode>();
            var catalogCache = new Dictionary<string, List<CatalogueItem>>();

            var productIdentifiers = this.expertiseService.Expertise.GetProductIdentifiers()
                .Select(p => p.PropertyDefCode).ToList();

            var devicePropertyValuesToSave = new List<DevicePropertyValue>();

            var progressIndex = 0;
            var progressTotal = devicesToManage.Count;
            foreach (var devicePropertiesGroup in devicesToManage)
            {
                // Example: with 4 devices the reports are 0, 25, 50 and 75; the post-increment
                // makes the first report 0.
                var progressPercent = (double) progressIndex++ / progressTotal * 100;
                progress.Report(new SyncProgress
                {
                    Code = "mobile.syncsite.updatenameplates",
                    Percent = Convert.ToInt32(progressPercent)
                });
                var propertiesGroup =
                    devicePropertiesGroup.Value.Where(p => !string.IsNullOrEmpty(p.Value));

                // Every key returned by the service must be one of the passed device ids;
                // otherwise the indexer throws.
                var device = deviceDictionary[devicePropertiesGroup.Key];
                var deviceType = GetDeviceType(deviceTypeCache, device.DeviceTypeCode);

                var productIdentifierValues =
                    propertiesGroup.Where(p => productIdentifiers.Contains(p.PropertyDefCode));

                var catalogProperties = await LoadCatalogProperties(catalogCache, deviceType, productIdentifierValues);

                // Catalogue values are only saved for codes the device has no non-empty value
                // for. Existing values are never overwritten; a stored empty row takes the value.
                var catalogPropertiesToManage =
                    catalogProperties.Where(p => !propertiesGroup.Any(prop => prop.PropertyDefCode == p.PropertyDefcode));

                // A stored row with an empty value for the code supplies its Id, so that row is
                // updated rather than duplicated; otherwise Id 0 marks an insert.
                devicePropertyValuesToSave.AddRange(catalogPropertiesToManage.Select(catalogProperty => new DevicePropertyValue
                {
                    Id = devicePropertiesGroup.Value.FirstOrDefault(prop => prop.PropertyDefCode == catalogProperty.PropertyDefcode)?.Id ?? 0,
                    DeviceId = devicePropertiesGroup.Key,
                    PropertyDefCode = catalogProperty.PropertyDefcode,
                    Value = catalogProperty.Value
                }));
            }

            // Update and insert are each called even when their list is empty.
            this.devicePropertyValuesService.UpdateAll(devicePropertyValuesToSave.Where(p => p.Id > 0).ToList());
            this.devicePropertyValuesService.InsertAll(devicePropertyValuesToSave.Where(p => p.Id == 0).ToList());
        }

        /// <summary>
        /// Keeps expertise device-type lookups for one UpdateCatalogProperties run; a null result
        /// is stored as well.
        /// </summary>
        private ExpDeviceTypeCode GetDeviceType(Dictionary<string, ExpDeviceTypeCode> deviceTypeDic, string deviceTypeCode)
        {
            if (!deviceTypeDic.TryGetValue(deviceTypeCode, out var deviceType))
            {
                deviceType = this.expertiseService.Expertise.GetDeviceTypeCode(deviceTypeCode);
                deviceTypeDic.Add(deviceTypeCode, deviceType);
            }

            return deviceType;
        }
    }
}
