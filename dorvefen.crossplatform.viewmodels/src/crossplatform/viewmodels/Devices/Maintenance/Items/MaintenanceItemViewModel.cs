/*
 * Presents one device maintenance as a list row. It formats the row's code, date, frequency and
 * finding color, and groups the maintenance's risks and recommendations into sub-item view models.
 * Initialize must run before any property is read, because every getter and loader dereferences
 * the stored maintenance. Initialize fills SubItems first from the expertise finding that matches
 * the maintenance's finding code, then from custom risks and recommendations stored for the device
 * and maintenance code. Save, Remove and custom finding creation all work on whatever SubItems
 * holds at that moment.
 */
using dorvefen.crossplatform.core.extensions;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.viewmodels.Devices.Findings;
using dorvefen.crossplatform.viewmodels.Devices.Findings.Items;
using dorvefen.crossplatform.viewmodels.Devices.Findings.Navigation;
using dorvefen.crossplatform.viewmodels.Devices.Parameters;
using dorvefen.viewmodels;
using dorvefen.viewmodels.Devices;
using MvvmCross.Commands;
using MvvmCross.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace dorvefen.crossplatform.viewmodels.Devices.Maintenance.Items
{
    public class MaintenanceItemViewModel : ExtendViewModel
    {
        #region variables
        private readonly IDeviceRisksService deviceRisksService;
        private readonly IDeviceRecommendationsService deviceRecommendationsService;
        private readonly IDeviceMaintenancesService deviceMaintenancesService;
        /// <summary>
        /// Null until Initialize assigns it, and replaced on each Reload, so any property read
        /// before Initialize throws.
        /// </summary>
        private dorvefen.crossplatform.core.Devices.DeviceMaintenance maintenance;
        /// <summary>
        /// Device type passed to Initialize; it selects the expertise data used for finding colors
        /// and maintenance lookups.
        /// </summary>
        private string deviceTypeCode;
        private bool isDisplayed;
        /// <summary>
        /// Passed through to the expertise maintenance lookup and to the details navigation
        /// parameter.
        /// </summary>
        private int auditType;
        #endregion

        #region properties
        public string MaintenanceCode
        {
            get { return expertiseLabelsService.GetString(maintenance.MaintenanceCode); }
        }

        public string MaintenanceDate
        {
            // A null, empty or whitespace-only date falls back to a localized default label, so
            // the row never shows empty text.
            get { return string.IsNullOrWhiteSpace(maintenance.Date) ? GetLabel("mobile.view.DeviceMaintenanceDetailView.defaultDate") : maintenance.Date; }
        }

        public string MaintenanceFrequency
        {
            get
            {
                // The stored integer is cast to the MaintenanceFrequence enum and the member name
                // completes the label key. An integer with no matching member puts its digits into
                // the key instead.
                return GetLabel($"mobile.frequency.{(dorvefen.crossplatform.core.Expertise.MaintenanceFrequence) maintenance.Frequence}");
            }
        }

        public Color MaintenanceColor
        {
            get
            {
                // Without a finding code the row is white (255, 255, 255). Otherwise the expertise
                // hex color for this device type and finding code is converted to an ARGB integer.
                if (!string.IsNullOrWhiteSpace(maintenance.ConstatCode))
                {
                    var color = expertiseService.Expertise.GetFindingColor(deviceTypeCode, maintenance.ConstatCode);
                    return Color.FromArgb(color.HexaColorToArgbColor());
                }
                return Color.FromArgb(255, 255, 255);
            }
        }

        /// <summary>
        /// Cleared and refilled by each Initialize; CreateCustomFinding appends to it afterwards.
        /// </summary>
        public ObservableCollection<MaintenanceSubItemViewModel> SubItems { get; } = new ObservableCollection<MaintenanceSubItemViewModel>();

        /// <summary>
        /// Set by Initialize and forwarded into the details navigation parameter and into Reload.
        /// </summary>
        public bool IsMandatory { get; private set; }

        /// <summary>
        /// Determine if the recommendations and risks are displayed
        /// </summary>
        public bool IsDisplayed
        {
            get { return this.isDisplayed; }
            // Also raises DisplayNoItemLabel, because that property is computed from this flag.
            set
            {
                this.isDisplayed = value;
                this.RaisePropertyChanged("IsDisplayed");
                this.RaisePropertyChanged("DisplayNoItemLabel");
            }
        }

        /// <summary>
        /// Allow to display the N/A label
        /// Need the "IsDisplayed" value to true
        /// </summary>
        public bool DisplayNoItemLabel
        {
            // True only when there are no sub-items and the section is expanded. Right after
            // Initialize it is therefore false, because IsDisplayed is reset there.
            get { return !SubItems.Any() && IsDisplayed; }
        }
        #endregion

        #region events
        /// <summary>
        /// Raised at the end of a confirmed Remove, including when the maintenance was never stored
        /// (Id 0).
        /// </summary>
        public event EventHandler Deleted;
        #endregion

        #region labels
        public string NoItemLabel
        {
            get { return GetLabel("mobile.MaintenanceItem.NoSubItem"); }
        }
        #endregion

        #region commands
        public ICommand OpenDetailsCommand { get; }
        public ICommand AddFindingCommand { get; }
        public ICommand RemoveCommand { get; set; }
        #endregion

        #region constructor
        public MaintenanceItemViewModel(IDeviceMaintenancesService deviceMaintenancesService, IDeviceRisksService deviceRisksService, IDeviceRecommendationsService deviceRecommendationsService)
        {
            this.deviceMaintenancesService = deviceMaintenancesService;
            this.deviceRisksService = deviceRisksService;
            this.deviceRecommendationsService = deviceRecommendationsService;
            this.OpenDetailsCommand = new MvxAsyncCommand(this.OpenDetailsCommandExecute);
            this.RemoveCommand = new MvxAsyncCommand(this.Remove);
            this.AddFindingCommand = new MvxAsyncCommand(this.AddFindingCommandExecute);
        }
        #endregion

        #region init
        /// <summary>
        /// Initialize the ViewModel
        /// </summary>
        /// <param name="deviceMaintenance">GArdien maintenance</param>
        /// <param name="mandatory">Determine if the questions are mandatory or not</param>
        public void Initialize(dorvefen.crossplatform.core.Devices.DeviceMaintenance deviceMaintenance, bool mandatory, string deviceTypeCode, int auditType)
        {
            // Clearing first lets Reload call Initialize again without duplicating sub-items.
            // IsDisplayed is reset so a reloaded row starts collapsed.
            SubItems.Clear();
            IsDisplayed = false;
            this.maintenance = deviceMaintenance;
            this.deviceTypeCode = deviceTypeCode;
            this.auditType = auditType;
            IsMandatory = mandatory;
            // Must follow the field assignments above, because the loaders read maintenance,
            // deviceTypeCode and auditType.
            LoadRisksAndRecommendation();
            this.RaisePropertyChanged("IsDisplayed");
            this.RaisePropertyChanged("DisplayNoItemLabel");
            // Refreshes every bound property, since the maintenance behind all the getters may
            // have changed.
            this.RaiseAllPropertiesChanged();
        }
        #endregion

        #region methods
        /// <summary>
        /// Allow the check of the maintenance code
        /// </summary>
        /// <param name="code">Code to check</param>
        public bool AreMaintenanceCodeEquals(string code)
        {
            // Compares the raw code with case-sensitive string equality, not the localized label
            // returned by MaintenanceCode.
            return this.maintenance.MaintenanceCode == code;
        }

        /// <summary>
        /// Save all question modified
        /// </summary>        
        public async Task Save()
        {
            // Only sub-items flagged Updated are saved. This deferred query is enumerated twice,
            // once for risks and once for recommendations.
            var updatedItems = SubItems.Where(s => s.Updated);
            var risks = updatedItems.SelectMany(i => i.RiskItems).Select(r => r.BaseItem).ToList();
            var recommendations = updatedItems.SelectMany(i => i.RecommendationsItems).Select(r => r.BaseItem).ToList();
            // An Id of 0 marks a record not yet stored, so it is inserted; any other Id is
            // updated. For example, risks with Ids 0, 5 and 0 send two records to InsertAllAsync
            // and one to UpdateAllAsync.
            await deviceRisksService.InsertAllAsync(risks.Where(r => r.Id == 0).ToList());
            await deviceRisksService.UpdateAllAsync(risks.Where(r => r.Id != 0).ToList());
            await deviceRecommendationsService.InsertAllAsync(recommendations.Where(r => r.Id == 0).ToList());
            await deviceRecommendationsService.UpdateAllAsync(recommendations.Where(r => r.Id != 0).ToList());
        }

        /// <summary>
        /// Prepare the viewModel for save
        /// The changements are applied to the subItems.
        /// </summary>
        public void PrepareClosing()
        {
            // Delegates to every sub-item; nothing happens when SubItems is empty.
            foreach (var item in SubItems)
            {
                item.PrepareClosing();
            }
        }

        /// <summary>
        /// Allow the load of the risks and answers from this maintenance
        /// </summary>
        private void LoadRisksAndRecommendation()
        {
            // Expertise items are added before custom ones, so after each Initialize the expertise
            // sub-item, when present, comes first.
            LoadExpertiseItems();
            LoadCustomItems();
        }

        /// <summary>
        /// Load the existing items from the expertise
        /// </summary>
        private void LoadExpertiseItems()
        {
            // A sub-item is built only when the maintenance has a finding code, the expertise has
            // this maintenance for the device type and audit type, and that finding carries at
            // least one risk or recommendation.
            var expMaintenance = this.expertiseService.Expertise.GetMaintenanceByCode(this.deviceTypeCode, this.maintenance.MaintenanceCode, auditType);
            if (!string.IsNullOrEmpty(this.maintenance.ConstatCode) && expMaintenance != null)
            {                
                var expFinding = expMaintenance.Constats.FirstOrDefault(f => f.Code == this.maintenance.ConstatCode);
                if (expFinding != null && (expFinding.Risques.Any() || expFinding.Recommandations.Any()))
                {
                    // Built through the MvvmCross IoC container so its dependencies are injected;
                    // at most one expertise sub-item is added per load.
                    var item = MvvmCross.Mvx.IoCProvider.IoCConstruct<MaintenanceSubItemViewModel>();
                    item.Initialize(maintenance, expFinding, (int) dorvefen.crossplatform.core.Expertise.ExpConstatRecType.Maintenance);
                    SubItems.Add(item);
                }
            }
        }

        /// <summary>
        /// Load the existing items from the local database
        /// </summary>
        private void LoadCustomItems()
        {
            // Custom risks and recommendations for this device and maintenance code are read
            // synchronously from the services.
            var deviceRisks = this.deviceRisksService.GetCustomByMaintenanceCodeAndDeviceId(maintenance.DeviceId, maintenance.MaintenanceCode);
            var deviceRecommendations = this.deviceRecommendationsService.GetCustomByMaintenanceCodeAndDeviceId(maintenance.DeviceId, maintenance.MaintenanceCode);
            // Each distinct CustomKey found on a risk becomes one sub-item holding the risks and
            // recommendations that share that key. For example, risks keyed A, A and B give two
            // sub-items. A recommendation whose key appears on no risk gets no sub-item.
            var keys = deviceRisks.Select(r => r.CustomKey).Distinct();
            foreach (var customKey in keys)
            {
                var item = MvvmCross.Mvx.IoCProvider.IoCConstruct<MaintenanceSubItemViewModel>();
                item.Initialize(deviceRisks.Where(r => r.CustomKey.Equals(customKey)), deviceRecommendations.Where(r => r.CustomKey.Equals(customKey)));
                SubItems.Add(item);
            }
        }

        #endregion

        #region commands
        /// <summary>
        /// Navigate to the details of this maintenance
        /// </summary>        
        private async Task OpenDetailsCommandExecute()
        {
            // Pending edits are saved before navigating away, so the details page reads current
            // data.
            await this.Save();
            this.Logger.Info($"Navigate to {nameof(MaintenanceViewModel)}," + $" open maintenance {maintenance.Id}");
            var resultMaintenanceCode = await navigationService.Navigate<MaintenanceViewModel, MaintenanceParameter, string>(new MaintenanceParameter(maintenance.DeviceId, maintenance.MaintenanceCode, IsMandatory, auditType));
            // The details page returns a maintenance code, and Reload ignores a null or blank
            // result.
            this.Reload(resultMaintenanceCode);
        }

        /// <summary>
        /// Reload the view with present value
        /// </summary>
        /// <param name="resultMaintenanceCode">Action result</param>
        void Reload(string resultMaintenanceCode)
        {
            // A blank result leaves the row as it is. Otherwise the maintenance is re-read using
            // the current code, not the returned one, and the whole view model is re-initialized.
            if (string.IsNullOrWhiteSpace(resultMaintenanceCode)) return;
            var deviceMaintenance = deviceMaintenancesService.Get(maintenance.DeviceId, maintenance.MaintenanceCode);
            this.Initialize(deviceMaintenance, IsMandatory, deviceTypeCode, this.auditType);
        }

        /// <summary>
        /// Navigate to the finding details page
        /// Allow the creation of a new finding
        /// </summary>
        private async Task AddFindingCommandExecute()
        {
            // The base field is shown read-only, with the localized maintenance code as its value.
            CustomItemParameter parameter = new CustomItemParameter
            {
                BaseEnabled = false,
                BaseValue = this.MaintenanceCode,
                BaseCode = "mobile.view.Maintenance",
                PageTitle = "mobile.view.NewMaintenanceFinding"
            };
            this.Logger.Info($"Navigate to {nameof(CustomFindingViewModel)}," + $" open maintenance {maintenance.Id}");
            CustomItemResult result = await navigationService.Navigate<CustomFindingViewModel, CustomItemParameter, CustomItemResult>(parameter);
            // A null result or a cancelled page creates nothing.
            if (result != null && !result.Cancelled)
            {
                CreateCustomFinding(result);
            }
        }

        /// <summary>
        /// Create the risk and recommendation for this finding and add them to the subItem
        /// element.
        /// </summary>
        /// <param name="result">Navigation result containing the risk and recommendation value</param>
        private void CreateCustomFinding(CustomItemResult result)
        {
            // A fresh GUID key ties the new risk and recommendation together, matching how
            // LoadCustomItems groups records by CustomKey.
            var key = Guid.NewGuid().ToString();
            var risk = new dorvefen.crossplatform.core.Devices.DeviceRisque(maintenance.DeviceId, key, maintenance.MaintenanceCode, result.RiskValue, (int) dorvefen.crossplatform.core.Expertise.ExpConstatRecType.Maintenance, true);
            var recommendation = new dorvefen.crossplatform.core.Devices.DeviceRecommandation(maintenance.DeviceId, key, maintenance.MaintenanceCode, result.RecommendationValue, (int) dorvefen.crossplatform.core.Expertise.ExpConstatRecType.Maintenance, true);
            // Both records are inserted immediately, without waiting for Save.
            deviceRisksService.Insert(risk);
            deviceRecommendationsService.Insert(recommendation);
            var subitem = MvvmCross.Mvx.IoCProvider.IoCConstruct<MaintenanceSubItemViewModel>();
            subitem.Initialize(new List<dorvefen.crossplatform.core.Devices.DeviceRisque>() { risk }, new List<dorvefen.crossplatform.core.Devices.DeviceRecommandation>() { recommendation });
            SubItems.Add(subitem);
            // Raised by hand, because adding to SubItems does not notify DisplayNoItemLabel.
            this.RaisePropertyChanged("DisplayNoItemLabel");
        }

        /// <summary>
        /// Remove this maintenance and all his items.
        /// </summary>
        private async Task Remove()
        {
            // If the user declines the confirmation, the method returns without deleting anything
            // or raising Deleted.
            bool result = await ShowConfirm(GetLabel("mobile.view.DeviceMaintenanceViewModel.DeleteMaintenance"), GetLabel("mobile.view.DeviceMaintenanceViewModel.DeleteMaintenanceTitle"), GetLabel("mobile.dialog.yes"), GetLabel("mobile.dialog.no"));
            if (!result)
            {
                return;
            }
            // Stored records are deleted only when the maintenance has a nonzero Id. The risks and
            // recommendations of every sub-item, not only updated ones, are removed with it. An
            // unsaved maintenance just raises Deleted.
            if (maintenance.Id != 0)
            {
                deviceMaintenancesService.DeleteById(maintenance.Id);
                var risks = SubItems.SelectMany(i => i.RiskItems).Select(r => r.BaseItem).ToList();
                var recommendations = SubItems.SelectMany(i => i.RecommendationsItems).Select(r => r.BaseItem).ToList();
                await deviceRisksService.DeleteAllAsync(risks);
                await deviceRecommendationsService.DeleteAllAsync(recommendations);
            }
            Deleted?.Invoke(this, EventArgs.Empty);
        }
        #endregion
    }
}
