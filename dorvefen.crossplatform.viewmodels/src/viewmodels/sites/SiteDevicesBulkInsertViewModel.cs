/*
 * Lets the user add several child devices under one parent device at once. Initialize loads the
 * parent from the integer parameter, takes the child device types the expertise model allows, and
 * shows one quantity row per type. An optional catalogue filter, in nameplate mode (brand, range,
 * type) or reference mode, narrows those rows to types that match the chosen values through the
 * catalogue service. ValidateExecute creates the requested devices with consecutive ranks, saves
 * their properties, and defers TXR status updates until all are built. The screen closes with true
 * once devices were added; cancelling closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Sites;
using MvvmCross.ViewModels;
using MvvmCross.Commands;
using dorvefen.crossplatform.viewmodels;
using dorvefen.crossplatform.viewmodels.Selection.SearchCatalog;
using dorvefen.crossplatform.viewmodels.AssetInformationReader;
using dorvefen.crossplatform.core.AssetInformationReader;

namespace dorvefen.viewmodels.Sites
{
    /// <summary>
    /// Takes the parent device id as its navigation parameter and returns a bool telling the caller
    /// whether devices were created.
    /// </summary>
    public class SiteDevicesBulkInsertViewModel : ExtendViewModel<int, bool>
    {
        /// <summary>
        /// One row per currently offered child device type. Every filter change clears and rebuilds
        /// it, so quantities typed before a rebuild are lost.
        /// </summary>
        public MvxObservableCollection<SiteDevicesBulkInsertItemViewModel> SiteDevicesBulkInsert { get; } = new MvxObservableCollection<SiteDevicesBulkInsertItemViewModel>();

        private readonly IDevicesService devicesService;
        private readonly ISitesHelper sitesHelper;
        private readonly IDevicesHelper devicesHelper;
        private readonly ICatalogService catalogService;
        /// <summary>
        /// Property definition codes for the four filter fields. They are resolved once in the
        /// constructor and used both as catalogue search keys and as keys for the field labels.
        /// </summary>
        private readonly string brandPropertyCode;
        private readonly string rangePropertyCode;
        private readonly string typePropertyCode;
        private readonly string referencePropertyCode;
        /// <summary>
        /// Parent device, loaded in Initialize. ValidateExecute and the asset reader rely on it, so
        /// they must run after Initialize.
        /// </summary>
        private Device device;
        private bool filterVisible = false;
        /// <summary>
        /// Master switch for the filter panel. Its getter also requires CanFilter, so it reads
        /// false whenever no offered device type supports filtering, whatever the backing field
        /// holds.
        /// </summary>
        public bool FilterVisible
        {
            get => CanFilter && filterVisible;
            set
            {
                // The two mode properties also depend on filterVisible, so bound views are told to
                // re-read them, along with the list.
                SetProperty(ref filterVisible, value);
                RaisePropertyChanged(() => NameplateFilterVisible);
                RaisePropertyChanged(() => ReferenceFilterVisible);
                RaisePropertyChanged(() => SiteDevicesBulkInsert);
                // Hiding the panel clears the active mode's selections. The clear methods end in
                // FilterDeviceTypes, and the mode flags are left untouched, so the list returns to
                // the full base set of types.
                if (value)
                {
                    return;
                }
                if (nameplateFilterVisible)
                {
                    BrandClearExecute();
                }
                else if (referenceFilterVisible)
                {
                    ReferenceClearExecute();
                }
            }
        }

        /// <summary>
        /// Set to true by IsFilteringPossible when at least one base device type qualifies. Nothing
        /// in this class sets it back to false.
        /// </summary>
        public bool CanFilter { get; private set; }

        private bool referenceFilterVisible = false;
        public bool ReferenceFilterVisible
        {
            // A mode only reports visible while the panel itself is open. FilterDeviceTypes,
            // GenerateSearchPropertyList and SaveFilterSetting read the raw backing fields
            // instead, so the chosen mode survives while the panel is closed.
            get => referenceFilterVisible && filterVisible;
            set => SetProperty(ref referenceFilterVisible, value);
        }
        private bool nameplateFilterVisible = false;
        public bool NameplateFilterVisible
        {
            get => nameplateFilterVisible && filterVisible;
            set => SetProperty(ref nameplateFilterVisible, value);
        }

        /// <summary>
        /// Each filter field keeps two values: the selected catalogue entry, whose Value is sent to
        /// catalogue searches, and a display string taken from its Translation. The Update* methods
        /// below set both together.
        /// </summary>
        private CatalogProperty brandSelected;
        
        /// <summary>
        /// Drives visibility of the field's clear button. AddPropertyToSet also checks these
        /// display strings to decide which fields the search screen may fill.
        /// </summary>
        public bool HasBrandValue => !string.IsNullOrEmpty(brandValue);
        private string brandValue;
        public string BrandValue
        {
            get => brandValue;
            set
            {
                SetProperty(ref brandValue, value);
                RaisePropertyChanged(() => HasBrandValue);
            }
        }

        private CatalogProperty rangeSelected;
        

        public bool HasRangeValue => !string.IsNullOrEmpty(rangeValue);
        private string rangeValue;
        public string RangeValue
        {
            get => rangeValue;
            set
            {
                SetProperty(ref rangeValue, value);
                RaisePropertyChanged(() => HasRangeValue);
            }
        }

        private CatalogProperty typeSelected;
         
        public bool HasTypeValue => !string.IsNullOrEmpty(typeValue);
        private string typeValue;
        public string TypeValue
        {
            get => typeValue;
            set
            {
                SetProperty(ref typeValue, value);
                RaisePropertyChanged(() => HasTypeValue);
            }
        }

        private CatalogProperty referenceSelected;
         
        public bool HasReferenceValue => !string.IsNullOrEmpty(referenceValue);
        private string referenceValue;
        public string ReferenceValue
        {
            get => referenceValue;
            set
            {
                SetProperty(ref referenceValue, value);
                RaisePropertyChanged(() => HasReferenceValue);
            }
        }

        public IMvxCommand ToggleFilterCommand { get; set; }
        public IMvxAsyncCommand CancelCommand { get; }
        public IMvxAsyncCommand ValidateCommand { get; }
        public IMvxCommand BrandClearCommand { get; }
        public IMvxCommand RangeClearCommand { get; }
        public IMvxCommand TypeClearCommand { get; }
        public IMvxCommand ReferenceClearCommand { get; }
        public IMvxCommand DisplayNameplateFilterCommand { get; }
        public IMvxCommand DisplayReferenceFilterCommand { get; }
        public IMvxAsyncCommand SelectBrandFilterCommand { get; }
        public IMvxAsyncCommand SelectRangeFilterCommand { get; }
        public IMvxAsyncCommand SelectTypeFilterCommand { get; }
        public IMvxAsyncCommand SelectReferenceFilterCommand { get; }
        public IMvxAsyncCommand OpenAssetInformationReaderCommand { get; }

        /// <summary>
        /// Per-instance cache of device type images keyed by type code, so rebuilding the list
        /// after a filter change fetches each image only once.
        /// </summary>
        private readonly Dictionary<string, byte[]> deviceTypesCodesImagesContents = new Dictionary<string, byte[]>();
        /// <summary>
        /// Every child type allowed under the parent, filled once in Initialize. Filtering always
        /// starts again from this full set rather than from the list currently shown.
        /// </summary>
        private readonly List<string> BaseDeviceTypes = new List<string>();
        /// <summary>
        /// expertiseService, settingsService, navigationService and the label services are used
        /// here and below but come from the base class; only the four services passed in are stored
        /// by this class.
        /// </summary>
        public SiteDevicesBulkInsertViewModel(IDevicesService devicesService, IDevicesHelper devicesHelper, ISitesHelper sitesHelper, ICatalogService catalogService)
        {
            this.devicesService = devicesService;
            this.devicesHelper = devicesHelper;
            this.sitesHelper = sitesHelper;
            this.catalogService = catalogService;
            this.brandPropertyCode = expertiseService.Expertise.GetPropertyDefCodeByType(ExpPropertyDefType.BRAND);
            this.rangePropertyCode = expertiseService.Expertise.GetPropertyDefCodeByType(ExpPropertyDefType.RANGE);
            this.typePropertyCode = expertiseService.Expertise.GetPropertyDefCodeByType(ExpPropertyDefType.TYPE);
            this.referencePropertyCode = expertiseService.Expertise.GetPropertyDefCodeByType(ExpPropertyDefType.REFERENCE);
            ValidateCommand = new MvxAsyncCommand(ValidateExecute);
            CancelCommand = new MvxAsyncCommand(CancelExecute);
            SelectBrandFilterCommand = new MvxAsyncCommand(SelectBrandFilterExecute);
            SelectRangeFilterCommand = new MvxAsyncCommand(SelectRangeFilterExecute);
            SelectTypeFilterCommand = new MvxAsyncCommand(SelectTypeFilterExecute);
            SelectReferenceFilterCommand = new MvxAsyncCommand(SelectReferenceFilterExecute);
            BrandClearCommand = new MvxCommand(BrandClearExecute);
            RangeClearCommand = new MvxCommand(RangeClearExecute);
            TypeClearCommand = new MvxCommand(TypeClearExecute);
            ReferenceClearCommand = new MvxCommand(ReferenceClearExecute);
            ToggleFilterCommand = new MvxCommand(ToggleFilterExecute);
            DisplayNameplateFilterCommand = new MvxCommand(DisplayNameplateFilterExecute);
            DisplayReferenceFilterCommand = new MvxCommand(DisplayReferenceFilterExecute);
            OpenAssetInformationReaderCommand = new MvxAsyncCommand(OpenAssetInformationReaderExecute);

        }

        //#6603 Label key is mobile.view.SiteDevicesBulkInsertView.NameplateButtonLabel
        public string NameplateButtonLabel => GetLabel("mobile.view.SiteDevicesBulkInsertView.NameplateButtonLabel");
        //#6603 Label key is mobile.view.SiteDevicesBulkInsertView.ReferenceButtonLabel
        public string ReferenceButtonLabel => GetLabel("mobile.view.SiteDevicesBulkInsertView.ReferenceButtonLabel");
        public string LblCancel => GetLabel("mobile.view.SiteDevicesBulkInsertView.LblCancel");
        public string LblOk => GetLabel("mobile.view.SiteDevicesBulkInsertView.LblOk");
        public string LblSelectDeviceType => GetLabel("mobile.view.SiteDevicesBulkInsertView.LblSelectDeviceType.device.type");
        public string LblConfirmationAlert => GetLabel("mobile.view.SiteDevicesBulkInsertView.LblConfirmationAlert");
        public string LblNoDeviceAddedToast => GetLabel("mobile.view.SiteDevicesBulkInsertView.NoDeviceAddedToast");
        /// <summary>
        /// Field captions come from the expertise labels for each property code, so they follow the
        /// configured property names.
        /// </summary>
        public string BrandLabel => expertiseLabelsService.GetString(brandPropertyCode);
        public string RangeLabel => expertiseLabelsService.GetString(rangePropertyCode);
        public string TypeLabel => expertiseLabelsService.GetString(typePropertyCode);
        public string ReferenceLabel => expertiseLabelsService.GetString(referencePropertyCode);
        public string DefaultSearchPlaceholder => GetLabel("mobile.view.SiteDevicesBulkInsertView.SearchPlaceholder");

        /// <summary>
        /// Order matters: the parent must be loaded before its child types are read, and
        /// BaseDeviceTypes must be filled before IsFilteringPossible inspects it.
        /// </summary>
        public override async Task Initialize()
        {
            await base.Initialize();

            device = devicesService.GetById(parameter);
            // The unfiltered list is shown first; saved filter visibility is restored afterwards
            // without re-applying any selection, because no selection exists yet.
            BaseDeviceTypes.AddRange(expertiseService.Expertise.GetAvailableChildren(device.DeviceTypeCode));
            CreateAvailableDeviceList(BaseDeviceTypes);
            PageTitle = string.Empty;
            // Restoring the saved flags is skipped when no base type can be filtered, which leaves
            // every filter flag false.
            if (IsFilteringPossible())
            {
                FilterVisible = settingsService.GetDeviceFilterDisplay().Displayed;
                ReferenceFilterVisible = settingsService.GetDeviceFilterDisplay().DisplayedReferenceFilter;
                NameplateFilterVisible = settingsService.GetDeviceFilterDisplay().DisplayedNameplateFilter;
            }
        }

        /// <summary>
        /// Clearing cascades from brand to range to type. Only TypeClearExecute rebuilds the list,
        /// so a brand clear refilters once, after all three fields are empty.
        /// </summary>
        private void BrandClearExecute()
        {
            UpdateSelectedBrand(null);
            RangeClearExecute();
        }

        private void RangeClearExecute()
        {
            UpdateSelectedRange(null);
            TypeClearExecute();
        }

        private void TypeClearExecute()
        {
            UpdateSelectedType(null, true);
        }

        /// <summary>
        /// Reference mode has a single field, so clearing it refilters right away.
        /// </summary>
        private void ReferenceClearExecute()
        {
            UpdateSelectedReference(null, true);
        }

        /// <summary>
        /// Builds search properties from the raw mode flags, so only the active mode's selections
        /// count. When nothing is selected, it skips the catalogue call and shows every base type.
        /// </summary>
        private void FilterDeviceTypes()
        {
            List<SearchProperty> properties = new List<SearchProperty>();
            // Example: brand and type are chosen, range is empty, nameplate mode is on. Two
            // properties are sent, and only base types whose catalogue holds a match for both stay
            // listed.
            if (nameplateFilterVisible)
            {
                if (brandSelected != null) properties.Add(new SearchProperty(brandPropertyCode, brandSelected.Value));
                if (rangeSelected != null) properties.Add(new SearchProperty(rangePropertyCode, rangeSelected.Value));
                if (typeSelected != null) properties.Add(new SearchProperty(typePropertyCode, typeSelected.Value));
            }
            else if (referenceFilterVisible)
            {
                if (referenceSelected != null) properties.Add(new SearchProperty(referencePropertyCode, referenceSelected.Value));
            }

            if (properties.Any())
            {
                // The catalogue check runs on the thread pool and is waited on synchronously, so
                // callers see the rebuilt list on return; the collection is cleared and refilled
                // on the calling thread, the one the screen's bindings use.
                List<string> validDeviceTypes = null;
                Task.Run(async () =>
                {
                    validDeviceTypes = await catalogService.VerifyIfDevicesTypesContains(BaseDeviceTypes, properties.ToArray());
                }).Wait();
                CreateAvailableDeviceList(validDeviceTypes);
            }
            else
            {
                CreateAvailableDeviceList(BaseDeviceTypes);
            }
        }
        /// <summary>
        /// The getter includes CanFilter, so when filtering is impossible the toggle keeps writing
        /// true to the backing field while FilterVisible still reads false.
        /// </summary>
        private void ToggleFilterExecute()
        {
            FilterVisible = !FilterVisible;
        }

        /// <summary>
        /// Switches to nameplate mode. If it is already showing, the property is only re-announced,
        /// so the view can restore its button state without losing the selections.
        /// </summary>
        private void DisplayNameplateFilterExecute()
        {
            if (NameplateFilterVisible)
            {
                RaisePropertyChanged(() => NameplateFilterVisible);
                return;
            }
            // The mode flags must change before ReferenceClearExecute runs, because it refilters
            // using whichever mode is active.
            ReferenceFilterVisible = false;
            NameplateFilterVisible = true;
            ReferenceClearExecute();
        }

        /// <summary>
        /// Mirror of the nameplate switch. Entering reference mode clears brand, range and type,
        /// then refilters by reference, which is empty at that point.
        /// </summary>
        private void DisplayReferenceFilterExecute()
        {
            if (ReferenceFilterVisible)
            {
                RaisePropertyChanged(() => ReferenceFilterVisible);
                return;
            }
            NameplateFilterVisible = false;
            ReferenceFilterVisible = true;
            BrandClearExecute();
        }

        /// <summary>
        /// Rebuilds the rows from the given type codes in their given order. Labels come from the
        /// expertise labels and images from the per-type cache.
        /// </summary>
        private void CreateAvailableDeviceList(List<string> deviceTypes)
        {
            SiteDevicesBulkInsert.Clear();
            
            // Each item is capped at the configured maximum quantity, which the item view model
            // receives as its first argument.
            int maxQuantity = settingsService.GetWebAppSettings().SiteDeviceBulkInsertMaxQuantity;
            
            foreach (string deviceTypeCode in deviceTypes)
            {
                SiteDevicesBulkInsert.Add(new SiteDevicesBulkInsertItemViewModel(maxQuantity, deviceTypeCode, expertiseLabelsService.GetString(deviceTypeCode), GetDeviceTypeCodeImagecontent(deviceTypeCode)));
            }

            // With exactly one offered type, its quantity is preset to 1, so validating straight
            // away adds one device. A single row produced by a filter gets the same preset.
            if (SiteDevicesBulkInsert.Count == 1)
            {
                SiteDevicesBulkInsert.First().Quantity = 1;
            }

            RaisePropertyChanged(() => SiteDevicesBulkInsert);
        }

        /// <summary>
        /// Fetches a type's image from expertiseService on its first request and keeps it for the
        /// life of this view model. The Add cannot hit a duplicate key, because it only runs after
        /// TryGetValue fails.
        /// </summary>
        private byte[] GetDeviceTypeCodeImagecontent(string deviceTypeCode)
        {
            if (!deviceTypesCodesImagesContents.TryGetValue(deviceTypeCode, out byte[] imageContent))
            {
                imageContent = expertiseService.GetDeviceTypeCodeImage(deviceTypeCode);
                deviceTypesCodesImagesContents.Add(deviceTypeCode, imageContent);
            }

            return imageContent;
        }

        /// <summary>
        /// Creates every requested device, then updates TXR data in bulk, then closes. When no row
        /// has a quantity above zero, it only shows a toast and keeps the screen open without
        /// saving the filter settings.
        /// </summary>
        async Task ValidateExecute()
        {
            IEnumerable<SiteDevicesBulkInsertItemViewModel> devicesToInsert = SiteDevicesBulkInsert.Where(d => d.Quantity > 0);
            if (devicesToInsert.Any())
            {
                TranslateShowProgressMessage("mobile.view.SiteDevicesBulkInsertView.AddingDevice");

                // New devices go after the parent's current highest child rank. maxRank is
                // incremented after each creation, so if the highest rank is 5 and rows ask for 2
                // and 1 devices, the new ranks are 6, 7 and 8.
                int maxRank = devicesService.GetChildrenMaxRank(device.Id);
                List<Device> devicesToCreate = new List<Device>();


                // The same filter properties used for the list are passed on, so the created
                // devices carry the values the user filtered by.
                List<SearchProperty> filterProperties = GenerateSearchPropertyList();
                Dictionary<string, List<CatalogueItem>> deviceTypesProperties;

                // With no active filter selection, the empty dictionary sends every device down
                // the filter-values branch, which then has no properties to copy.
                if (filterProperties.Any())
                {
                    deviceTypesProperties = await catalogService.GetDevicesProperties(devicesToInsert.Select(d => d.DeviceTypeCode).ToList(), filterProperties);
                }
                else
                {
                    deviceTypesProperties = new Dictionary<string, List<CatalogueItem>>();
                }

                //devices bulk adding
                foreach (SiteDevicesBulkInsertItemViewModel deviceTypeToInsert in devicesToInsert)
                {
                    for (int i = 0; i < deviceTypeToInsert.Quantity; i++)
                    {
                        Device newDevice = await sitesHelper.CreateDevice(device, deviceTypeToInsert.DeviceTypeCode, deviceTypeToInsert.LblDeviceTypeCode, maxRank + 1, false);
                        IEnumerable<DevicePropertyValue> deviceProperties = null;

                        // When the catalogue returns entries for this type and they all share one
                        // Reference, the match is unambiguous, so the catalogue's own property
                        // values are copied. Any other outcome copies only the user's filter
                        // values.
                        if (deviceTypesProperties.TryGetValue(deviceTypeToInsert.DeviceTypeCode, out List<CatalogueItem> catalogItems) &&
                            catalogItems.Select(x => x.Reference).Distinct().Count() == 1)
                        {
                            deviceProperties = deviceTypesProperties[deviceTypeToInsert.DeviceTypeCode].Select((p) => new DevicePropertyValue()
                            {
                                DeviceId = newDevice.Id,
                                PropertyDefCode = p.PropertyDefcode,
                                Value = p.Value
                            });
                        }
                        else
                        {
                            deviceProperties = filterProperties.Select(property => new DevicePropertyValue()
                            {
                                DeviceId = newDevice.Id,
                                PropertyDefCode = property.PropertyCode,
                                Value = property.Value
                            });
                        }

                        // Properties are saved per device right after creation, because each
                        // DevicePropertyValue needs the new device's Id.
                        devicesHelper.SavePropertiesByDevice(newDevice.Id, deviceProperties, true);

                        // Device txr status # MAE6726
                        if (
                            !expertiseService.Expertise.IsSubstationDeviceTypeCode(newDevice.DeviceTypeCode) &&
                            !expertiseService.Expertise.IsSubSiteDeviceTypeCode(newDevice.DeviceTypeCode) &&
                            !expertiseService.Expertise.IsSiteDeviceTypeCode(newDevice.DeviceTypeCode)
                            )
                            newDevice.TXRStatus = devicesHelper.ComputeDeviceTXRStatus(newDevice);

                        // defer udpate of worstTxr of parents to finish all subevices creation

                        devicesToCreate.Add(newDevice);
                        // The new devices are only collected here. Their TXR status is written in
                        // one batch after the loop, and the parents' worst TXR is computed once at
                        // the end.
                        maxRank++;
                    }
                }

                #region defer device txr update
                // defer device txr update #MAE6726
                await devicesHelper.UpdateObsolescence(devicesToCreate);
                // Obsolescence is updated for the whole batch first; then the TXRStatus field of
                // all created devices is written in one call.
                await devicesService.UpdateOnlyAsync(devicesToCreate, "TXRStatus");

                // defer parents worst txr update (substation or site) #MAE6726
                if (expertiseService.Expertise.IsSubstationDeviceTypeCode(device.DeviceTypeCode) ||
                        expertiseService.Expertise.IsSubSiteDeviceTypeCode(device.DeviceTypeCode) ||
                        expertiseService.Expertise.IsSiteDeviceTypeCode(device.DeviceTypeCode)
                        )
                {
                    // If the parent is itself a substation, sub-site or site, its worst child TXR
                    // is recomputed directly.
                    devicesService.SetWorstTXRChildren(device.Id);
                }
                else
                {
                    // Otherwise the recomputation targets the parent's PosteId. A parent without
                    // one gets no worst-TXR update.
                    if (device.PosteId.HasValue)
                        devicesService.SetWorstTXRChildren(device.PosteId.Value);
                }

                #endregion defer device txr update

                HideProgressMessage();

            }
            else
            {
                ShowToast(LblNoDeviceAddedToast);
                return;
            }
            // Filter settings are saved only on the success path; the early return above skips
            // both saving and closing.
            SaveFilterSetting();
            await navigationService.Close(this, devicesToInsert.Any());
        }

        /// <summary>
        /// Saves the filter layout whether or not the screen actually closes. Pending quantities
        /// trigger a confirmation, and answering no leaves the screen open.
        /// </summary>
        async Task CancelExecute()
        {
            SaveFilterSetting();
            if (SiteDevicesBulkInsert.Any(e => e.Quantity > 0))
            {
                bool result = await ShowConfirm(LblConfirmationAlert, LblSelectDeviceType, GetLabel("mobile.dialog.yes"), GetLabel("mobile.dialog.no"));
                if (result)
                    await navigationService.Close(this, false);
            }
            else
            {
                await navigationService.Close(this, false);
            }
        }

        /// <summary>
        /// Persists the raw panel and mode flags, not the combined getters, so the chosen mode is
        /// remembered even while the panel is hidden. Nothing is written when CanFilter is false.
        /// </summary>
        private void SaveFilterSetting()
        {
            if(CanFilter)
                settingsService.SetDeviceFilterDisplay(new DeviceFilterSetting() { Displayed = filterVisible, DisplayedNameplateFilter = nameplateFilterVisible, DisplayedReferenceFilter = referenceFilterVisible });
        }

        /// <summary>
        /// Returns true and sets CanFilter at the first base type whose expertise DeviceType is
        /// Unknown or 4. Types with no expertise entry are skipped, and an empty base list returns
        /// false.
        /// </summary>
        private bool IsFilteringPossible()
        {
            foreach (string deviceTypeCode in BaseDeviceTypes)
            {
                ExpDeviceTypeCode type = expertiseService.Expertise.GetDeviceTypeCode(deviceTypeCode);
                if 
                (
                    (type != null) && 
                    ((type.DeviceType == (int)ExpDeviceType.Unknown) ||
                    (type.DeviceType == 4))
                )
                {
                    CanFilter = true;
                    return true;
                }
            }
            return false;
        }
        #region Filter related
        /// <summary>
        /// Parameterless form used by ValidateExecute: every active-mode selection, none excluded.
        /// </summary>
        private List<SearchProperty> GenerateSearchPropertyList()
        {
            return GenerateSearchPropertyList(null);
        }

        /// <summary>
        /// Lists the active mode's selected values, leaving out the type being edited. The search
        /// screen uses the rest as dependencies, so its choices stay compatible with the other
        /// fields.
        /// </summary>
        private List<SearchProperty> GenerateSearchPropertyList(ExpPropertyDefType? propertyDefTypeToAvoid)
        {
            List<SearchProperty> properties = new List<SearchProperty>();
            if (nameplateFilterVisible)
            {
                AddPropertyToList(ExpPropertyDefType.BRAND, propertyDefTypeToAvoid, brandSelected, ref properties);
                AddPropertyToList(ExpPropertyDefType.RANGE, propertyDefTypeToAvoid, rangeSelected, ref properties);
                AddPropertyToList(ExpPropertyDefType.TYPE, propertyDefTypeToAvoid, typeSelected, ref properties);
            }
            else if (referenceFilterVisible)
            {
                AddPropertyToList(ExpPropertyDefType.REFERENCE, propertyDefTypeToAvoid, referenceSelected, ref properties);
            }
            return properties;
        }

        private void AddPropertyToList(ExpPropertyDefType type, ExpPropertyDefType? propertyDefTypeToAvoid, object selectedItem, ref List<SearchProperty> properties)
        {
            // && binds tighter than ||, so this returns when the type is the excluded one, when
            // nothing is selected, or when the list is null.
            if (propertyDefTypeToAvoid.HasValue && propertyDefTypeToAvoid == type || selectedItem == null || properties == null)
                return;
            properties.Add(new SearchProperty(expertiseService.Expertise.GetPropertyDefCodeByType(type), (selectedItem as CatalogProperty)?.Value));
        }
        
        /// <summary>
        /// Only stores the value and display text without refiltering; BrandClearExecute and
        /// UpdateFilters trigger the refilter themselves.
        /// </summary>
        private void UpdateSelectedBrand(CatalogProperty brand)
        {
            brandSelected = brand;
            BrandValue = brand?.Translation;
        }

        private void UpdateSelectedRange(CatalogProperty range)
        {
            rangeSelected = range;
            RangeValue = range?.Translation;
        }

        /// <summary>
        /// filterDeviceType is true only from the clear path. UpdateFilters passes false and
        /// refilters once after applying every returned field.
        /// </summary>
        private void UpdateSelectedType(CatalogProperty type, bool filterDeviceType = false)
        {
            typeSelected = type;
            TypeValue = type?.Translation;
            if (filterDeviceType) FilterDeviceTypes();
        }

        private void UpdateSelectedReference(CatalogProperty reference, bool filterDeviceType = false)
        {
            referenceSelected = reference;
            ReferenceValue = reference?.Translation;
            if (filterDeviceType) FilterDeviceTypes();
        }
        /// <summary>
        /// Bundles the current display text, the other fields' selections, the full base type list,
        /// and the fields the search may fill, for the catalogue search screen.
        /// </summary>
        private SearchCatalogParameter GetFilterParameter(ExpPropertyDefType type, string initialValue)
        {
            return new SearchCatalogParameter()
            {
                InitialValue = initialValue ?? string.Empty,
                DependencyProperties = GenerateSearchPropertyList(type),
                DeviceTypeCodes = BaseDeviceTypes,
                PropertiesToSet = GetPropertiesToSet(type)
            };
        }

        /// <summary>
        /// A cancelled search changes nothing and triggers no refilter.
        /// </summary>
        private void ProcessTheResult(SearchCatalogResult resultToProcess)
        {
            if (resultToProcess.Cancelled)
                return;
            UpdateFilters(resultToProcess);
        }

        /// <summary>
        /// Opens the catalogue search for one field and waits for the user's choice before applying
        /// it.
        /// </summary>
        private async Task SelectFilter(ExpPropertyDefType type, string initialValue)
        {
            SearchCatalogParameter parameter = GetFilterParameter(type, initialValue);
            SearchCatalogResult result = await navigationService.Navigate<SearchCatalogViewModel, SearchCatalogParameter, SearchCatalogResult>(parameter);
            ProcessTheResult(result);
        }

        private Task SelectBrandFilterExecute()
        {
            return SelectFilter(ExpPropertyDefType.BRAND, brandValue);
        }
        
        private Task SelectRangeFilterExecute()
        {
            return SelectFilter(ExpPropertyDefType.RANGE, rangeValue);
        }

        private Task SelectTypeFilterExecute()
        {
            return SelectFilter(ExpPropertyDefType.TYPE, typeValue);
        }

        private Task SelectReferenceFilterExecute()
        {
            return SelectFilter(ExpPropertyDefType.REFERENCE, referenceValue);
        }

        /// <summary>
        /// Applies every field the search returned, including fields it filled besides the one
        /// edited, then rebuilds the list once. Keys outside the four known types are ignored.
        /// </summary>
        private void UpdateFilters(SearchCatalogResult result)
        {
            foreach (var propertyType in result.Result.Keys)
            {
                switch (propertyType)
                {
                    case ExpPropertyDefType.BRAND:
                        {
                            UpdateSelectedBrand(result.Result[propertyType]);
                            break;
                        }
                    case ExpPropertyDefType.RANGE:
                        {
                            UpdateSelectedRange(result.Result[propertyType]);
                            break;
                        }
                    case ExpPropertyDefType.TYPE:
                        {
                            UpdateSelectedType(result.Result[propertyType]);
                            break;
                        }
                    case ExpPropertyDefType.REFERENCE:
                        {
                            UpdateSelectedReference(result.Result[propertyType]);
                            break;
                        }
                }
            }
            FilterDeviceTypes();
        }

        /// <summary>
        /// The edited field always comes first. In nameplate mode, the other two nameplate fields
        /// are added only while their display text is empty, so a search never overwrites a value
        /// the user already chose. Example: editing RANGE with a brand set and no type gives
        /// [RANGE, TYPE]. REFERENCE gives [REFERENCE] alone.
        /// </summary>
        private IEnumerable<ExpPropertyDefType> GetPropertiesToSet(ExpPropertyDefType firstPropertyToSet)
        {
            List<ExpPropertyDefType> properties = new List<ExpPropertyDefType>() { firstPropertyToSet };
            switch (firstPropertyToSet)
            {
                case ExpPropertyDefType.BRAND:
                    {
                        AddPropertyToSet(properties, ExpPropertyDefType.RANGE);
                        AddPropertyToSet(properties, ExpPropertyDefType.TYPE);
                        break;
                    }
                case ExpPropertyDefType.RANGE:
                    {
                        AddPropertyToSet(properties, ExpPropertyDefType.TYPE);
                        AddPropertyToSet(properties, ExpPropertyDefType.BRAND);
                        break;
                    }
                case ExpPropertyDefType.TYPE:
                    {   
                        AddPropertyToSet(properties, ExpPropertyDefType.BRAND);
                        AddPropertyToSet(properties, ExpPropertyDefType.RANGE);
                        break;
                    }
            }
            return properties;
        }

        /// <summary>
        /// Appends the property only when its field currently shows no text.
        /// </summary>
        private void AddPropertyToSet(ICollection<ExpPropertyDefType> properties, ExpPropertyDefType propertyToSet)
        {
            switch (propertyToSet)
            {
                case ExpPropertyDefType.BRAND:
                    {
                        if (string.IsNullOrEmpty(brandValue))
                            properties.Add(propertyToSet);
                        break;
                    }
                case ExpPropertyDefType.RANGE:
                    {
                        if (string.IsNullOrEmpty(rangeValue))
                            properties.Add(propertyToSet);
                        break;
                    }
                case ExpPropertyDefType.TYPE:
                    {
                        if (string.IsNullOrEmpty(typeValue))
                            properties.Add(propertyToSet);
                        break;
                    }
                case ExpPropertyDefType.REFERENCE:
                    {
                        if (string.IsNullOrEmpty(referenceValue))
                            properties.Add(propertyToSet);
                        break;
                    }
            }
        }
        #endregion Filter related

        /// <summary>
        /// Opens the asset detection screen for the parent and its allowed child types. A true
        /// result closes this screen with true, immediately if the view is shown, otherwise once it
        /// appears again. A false result leaves it open.
        /// </summary>
        private async Task OpenAssetInformationReaderExecute()
        {
            var result = await navigationService.Navigate<AssetDetectionAssessmentViewModel, AssetDetectionParameters, bool>(new AssetDetectionParameters(device, BaseDeviceTypes));
            if (result)
            {
                if (ViewVisible)
                    await navigationService.Close(this, result);
                else
                    CloseOnViewAppearing(result);
            }
        }

    }
}
