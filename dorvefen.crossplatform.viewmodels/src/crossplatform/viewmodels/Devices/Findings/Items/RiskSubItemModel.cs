/*
 * Adds a personal-risk flag to a risk row. The flag is shown when the risk is custom or already
 * flagged, but only custom risks can change it, because the command's can-execute follows
 * PersonalRiskEnabled.
 */
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using MvvmCross.Commands;
using System;

namespace dorvefen.crossplatform.viewmodels.Devices.Findings.Items
{
    public class RiskSubItemModel : SubItemModel<DeviceRisque>
    {
        public bool PersonalRiskVisible => BaseItem.IsCustom() || BaseItem.PersonalRisk;

        public bool PersonalRiskEnabled => BaseItem.IsCustom();

        public bool PersonalRiskValue => BaseItem.PersonalRisk;

        public event EventHandler PersonalRiskUpdated;

        public RiskSubItemModel()
        {
            UpdatePersonalRiskCommand = new MvxCommand(UpdatePersonalRiskCommandExecute, UpdatePersonalRiskCommandCanExecute);
        }

        public System.Windows.Input.ICommand UpdatePersonalRiskCommand { get; }

        bool UpdatePersonalRiskCommandCanExecute()
            => PersonalRiskEnabled;

        /// <summary>
        /// Flips the flag on the risk itself, then raises PersonalRiskUpdated so the owning finding
        /// is marked as updated, and refreshes the shown value.
        /// </summary>
        void UpdatePersonalRiskCommandExecute()
        {
            BaseItem.PersonalRisk = !BaseItem.PersonalRisk;

            PersonalRiskUpdated?.Invoke(this, EventArgs.Empty);
            RaisePropertyChanged(nameof(PersonalRiskValue));
        }
    }
}
