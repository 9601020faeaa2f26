/*
 * Lets the signed-in user choose a PIN by typing it twice, stores it on the logged user, and moves
 * on. The command validates in order: both fields filled, both equal, then longer than three
 * characters. Each failure shows its own toast, and the mismatch and length failures also clear
 * both fields. After saving, the total role count decides between the sites list and user
 * selection.
 */
using System;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Logging;
using dorvefen.viewmodels;
using dorvefen.viewmodels.sites;

namespace dorvefen.crossplatform.viewmodels.Identification
{
    /// <summary>
    /// Manages set pincode ViewModel
    /// </summary>
    public class SetPinViewModel : BaseIdentityViewModel
    {
        private string pinCode;
        private string pinCodeConfirmation;

        public string PinCode
        {
            get
            {
                return pinCode;
            }
            set
            {
                pinCode = value;
                RaisePropertyChanged(() => PinCode); // notify dependent views
            }
        }

        public string PinCodeConfirmation
        {
            get
            {
                return pinCodeConfirmation;
            }
            set
            {
                pinCodeConfirmation = value;
                RaisePropertyChanged(() => PinCodeConfirmation); // notify dependent views
            }
        }

        public string PageSubTitle => resources.labels.ViewModel.SetPinViewModel_Title;

        public string LblPinCode => resources.labels.ViewModel.SetPinViewModel_PinCode;

        public string LblConfirmationPinCode => resources.labels.ViewModel.SetPinViewModel_ConfirmationPinCode;

        public string BtnValidPinCode => resources.labels.ViewModel.SetPinViewModel_ValidPinCode;

        public SetPinViewModel() { }

        public void Init()
        {
            PageTitle = PageSubTitle;
        }

        public ICommand ValidPinCommand =>
            new MvxCommand(async () =>
            {
                // Whitespace-only input counts as empty; this branch keeps what was typed.
                if (!string.IsNullOrWhiteSpace(PinCode) && !string.IsNullOrWhiteSpace(PinCodeConfirmation))
                {
                    if (PinCode == PinCodeConfirmation)
                    {
                        // Length counts every character, so "1234" is the shortest accepted PIN
                        // and "123" is rejected.
                        if (PinCode.Length > 3)
                        {
                            // The PIN is saved through the settings service before navigation
                            // starts.
                            LoguedUser.PinCode = PinCode;
                            settingsService.SetLoguedUser(LoguedUser);
                            var appUser = settingsService.GetAppUser(LoguedUser.Login);
                            // Roles are summed over all countries with no filter. Two countries
                            // with one role each give 2, which opens user selection. Only a total
                            // of exactly 1 goes to the sites list, and a total of 0 also opens
                            // user selection.
                            var nbRoles = 0;
                            foreach (var country in appUser.Countries)
                            {
                                nbRoles += country.Roles.Count;
                            }

                            if (nbRoles == 1)
                            {
                                Logger.Info("Navigate to SitesListViewModel");
                                await navigationService.Navigate(typeof(SitesListViewModel));
                            }
                            else
                            {
                                Logger.Info("Navigate to UserSelectionViewModel");
                                await navigationService.Navigate<UserSelectionViewModel>();
                            }
                            // Closing runs after either navigation completes, so this screen is
                            // removed on both paths.
                            await navigationService.Close(this);
                        }
                        else
                        {
                            PinCode = string.Empty;
                            PinCodeConfirmation = string.Empty;
                            ShowToast(resources.labels.ViewModel.SetPinViewModel_ErrorPinLenght);
                        }
                    }
                    else
                    {
                        PinCode = string.Empty;
                        PinCodeConfirmation = string.Empty;
                        ShowToast(resources.labels.ViewModel.SetPinViewModel_ErrorPin);
                    }
                }
                else
                {
                    ShowToast(resources.labels.ViewModel.SetPinViewModel_EmptyPin);
                }
            });
    }
}
