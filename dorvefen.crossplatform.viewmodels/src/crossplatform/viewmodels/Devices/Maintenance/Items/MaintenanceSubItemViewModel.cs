/*
 * Presents one maintenance finding as a list of risk items and a list of recommendation items that
 * are checked together, and records in Updated whether anything differs from what was loaded. One
 * Initialize overload builds the items from an expertise finding, reusing the device's stored
 * risks and recommendations by code and creating new ones when none is stored. The other overload
 * wraps given custom risks and recommendations and listens for personal risk changes on them, and
 * PrepareClosing detaches those listeners. The edit command opens CustomFindingViewModel on the
 * first risk and first recommendation and writes the returned texts back.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.viewmodels.Devices.Findings;
using dorvefen.crossplatform.viewmodels.Devices.Findings.Items;
using dorvefen.crossplatform.viewmodels.Devices.Findings.Navigation;
using dorvefen.viewmodels;

namespace dorvefen.crossplatform.viewmodels.Devices.Maintenance.Items
{
    public class MaintenanceSubItemViewModel : ExtendViewModel
    {
        private readonly IDeviceRisksService deviceRisksService;
        private readonly IDeviceRecommendationsService deviceRecommendationsService;
        public ObservableCollection<RiskSubItemModel> RiskItems { get; } = new ObservableCollection<RiskSubItemModel>();
        public ObservableCollection<SubItemModel<DeviceRecommandation>> RecommendationsItems { get; } = new ObservableCollection<SubItemModel<DeviceRecommandation>>();

        /// <summary>
        /// Set by whichever Initialize overload ran: false for expertise findings, true for custom
        /// ones.
        /// </summary>
        public bool IsCustom { get; private set; }

        private bool isChecked;
        /// <summary>
        /// Any assignment, even of the current value, goes through PropagateCheckValue and so marks
        /// the finding Updated; both Initialize methods write isChecked directly to avoid that.
        /// </summary>
        public bool Checked { get => isChecked; set { isChecked = value; PropagateCheckValue(); } }

        /// <summary>
        /// True if a new finding has been set, False if no change occurred
        /// </summary>
        public bool Updated { get; private set; }

        public string RiskLabel => GetLabel("mobile.Finding.Risks");
        public string RecommendationLabel => GetLabel("mobile.Finding.Recommendation");

        public ICommand EditCustomFindingCommand { get; }

        public MaintenanceSubItemViewModel(IDeviceRisksService deviceRisksService, IDeviceRecommendationsService deviceRecommendationsService)
        {
            this.deviceRisksService = deviceRisksService;
            this.deviceRecommendationsService = deviceRecommendationsService;

            EditCustomFindingCommand = new MvxAsyncCommand(EditCustomFindingCommandExecute);
        }

        public void Initialize(DeviceMaintenance maintenance, ExpConstat finding, int type)
        {
            RiskItems.Clear();
            RecommendationsItems.Clear();
            IsCustom = false;

            LoadExpertiseRisks(maintenance.DeviceId, finding.Risques, type);
            LoadExpertiseRecommendations(maintenance.DeviceId, finding.Recommandations, type);

            // Checked only when every item already is; with no risks and no recommendations All
            // returns true, so an empty finding starts checked.
            isChecked = RiskItems.All(r => r.BaseItem.Checked) && RecommendationsItems.All(r => r.BaseItem.Checked);
        }

        public void Initialize(IEnumerable<DeviceRisque> risks, IEnumerable<DeviceRecommandation> recommendations)
        {
            RiskItems.Clear();
            RecommendationsItems.Clear();
            IsCustom = true;

            LoadCustomRisks(risks);
            LoadCustomRecommendation(recommendations);

            // Computed from the source lists rather than from the item models, so the enumerations
            // are walked again here after the loaders.
            isChecked = risks.All(r => r.Checked) && recommendations.All(r => r.Checked);
        }

        public void PrepareClosing()
        {
            // Only risks whose base item reports IsCustom() are detached, and LoadCustomRisks is
            // the only place the handler is attached.
            foreach (var customRisk in RiskItems.Where(r => r.BaseItem.IsCustom()))
            {
                // Remove personal risk update listener if there is some
                customRisk.PersonalRiskUpdated -= OnPersonalRiskUpdated;
            }
        }

        private void LoadExpertiseRisks(int deviceId, IEnumerable<ExpRisk> risks, int type)
        {
            // Search for DeviceRisque
            var deviceRisks = deviceRisksService.GetByDeviceAndCodes(deviceId, risks.Select(r => r.Code).ToList());

            foreach (var expertiseRisk in risks)
            {
                // Create DeviceRisk if needed
                var deviceRisk = deviceRisks.FirstOrDefault(r => r.RisqueCode == expertiseRisk.Code);
                if (deviceRisk == null)
                {
                    // A risk with no stored counterpart is built here for this device and type,
                    // and the finding is flagged Updated; for example, codes A and B with only A
                    // stored yield one reused risk, one new risk and Updated true.
                    deviceRisk = new DeviceRisque(deviceId, null, expertiseRisk.Code, null, null, type, true, expertiseRisk.PersonRisk);
                    Updated = true;
                }

                var risk = Mvx.IoCProvider.IoCConstruct<RiskSubItemModel>();
                // Expertise items take their title from the label for their code, while custom
                // items use their CustomValue.
                risk.Initialize(deviceRisk, expertiseLabelsService.GetString(expertiseRisk.Code));
                RiskItems.Add(risk);
            }
        }

        private void LoadExpertiseRecommendations(int deviceId, IEnumerable<ExpRecommendation> recommendations, int type)
        {
            // Search for DeviceRecommendation
            var deviceRecommendations = deviceRecommendationsService.GetByDeviceAndCodes(deviceId, recommendations.Select(r => r.Code).ToList());

            foreach (var expertiseRecommendation in recommendations)
            {
                // Create DeviceRecommendation if needed
                var deviceRecommendation = deviceRecommendations.FirstOrDefault(r => r.RecommandationCode == expertiseRecommendation.Code);
                if (deviceRecommendation == null)
                {
                    // Same rule as for risks: a missing stored recommendation is built here and
                    // sets Updated.
                    deviceRecommendation = new DeviceRecommandation(deviceId, null, expertiseRecommendation.Code, null, null, type, true);
                    Updated = true;
                }

                var recommendation = Mvx.IoCProvider.IoCConstruct<SubItemModel<DeviceRecommandation>>();
                recommendation.Initialize(deviceRecommendation, expertiseLabelsService.GetString(expertiseRecommendation.Code));
                RecommendationsItems.Add(recommendation);
            }
        }

        private void LoadCustomRisks(IEnumerable<DeviceRisque> risks)
        {
            foreach (var risk in risks)
            {
                var model = Mvx.IoCProvider.IoCConstruct<RiskSubItemModel>();
                model.Initialize(risk, risk.CustomValue);
                // Only custom risks get this subscription, so a personal risk change on them sets
                // Updated through OnPersonalRiskUpdated.
                model.PersonalRiskUpdated += OnPersonalRiskUpdated;
                RiskItems.Add(model);
            }
        }

        private void LoadCustomRecommendation(IEnumerable<DeviceRecommandation> recommendations)
        {
            foreach (var recommendation in recommendations)
            {
                var model = Mvx.IoCProvider.IoCConstruct<SubItemModel<DeviceRecommandation>>();
                model.Initialize(recommendation, recommendation.CustomValue);
                RecommendationsItems.Add(model);
            }
        }

        private async Task EditCustomFindingCommandExecute()
        {
            // Only the first risk and the first recommendation are edited; any further items keep
            // their values.
            var risk = RiskItems.FirstOrDefault();
            var recommendation = RecommendationsItems.FirstOrDefault();
            // BaseEnabled false makes the maintenance title read-only in the editor, and with no
            // risk the base value falls back to an empty string.
            var parameter = new CustomItemParameter
            {
                BaseCode = "mobile.view.Maintenance",
                PageTitle = "mobile.view.UpdateMaintenanceFinding",
                BaseEnabled = false,
                BaseValue = risk != null ? expertiseLabelsService.GetString(risk?.BaseItem.MaintenanceCode) : string.Empty,
                RiskValue = risk?.Title,
                RecommendationValue = recommendation?.Title
            };

            Logger.Info("Navigate to CustomFindingViewModel");
            var result = await navigationService.Navigate<CustomFindingViewModel, CustomItemParameter, CustomItemResult>(parameter);
            // A cancelled edit, or one left with the back button (no result), leaves Updated and
            // every item unchanged.
            if (result == null || result.Cancelled) return;

            // Custom finding is updated
            Updated = true;

            // With no risk item the returned risk text is dropped; the same holds for the
            // recommendation below.
            if (risk != null)
            {
                // Both the stored CustomValue and the displayed title are set, so the model and
                // the list show the same text.
                risk.BaseItem.CustomValue = result.RiskValue;
                risk.UpdateTitle(result.RiskValue);
            }

            if (recommendation != null)
            {
                recommendation.BaseItem.CustomValue = result.RecommendationValue;
                recommendation.UpdateTitle(result.RecommendationValue);
            }
        }

        /// <summary>
        /// When personal risk is updated we need to flag the viewmodel for part of modified items
        /// </summary>
        private void OnPersonalRiskUpdated(object sender, EventArgs e)
        {
            Updated = true;
        }

        private void PropagateCheckValue()
        {
            // Unconditional: re-checking an already checked finding still counts as an update.
            Updated = true;

            // Each risk and recommendation takes the group's value, overwriting any individual
            // choice.
            foreach (var risk in RiskItems)
                risk.BaseItem.Checked = isChecked;
            foreach (var recommendation in RecommendationsItems)
                recommendation.BaseItem.Checked = isChecked;
        }
    }
}
