/*
 * Signs a user in offline with a login and PIN checked against local data, then opens either user
 * selection or the sites list. The connect command runs StartApplicationOffline, which validates
 * the input and asks the identity service. On success it calls PrepareOfflineSession, which opens
 * user selection when more than one role has cultures; otherwise StartOfflineSession loads the
 * local expertise data. The validation failures and the finished session path all end in the
 * cleanup overload, which hides the progress message and clears the PIN.
 */
using MvvmCross.Commands;
using MvvmCross.Logging;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Users;
using dorvefen.viewmodels;
using dorvefen.viewmodels.sites;
using System;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.extensions.Tracking;
using IMvxAsyncCommand = MvvmCross.Commands.IMvxAsyncCommand;
using MvxAsyncCommand = MvvmCross.Commands.MvxAsyncCommand;

namespace dorvefen.crossplatform.viewmodels.Identification
{
    /// <summary>
    /// Manages pincode user authenticationViewModel
    /// </summary>
    public class PinCodeViewModel : BaseIdentityViewModel
    {
        private string userLogin;
        private string userPinCode;

        public string UserLogin
        {
            get { return userLogin; }
            set
            {
                userLogin = value;
                RaisePropertyChanged(() => UserLogin); // notify dependent views
            }
        }

        public string UserPinCode
        {
            get { return userPinCode; }
            set
            {
                userPinCode = value;
                RaisePropertyChanged(() => UserPinCode); // notify dependent views
            }
        }

        public string PageSubTitle => resources.labels.ViewModel.PinCodeViewModel_Title;

        public string LblLogin => resources.labels.ViewModel.PinCodeViewModel_Login;

        public string LblPinCode => resources.labels.ViewModel.PinCodeViewModel_PinCode;

        public string BtnValid => resources.labels.ViewModel.PinCodeViewModel_BtnValid;

        public PinCodeViewModel() { }

        /// <summary>
        /// Sets the page subtitle as the title and pre-fills the login from the user the base
        /// already holds, so only the PIN needs typing. A blank stored login leaves the field
        /// unchanged.
        /// </summary>
        public void Init()
        {
            PageTitle = PageSubTitle;
            if (LoguedUser != null && !String.IsNullOrWhiteSpace(LoguedUser.Login))
            {
                UserLogin = LoguedUser.Login;
            }
        }

        public IMvxAsyncCommand ConnectUserCommand =>
            new MvxAsyncCommand(async () => { await StartApplicationOffline(); });

        /// <summary>
        /// Start this application in offline mode
        /// </summary>
        private async Task StartApplicationOffline()
        {
            // The progress message is shown before validation so that the cleanup called on each
            // branch below has something to hide.
            ShowProgressMessage(resources.labels.ViewModel.loginViewModel_ConnectionMsg);

            if (String.IsNullOrEmpty(UserLogin) || String.IsNullOrEmpty(UserPinCode))
            {
                StartApplicationOfflineCleanUp(resources.labels.ViewModel.loginViewModel_IncorrectAuthMsg);
                return;
            }

            // Only trailing whitespace is trimmed: "user " becomes "user", while " user" keeps its
            // leading space. The trimmed value is both what is checked and what later loads the
            // user.
            var localLogin = UserLogin.TrimEnd();

            //Verification du login et du pincode
            var offLineLogin = identityService.OfflinePinLogin(localLogin, UserPinCode);

            // The check returns a nullable result. Null shows the first-connection message, false
            // shows the incorrect-credentials message, and only true goes on.
            if (offLineLogin == null)
            {
                StartApplicationOfflineCleanUp(resources.labels.ViewModel.loginViewModel_FirstConnNeededMsg);
                return;
            }

            if (offLineLogin == false)
            {
                StartApplicationOfflineCleanUp(resources.labels.ViewModel.loginViewModel_IncorrectAuthMsg);
                return;
            }

            // Cleanup runs after the session step has been awaited, so the progress message stays
            // up while data loads. The PIN is cleared even when loading ends in the
            // resource-missing toast.
            await PrepareOfflineSession(localLogin);

            StartApplicationOfflineCleanUp();
        }

        private async Task PrepareOfflineSession(string localLogin)
        {
            // Replaces the base's logged user with the stored record for the trimmed login; the
            // role count below reads it.
            LoguedUser = settingsService.GetUser(localLogin);

            // Counts roles over all countries, skipping null roles and roles without cultures. For
            // example, one country with two such roles and another with one gives 3, so user
            // selection opens; 0 or 1 goes straight to the offline session.
            var nbRoles = settingsService.GetAppUser(LoguedUser.Login)
                .Countries.SelectMany(c => c.Roles)
                .Where(r => r?.Cultures != null).Count();
            
            if (nbRoles > 1)
            {
                TrackOfflineEvent();
                
                Logger.Info("Navigate to UserSelectionViewModel");

                // True is passed to user selection as its parameter. This screen closes only after
                // that navigation completes.
                await navigationService
                    .Navigate<UserSelectionViewModel, bool>(true);
                await navigationService.Close(this);
            }
            else
            {
                await StartOfflineSession();
            }
        }

        private async Task StartOfflineSession()
        {
            bool dataLoaded;
            try
            {
                // Loading runs on a worker thread. The checks are joined with &&, so once one
                // fails the rest are skipped, including physicalQuantityService.Init().
                dataLoaded = await Task.Run(() =>
                {
                    expertiseLabelsService.LoadConnection();
                    expertiseService.LoadExpertise();
                    return expertiseService.IsAvailable()
                               && expertiseLabelsService.IsAvailable() &&
                               textService.IsAvailable(LoguedUser.Cultures) &&
                               physicalQuantityService.Init();
                });
            }
            catch (Exception ex)
            {
                // Any loading exception is tracked with the current user's country id, which is
                // null when there is no such user, and is then treated as data not loaded.
                var error =  Error.Create(ex)
                    .WithParameter("CountryId", settingsService.GetCurrentLoguedUser()?.CountryId);
                Error.Track(error);
                dataLoaded = false;
            }

            // Reaching the sites list needs both loaded data and an available audit. Otherwise the
            // user stays on this screen and sees a resource-missing toast.
            if (dataLoaded && HasAvailableAudit())
            {
                TrackOfflineEvent();

                Logger.Info("Navigate to SitesListViewModel");
                await navigationService.Navigate(typeof(SitesListViewModel));
                await navigationService.Close(this);
            }
            else
            {
                ShowToast(resources.labels.ViewModel.loginViewModel_ResourceMissingMsg);
            }
        }

        private void TrackOfflineEvent()
        {
            this.TrackEvent("Logued user", new System.Collections.Generic.Dictionary<string, string>
            {
                { "Online", "False" }
            });
        }

        private void StartApplicationOfflineCleanUp()
        {
            StartApplicationOfflineCleanUp(string.Empty);
        }

        /// <summary>
        /// An empty message skips the toast; the success path calls it that way.
        /// </summary>
        private void StartApplicationOfflineCleanUp(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                ShowToast(message);
            }
            HideProgressMessage();
            UserPinCode = string.Empty;
        }
    }
}
