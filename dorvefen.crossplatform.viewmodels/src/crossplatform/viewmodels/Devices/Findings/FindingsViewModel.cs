/*
 * Shows one device's findings of a single finding type as a tab. Initialize looks up the device
 * and site. The first read of Findings starts a load that adds one item per expertise definition,
 * then one item per stored custom finding. The Add command opens a custom-item editor and, unless
 * the user cancels, inserts a linked finding, risk and recommendation and appends a new item. Save
 * persists only updated items, and Clean releases all items and empties the list.
 */
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.viewmodels.Devices.Findings.Items;
using dorvefen.crossplatform.viewmodels.Devices.Findings.Navigation;
using dorvefen.crossplatform.viewmodels.Devices.Parameters;
using dorvefen.resources.labels;
using MvvmCross.Logging;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace dorvefen.crossplatform.viewmodels.Devices.Findings
{
    public class FindingsViewModel : ExtendViewModel<DeviceDetailParameter, bool>, IDeviceViewModel
    {
        private readonly IDeviceFindingService deviceConstatsService;
        private readonly IDeviceRisksService deviceRisksService;
        private readonly IDeviceRecommendationsService deviceRecommendationsService;
        private readonly IDevicesService devicesService;
        private readonly ISitesService sitesService;
        private readonly ObservableCollection<FindingItemViewModel> findings = new ObservableCollection<FindingItemViewModel>();
        private Device device;
        private Site site;
        private bool selected;
        /// <summary>
        /// Set on the first read of Findings so the load starts only once; Clean does not reset it,
        /// so a cleared list is not loaded again.
        /// </summary>
        private bool loaded;

        /// <summary>
        /// The label key ends with the finding type's integer value, so a type that casts to 2
        /// gives a key ending in ".2".
        /// </summary>
        public string LblConstats => GetLabel("mobile.view.DeviceConstatsView.LblConstatsVisuels." + ((int)parameter.FindingType).ToString());
        public string LblEditConstat => GetLabel("mobile.view.DeviceConstatsView.EditConstat");
        public string LblNewConstat => GetLabel("mobile.view.DeviceConstatsView.NouveauConstat");

        public ObservableCollection<FindingItemViewModel> Findings
        {
            get
            {
                if (!loaded)
                {
                    loaded = true;

                    // The load starts without being awaited, so this first read returns the
                    // still-empty collection, and the view sees items as the observable collection
                    // fills.
                    LoadFindings().GetAwaiter();
                }
                
                return findings;
            }
        }

        /// <summary>
        /// Setting this pushes the same checked state to every item currently in the list.
        /// </summary>
        public bool Selected { get => selected; set { selected = value; PropagateSelection(); } }
        public string TabTitle => GetTabTitle();
        public string IconName => GetIconName();

        public ICommand AddFindingCommand { get; private set; }

        public FindingsViewModel(IDeviceFindingService deviceConstatsService, IDeviceRisksService deviceRisksService, IDeviceRecommendationsService deviceRecommendationsService,
            IDevicesService devicesService, ISitesService sitesService)
        {
            this.deviceConstatsService = deviceConstatsService;
            this.deviceRisksService = deviceRisksService;
            this.deviceRecommendationsService = deviceRecommendationsService;
            this.devicesService = devicesService;
            this.sitesService = sitesService;

            AddFindingCommand = new MvxAsyncCommand(AddFindingCommandExecute);
        }

        public void SetParameter(DeviceDetailParameter parameter)
        {
            this.parameter = parameter;
        }

        /// <summary>
        /// Must run before Findings is read or a custom finding is added, because both use device
        /// and site; parameter must already be set.
        /// </summary>
        public override Task Initialize()
        {
            device = devicesService.GetById(parameter.DeviceId);
            site = sitesService.GetById(parameter.SiteId);

            return base.Initialize();
        }

        public async Task Save(bool canInheritProperties)
        {
            // Items are saved one at a time in list order, and only those flagged Updated.
            foreach (FindingItemViewModel finding in findings.Where(f => f.Updated))
            {
                await finding.Save();
            }
        }

        public void Clean()
        {
            foreach (FindingItemViewModel finding in findings)
            {
                // Each item gets PrepareClosing before the list is emptied.
                finding.PrepareClosing();
            }

            findings.Clear();
        }

        private async Task AddFindingCommandExecute()
        {
            CustomItemParameter customItemParameter = new CustomItemParameter
            {  
                BaseCode = "mobile.view.CustomFinding",
                PageTitle = "mobile.view.NewCustomFinding"
            };

            Logger.Info("Navigate to CustomFindingViewModel");

            CustomItemResult result = await navigationService.Navigate<CustomFindingViewModel, CustomItemParameter, CustomItemResult>(customItemParameter);

            // A cancelled editor leaves the device's data unchanged.
            if (!result.Cancelled)
                CreateCustomFinding(result);
        }

        private void CreateCustomFinding(CustomItemResult result)
        {
            // One GUID is passed to the new finding, risk and recommendation, which ties the three
            // records together.
            string guid = System.Guid.NewGuid().ToString();

            // A custom finding gets an empty code and the user-entered text, and the risk and
            // recommendation take their texts from the same result.
            DeviceFinding finding = new DeviceFinding(device.Id, null, true, string.Empty, guid, result.BaseValue, (int)parameter.FindingType, null);
            DeviceRisque risque = new DeviceRisque(device.Id, null, null, guid, result.RiskValue, (int)parameter.FindingType, true, false);
            DeviceRecommandation recommendation = new DeviceRecommandation(device.Id, null, null, guid, result.RecommendationValue, (int)parameter.FindingType, true);

            // All three records are inserted before the item is built, so the item wraps a finding
            // already handed to the service.
            deviceConstatsService.Insert(finding);
            deviceRisksService.Insert(risque);
            deviceRecommendationsService.Insert(recommendation);

            FindingItemViewModel itemViewModel = Mvx.IoCProvider.IoCConstruct<FindingItemViewModel>();

            itemViewModel.Initialize(finding, site);
            findings.Add(itemViewModel);
        }


        private async Task LoadFindings()
        {
            var deviceFindings = await deviceConstatsService.GetByDeviceAsync(device.Id, (int)parameter.FindingType);

            // Expertise findings are added before custom ones, which fixes the display order.
            LoadExpertiseFinding(deviceFindings);
            LoadCustomFinding(deviceFindings);

            // The backing field is set directly so the setter does not push this value back onto
            // the items. With no items, All returns true, so Selected reads true.
            selected = findings.All(f => f.Checked);
            RaisePropertyChanged(nameof(Selected));
        }

        private void LoadExpertiseFinding(System.Collections.Generic.IEnumerable<DeviceFinding> findingList)
        {
            var expertiseFindings = expertiseService.Expertise.GetFindings(device.DeviceTypeCode, (int)parameter.FindingType, parameter.AuditType);

            // Check against device node on base 
            foreach (var expertiseFinding in expertiseFindings)
            {
                // A stored finding matches an expertise definition by code. When none matches, a
                // placeholder with that code is built in memory but not inserted, so every
                // expertise finding for this type and audit still shows.
                var baseFinding = findingList.FirstOrDefault(e => e.ConstatCode == expertiseFinding.Code);

                if (baseFinding == null)
                    baseFinding = new DeviceFinding(device.Id, null, false, expertiseFinding.Code, null, null, (int)parameter.FindingType, null);

                FindingItemViewModel itemViewModel = Mvx.IoCProvider.IoCConstruct<FindingItemViewModel>();
                itemViewModel.Initialize(baseFinding, expertiseFinding, site);

                findings.Add(itemViewModel);
            }
        }

        private void LoadCustomFinding(System.Collections.Generic.IEnumerable<DeviceFinding> findingList)
        {
            var customFindings = findingList.Where(f => f.IsCustom());

            foreach (var finding in customFindings)
            {
                FindingItemViewModel itemViewModel = Mvx.IoCProvider.IoCConstruct<FindingItemViewModel>();
                itemViewModel.Initialize(finding, site);

                findings.Add(itemViewModel);
            }
        }

        private void PropagateSelection()
        {
            foreach (FindingItemViewModel finding in findings)
            {
                finding.Select(selected);
            }
        }

        private string GetTabTitle()
        {
            // Unknown types fall back to the general findings title, the same way GetIconName
            // falls back to its icon.
            switch (parameter.FindingType)
            {
                case ExpConstatRecType.FindingTypeConstat:
                    return GetLabel("mobile.DeviceDetailView.Tabs.Constats.Title");

                case ExpConstatRecType.FindingTypeSecurity:
                    return GetLabel("mobile.DeviceDetailView.Tabs.Security.Title");

                case ExpConstatRecType.FindingTypeEnvironment:
                    return GetLabel("mobile.DeviceDetailView.Tabs.Environment.Title");

                default:
                    return GetLabel("mobile.DeviceDetailView.Tabs.Constats.Title");
            }
        }

        private string GetIconName()
        {
            switch (parameter.FindingType)
            {
                case ExpConstatRecType.FindingTypeConstat:
                    return "constat_icon.png";

                case ExpConstatRecType.FindingTypeSecurity:
                    return "securite_icone.png";

                case ExpConstatRecType.FindingTypeEnvironment:
                    return "environnement_icon.png";

                default:
                    return "constat_icon.png";
            }
        }

    }
}
