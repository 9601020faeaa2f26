/*
 * Builds a tabbed device detail screen. Initialize loads the device named by the parameter, works
 * out the page title and whether the device is a site, sub-site or substation, and registers one
 * child tab view model for each section that the user's rights and the expertise allow.
 * InitializeViewModels initializes the registered tabs, and LoadViewModelsCommand navigates to
 * each of them with its tab title. Closing saves every tab, recomputes a plain device's TXR
 * status, writes the device back, updates the worst child status, then closes and cleans the tabs.
 * A list of error device ids is carried from screen to screen so the user can jump to the next
 * one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extensions.Customers;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Synchronization;
using dorvefen.crossplatform.viewmodels.Devices.Findings;
using dorvefen.crossplatform.viewmodels.Devices.Maintenance;
using dorvefen.crossplatform.viewmodels.Devices.Parameters;
using dorvefen.viewmodels.Devices.Nameplate;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.ViewModels;

namespace dorvefen.crossplatform.viewmodels.Devices
{
    public class DeviceDetailViewModel : ExtendViewModel<DeviceDetailParameter>
    {
        /// <summary>
        /// Key under which GetPresentationAttribute stores a tab's title in the presentation
        /// bundle.
        /// </summary>
        public const string TabTitlePresentationKey = "title";

        private readonly IDevicesService _devicesService;
        private readonly IDevicesHelper _devicesHelper;
        private readonly IPhotoSyncService _syncPhotoService;

        /// <summary>
        /// Rights read once from the logged user at construction; RegisterTabs uses them to decide
        /// which findings and maintenance tabs are added.
        /// </summary>
        private readonly bool _canAccessSubstationSecurity;
        private readonly bool _canAccessDeviceConstats;
        private readonly bool _canAccessDeviceMaintenances;
        private readonly bool _canAccessSubstationEnvironement;

        /// <summary>
        /// Device kind flags set in SetDeviceInformation from the device type code; RegisterTabs
        /// and CloseExecute read them to choose tabs, the save flag and whether to recompute
        /// status.
        /// </summary>
        private bool _isSite;
        private bool _isSubSite;
        private bool _isSubstation;

        private string _name;

        private string _deviceTypeCode;

        /// <summary>
        /// Set when closing starts, so repeated close requests return immediately instead of saving
        /// twice.
        /// </summary>
        private bool _isProcessing;

        public int Id { get; private set; }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        /// <summary>
        /// Ids of error devices still to visit: the incoming list minus the current device, plus
        /// the current device again if it is still in Error at close.
        /// </summary>
        private IList<int> _errorDevices;

        public int IdNextErrorDevice = 0;

        /// <summary>
        /// Reads _errorDevices, which SetDeviceInformation fills during Initialize.
        /// </summary>
        public bool CanLoadNextErrorDevice => _errorDevices.Any(); 

        public List<IDeviceViewModel> ViewModels { get; } = new List<IDeviceViewModel>();
        public DeviceDetailViewModel(IDevicesService devicesService, IDevicesHelper devicesHelper, IPhotoSyncService syncPhotoService)
        {
            _devicesHelper = devicesHelper;
            _devicesService = devicesService;
            _syncPhotoService = syncPhotoService;
            _canAccessSubstationSecurity = LoguedUser.HasRight("mobile.site.poste.security");
            _canAccessDeviceConstats = LoguedUser.HasRight("mobile.site.device.constats");
            _canAccessDeviceMaintenances = LoguedUser.HasRight("mobile.site.device.maintenance");
            _canAccessSubstationEnvironement = LoguedUser.HasRight("mobile.site.poste.environement");
            // The third argument is false, so a command that is already running is not started
            // again concurrently.
            LoadViewModelsCommand = new MvxAsyncCommand(LoadViewModelsExecute, null, false);
            LoadNextErrorDeviceCommand = new MvxAsyncCommand(LoadNextErrorDeviceCommandExecute, null, false);
        }

        public string LblLoadNextError => GetLabel("mobile.view.LblLoadNextError.title");

        public IMvxAsyncCommand LoadViewModelsCommand { get; private set; }

        public IMvxAsyncCommand LoadNextErrorDeviceCommand { get; private set; }

        /// <summary>
        /// Order matters: RegisterTabs reads the flags and device type code that
        /// SetDeviceInformation sets, and this device's photos are raised to medium sync priority
        /// while the screen is open.
        /// </summary>
        public override Task Initialize()
        {
            SetDeviceInformation();
            RegisterTabs();
            _syncPhotoService.UpdatePriorityByDeviceId(parameter.DeviceId, SyncPriority.Medium);
            return base.Initialize();
        }

        /// <summary>
        /// Starts every tab's Initialize at once; the returned task completes when all of them have
        /// finished.
        /// </summary>
        public Task InitializeViewModels()
        {
            return Task.WhenAll(this.ViewModels.Select(vm => vm.Initialize()));
        }

        /// <summary>
        /// Navigates to all tabs concurrently, each with a bundle holding its TabTitle under
        /// TabTitlePresentationKey.
        /// </summary>
        private async Task LoadViewModelsExecute()
        {
            await Task.WhenAll(ViewModels.Select(vm => navigationService.Navigate(vm, GetPresentationAttribute(vm.TabTitle))));
        }

        /// <summary>
        /// Closing first saves and may append this device to the error list; the new screen opens
        /// the first id and removes it from its own copy. Example: opened on 7 with [7, 9], the
        /// list becomes [9]; if 7 is still in Error it becomes [9, 7], device 9 opens, and its copy
        /// is [7].
        /// </summary>
        private async Task LoadNextErrorDeviceCommandExecute()
        {
            // Close current
            await CloseExecute();
            await navigationService.Navigate<DeviceDetailViewModel, DeviceDetailParameter>(new DeviceDetailParameter(parameter.SiteId, _errorDevices.First(), parameter.AuditType, _errorDevices));
        }

        private static IMvxBundle GetPresentationAttribute(string tabTitle)
        {
            return new MvxBundle(new Dictionary<string, string> { { TabTitlePresentationKey, tabTitle } });
        }

        /// <summary>
        /// Page title: own name when there is no parent or the parent id is 0, otherwise the
        /// parent's name, falling back to the device's own name when GetById returns null for the
        /// parent.
        /// </summary>
        private void SetDeviceInformation()
        {
            Id = parameter.DeviceId;
            var device = _devicesService.GetById(Id);
            Name = device.Name;
            _deviceTypeCode = device.DeviceTypeCode;
            string pageTitle;
            if (!device.DeviceParentId.HasValue || device.DeviceParentId.Value == 0)
            {
                pageTitle = device.Name;
            }
            else
            {
                var deviceParent = _devicesService.GetById(device.DeviceParentId.Value);
                pageTitle = deviceParent?.Name ?? device.Name;
            }
            PageTitle = pageTitle;
            _isSite = expertiseService.Expertise.IsSiteDeviceTypeCode(device.DeviceTypeCode);
            _isSubSite = expertiseService.Expertise.IsSubSiteDeviceTypeCode(device.DeviceTypeCode);
            _isSubstation = expertiseService.Expertise.IsSubstationDeviceTypeCode(device.DeviceTypeCode);


            // Copied so that removing and adding ids leaves the caller's list untouched; Remove
            // drops only the first occurrence of the current id.
            _errorDevices = new List<int>(parameter.ErrorDevices);
            _errorDevices.Remove(Id);
        }

        /// <summary>
        /// The nameplate tab always comes first. A site or sub-site that passes the environment
        /// test gets only the environment findings tab. One that fails it falls through to the
        /// later branches and gets device tabs unless it is also a substation.
        /// </summary>
        private void RegisterTabs()
        {
            RegisterTab<DeviceNameplateViewModel>();
            if ((_isSite || _isSubSite) && _canAccessSubstationEnvironement &&
                CanShowFindingsOfType(ExpConstatRecType.FindingTypeEnvironment))
            {
                RegisterTab<FindingsViewModel>(ExpConstatRecType.FindingTypeEnvironment);
            }
            else if (_isSubstation)
            {
                RegisterSubstationTabs();
            }
            else
            {
                RegisterDeviceTabs();
            }
        }

        /// <summary>
        /// Plain devices get an observations findings tab and a maintenance tab, each requiring
        /// both its right and the expertise for this device type and audit type.
        /// </summary>
        private void RegisterDeviceTabs()
        {
            if (_canAccessDeviceConstats && CanShowFindingsOfType(ExpConstatRecType.FindingTypeConstat))
            {
                RegisterTab<FindingsViewModel>(ExpConstatRecType.FindingTypeConstat);
            }

            if (_canAccessDeviceMaintenances && expertiseService.Expertise.HasMaintenance(_deviceTypeCode, parameter.AuditType))
            {
                RegisterTab<MaintenancesViewModel>();
            }
        }

        private void RegisterSubstationTabs()
        {
            if (_canAccessSubstationSecurity && CanShowFindingsOfType(ExpConstatRecType.FindingTypeSecurity))
            {
                RegisterTab<FindingsViewModel>(ExpConstatRecType.FindingTypeSecurity);
            }

            if (_canAccessSubstationEnvironement && CanShowFindingsOfType(ExpConstatRecType.FindingTypeEnvironment))
            {
                RegisterTab<FindingsViewModel>(ExpConstatRecType.FindingTypeEnvironment);
            }
        }

        /// <summary>
        /// Overload for tabs without a finding type; FindingType keeps its default value.
        /// </summary>
        private void RegisterTab<T>() where T : class, IDeviceViewModel
        {
            RegisterTab<T>(null);
        }

        /// <summary>
        /// Each tab is constructed by the IoC container and given its own parameter; insertion
        /// order in ViewModels is the order of navigation and saving.
        /// </summary>
        private void RegisterTab<T>(ExpConstatRecType? findingType)
            where T : class, IDeviceViewModel
        {
            var tabViewModel = Mvx.IoCProvider.IoCConstruct<T>();
            tabViewModel.SetParameter(BuildDeviceParameter(findingType));
            ViewModels.Add(tabViewModel);
        }

        /// <summary>
        /// Child parameters carry no error device list; FindingType is set only for findings tabs.
        /// </summary>
        private DeviceDetailParameter BuildDeviceParameter(ExpConstatRecType? findingType)
        {
            var deviceParameter = new DeviceDetailParameter(parameter.SiteId, parameter.DeviceId, parameter.AuditType);
            if (findingType.HasValue)
            {
                deviceParameter.FindingType = findingType.Value;
            }
            return deviceParameter;
        }

        /// <summary>
        /// Findings show if the audit type allows findings generally, or if the expertise defines
        /// findings of this type for the device type.
        /// </summary>
        private bool CanShowFindingsOfType(ExpConstatRecType findingType)
        {
            return expertiseService.Expertise.CanShowFindings(parameter.AuditType) ||
                   expertiseService.Expertise.HasFindings(_deviceTypeCode, (int) findingType, parameter.AuditType);
        }

        /// <summary>
        /// Steps run in order: save tabs, recompute status, store the device, update worst child
        /// status, close, then clean and clear the tabs.
        /// </summary>
        protected override async Task CloseExecute()
        {
            if (_isProcessing)
            {
                return;
            }
            _isProcessing = true;
            TranslateShowProgressMessage("mobile.view.DeviceDetailView.SaveNameplate");
            // All tabs save concurrently; sites and sub-sites pass false as the inherit flag,
            // every other device passes true.
            await Task.WhenAll(ViewModels.Select(vm => vm.Save(!_isSite && !_isSubSite)));
            var device = _devicesService.GetById(parameter.DeviceId);

            // Only plain devices get their TXR status recomputed here; sites, sub-sites and
            // substations keep the stored value at this step.
            if(!_isSubstation && !_isSite && !_isSubSite)
            {
                device.TXRStatus = _devicesHelper.ComputeDeviceTXRStatus(device);


                if(device.TXRStatus == (int) dorvefen.crossplatform.core.Sites.DeviceTXRStatus.Error)
                {
                    // Queues the device so LoadNextErrorDeviceCommand can return to it later.
                    _errorDevices.Add(device.Id);
                }
            }
            // Writes back the edited name; the photo sync property set is passed to UpdateExcept
            // as its exclusion list.
            device.Name = Name;
            _devicesService.UpdateExcept(device, Device.SyncPhotoProperties());

            // A device with a PosteId refreshes that parent's worst child status; a device with no
            // PosteId that is itself a substation, sub-site or site refreshes its own.
            if (device.PosteId.HasValue)
            {
                _devicesService.SetWorstTXRChildren(device.PosteId.Value);
            }
            else if((expertiseService.Expertise.IsSubstationDeviceTypeCode(device.DeviceTypeCode) || expertiseService.Expertise.IsSubSiteDeviceTypeCode(device.DeviceTypeCode)) || expertiseService.Expertise.IsSiteDeviceTypeCode(device.DeviceTypeCode))
            {
                _devicesService.SetWorstTXRChildren(device.Id);
            }
            // Tabs are cleaned and the list emptied only after navigation closes this screen.
            await navigationService.Close(this);
            foreach (var vm in ViewModels)
            {
                vm.Clean();
            }
            ViewModels.Clear();
            HideProgressMessage();
        }
    }
}
