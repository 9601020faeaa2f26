/*
 * Backs a form for editing a custom finding's base title, risk and recommendation. It is opened
 * with a CustomItemParameter and closed with a CustomItemResult. Initialize copies the parameter's
 * values into the fields. After that, each edit through a property setter refreshes VerifyFields
 * and the validate command, so OK is enabled only while all three texts have non-whitespace
 * content. Validating returns the three texts with Cancelled false, while cancelling first asks
 * for confirmation and then returns Cancelled true.
 */
using System;
using MvvmCross;
using MvvmCross.Commands;
using System.Threading.Tasks;
using dorvefen.crossplatform.viewmodels.Devices.Findings.Navigation;

namespace dorvefen.crossplatform.viewmodels.Devices.Findings
{
    public class CustomFindingViewModel : ExtendViewModel<CustomItemParameter, CustomItemResult>
    {
        private string baseTitleCode;
        private string baseTitle;
        private string risk;
        private string recommendation;

        /// <summary>
        /// False as soon as any of the three fields is null, empty or whitespace only; for example,
        /// a risk of "  " disables validation.
        /// </summary>
        public bool VerifyFields => !string.IsNullOrWhiteSpace(BaseTitle) && !string.IsNullOrWhiteSpace(Risk) && !string.IsNullOrWhiteSpace(Recommendation);

        /// <summary>
        /// Raising both keeps bindings on VerifyFields and the command's enabled state in step with
        /// the new text; ValidateCommand is never null here because the constructor creates it.
        /// </summary>
        public string BaseTitle { get => baseTitle; set { baseTitle = value; RaisePropertyChanged(nameof(VerifyFields)); ValidateCommand.RaiseCanExecuteChanged(); } }
        public string Risk { get => risk; set { risk = value; RaisePropertyChanged(nameof(VerifyFields)); ValidateCommand.RaiseCanExecuteChanged(); } }
        public string Recommendation { get => recommendation; set { recommendation = value; RaisePropertyChanged(nameof(VerifyFields)); ValidateCommand.RaiseCanExecuteChanged(); } }

        public string DescriptionLabel => GetLabel("mobile.view.CustomFindingView.Description");
        /// <summary>
        /// Uses baseTitleCode, which Initialize takes from the parameter's BaseCode rather than
        /// from a fixed resource key.
        /// </summary>
        public string BaseTitleLabel => GetLabel(baseTitleCode);
        public string RiskLabel => GetLabel("mobile.view.CustomFindingView.Risk");
        public string RecommendationLabel => GetLabel("mobile.view.CustomFindingView.Recommendation");
        public string CancelLabel => GetLabel("mobile.dialog.cancel");
        public string OkLabel => GetLabel("mobile.dialog.ok");
        public string CloseConfirmationLabel => GetLabel("mobile.dialog.CloseConfirmation");
        public string CloseConfirmationTitleLabel => GetLabel("mobile.dialog.CloseConfirmationTitle");
        public bool IsEditable { get; private set; } = true;

        public CustomFindingViewModel()
        {
            ValidateCommand = new MvxAsyncCommand(ValidateCommandExecute, ValidateCommandCanExecute);
            CancelCommand = new MvxAsyncCommand(CancelCommandExecute);
        }

        public IMvxCommand CancelCommand { get; set; }
        public IMvxCommand ValidateCommand { get; set; }

        public override Task Initialize()
        {
            // Values go straight into the backing fields, so no change notification or can-execute
            // refresh is raised during setup.
            IsEditable = parameter.BaseEnabled;
            PageTitle = GetLabel(parameter.PageTitle);

            baseTitleCode = parameter.BaseCode;

            baseTitle = parameter.BaseValue;
            risk = parameter.RiskValue;
            recommendation = parameter.RecommendationValue;

            return base.Initialize();
        }

        public async Task CancelAndClose()
        {
            // Close viewmodel
            await navigationService.Close(this, new CustomItemResult { Cancelled = true });
        }

        private async Task CancelCommandExecute()
        {
            bool? quit = await ShowConfirm(GetLabel("mobile.dialog.CloseConfirmation"), 
                                        GetLabel("mobile.dialog.CloseConfirmationTitle"), 
                                        OkLabel, 
                                        CancelLabel);

            // A null answer, like false, keeps the form open.
            if (quit.HasValue && quit.Value)
            {
                // Close viewmodel
                await CancelAndClose();
            }
        }

        private async Task ValidateCommandExecute()
        {
            // Close viewmodel
            await navigationService.Close(this, new CustomItemResult { Cancelled = false, BaseValue = baseTitle, RiskValue = risk, RecommendationValue = recommendation });
        }

        private bool ValidateCommandCanExecute() => VerifyFields;
    }
}
