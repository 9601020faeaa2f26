/*
 * Runs sign-in. LoginExecute probes the API, then either offers offline mode through the PIN
 * screen or signs in online. Online sign-in either refreshes a stored IDMS refresh token or runs
 * an interactive OAuth flow, whose callbacks LoginReception and ErrorReception carry the work on.
 * Both online paths fetch IDMS user info into IDMSId, userMail and isInternal, and
 * StartApplicationOnline then loads the server profile, checks its status and reconciles the
 * stored app user. With one profile it fetches the web user and downloads data; with several it
 * hands off to user selection. loginInProgress blocks re-entry, and ResetViewModel clears the
 * per-attempt refreshToken and ResetPinNeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Acr.UserDialogs;
using Microsoft.AppCenter.Analytics;
using MvvmCross.Commands;
using MvvmCross.Logging;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.extensions;
using dorvefen.crossplatform.core.Idms;
using dorvefen.crossplatform.core.Interfaces.Application;
using dorvefen.crossplatform.core.Interfaces.Customers;
using dorvefen.crossplatform.core.Interfaces.Idms;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.Users;
using dorvefen.crossplatform.viewmodels;
using dorvefen.crossplatform.viewmodels.Identification;
using dorvefen.crossplatform.viewmodels.Helpers.Authenticators;
using dorvefen.crossplatform.viewmodels.Interfaces;
using Xamarin.Auth;
using Xamarin.Essentials;
using dorvefen.resources.labels;
using dorvefen.viewmodels.sites;
using dorvefen.crossplatform.viewmodels.Event;

namespace dorvefen.viewmodels.Identification
{
    public class LoginViewModel : BaseIdentityViewModel
    {
        /// <summary>
        /// Captured once when the type is initialized, then shown while the token exchange and
        /// profile loading run.
        /// </summary>
        private static readonly string loadingSettingsMsg = ViewModel.loginViewModel_ConnectionMsg;
        private readonly IUsersService usersService;
        private readonly IIdmsService idmsService;
        private readonly IApplicationHelper applicationHelper;
        private readonly crossplatform.viewmodels.Interfaces.IAuthService authService;
        /// <summary>
        /// Filled by a successful IDMS user-info call; StartApplicationOnline uses IDMSId for
        /// internal users and userMail for the rest as the stored login.
        /// </summary>
        private string userMail;
        private bool isInternal;
        /// <summary>
        /// Re-entry guard for LoginExecute. It covers only the probe-and-dispatch phase, because
        /// the interactive flow finishes later in LoginReception, after this flag has been cleared.
        /// </summary>
        private bool loginInProgress;
        private string idmsId;
        private bool resetPinNeeded;
        /// <summary>
        /// Refresh token from the latest interactive sign-in. It is preferred over the saved token
        /// when LoguedUser is rebuilt, and ResetViewModel clears it so a later attempt does not
        /// pick it up.
        /// </summary>
        private string refreshToken;

        /// <summary>
        /// When true, online login skips the stored refresh token, goes interactive and ends on the
        /// set-PIN screen; ResetViewModel sets it back to false.
        /// </summary>
        public bool ResetPinNeeded
        {
            get
            {
                return resetPinNeeded;
            }

            set
            {
                resetPinNeeded = value;
                RaisePropertyChanged(() => ResetPinNeeded);
            }
        }

        public string IDMSId
        {
            get
            {
                return idmsId;
            }

            set
            {
                idmsId = value;
                RaisePropertyChanged(() => IDMSId);
            }
        }

        /// <summary>
        /// Shows the connect label when no refresh token is stored and the continue label
        /// otherwise; SwitchUserExecute raises its change after clearing the token.
        /// </summary>
        public string LoginButtonLabel
        {
            get
            {
                if (string.IsNullOrWhiteSpace(LoguedUser.IdmsRefreshToken))
                {
                    return ViewModel.loginViewModel_Connection;
                }

                return ViewModel.loginViewModel_Continue;
            }
        }

        public string UserLogin
        {
            get
            {
                return LoguedUser.Login;
            }
        }

        /// <summary>
        /// True when a refresh token is stored, not when a session is live; ViewCreated uses it to
        /// start login automatically.
        /// </summary>
        public bool IsUserConnected
        {
            get
            {
                return !string.IsNullOrWhiteSpace(LoguedUser.IdmsRefreshToken);
            }
        }

        public string LblResetPin
        {
            get
            {
                return ViewModel.loginViewModel_ResetPin;
            }
        }

        public string LblTitleLogin
        {
            get
            {
                return ViewModel.loginViewModel_Title;
            }
        }

        public string TitleLoginOverview
        {
            get
            {
                return ViewModel.loginViewModel_TitleOverView;
            }
        }

        public string SwitchUserLbl
        {
            get
            {
                return ViewModel.loginViewModel_SwitchUser;
            }
        }

        /// <summary>
        /// Cleared only when ViewCreated starts login itself, so the automatic attempt runs at most
        /// once per instance.
        /// </summary>
        private bool isFirstLaunch = true;

        public LoginViewModel(IUsersService usersService, IIdmsService idmsService, IApplicationHelper applicationHelper, crossplatform.viewmodels.Interfaces.IAuthService authService)
        {
            this.usersService = usersService;
            this.idmsService = idmsService;
            this.applicationHelper = applicationHelper;
            this.authService = authService;
            LoginCommand = new MvxAsyncCommand(LoginExecute);
            SwitchUserCommand = new MvxAsyncCommand(SwitchUserExecute);
        }

        /// <summary>
        /// ResetViewModel here makes each start begin with no pending PIN reset and no leftover
        /// refresh token.
        /// </summary>
        public override async Task Initialize()
        {
            await base.Initialize();

            Logger.Info("App Start");
            ResetViewModel();
            this.TrackEvent("Start app");
        }

        public override void ViewCreated()
        {
            base.ViewCreated();
            // With a stored refresh token, login runs without user action on the first view
            // creation only; later creations wait for the button.
            if (isFirstLaunch && IsUserConnected)
            {
                isFirstLaunch = false;
                LoginCommand.Execute();
            }
        }

        public delegate void StartLoginEventHandler(object sender, StartLoginEventArgs e);

        public IMvxAsyncCommand LoginCommand { get; }

        public IMvxAsyncCommand SwitchUserCommand { get; }

        /// <summary>
        /// Completion callback registered by InteractiveOnlineLogin. It is async void because it is
        /// an event handler, so no caller awaits its outcome and each exit path reports failure
        /// itself.
        /// </summary>
        public async void LoginReception(object sender, AuthenticatorCompletedEventArgs authResult)
        {
            // Detaching first keeps repeated attempts from stacking handlers on the same
            // authenticator.
            ClearLoginEvent(sender);

            if (authResult?.Account == null)
            {
                OnlineLoginFailed();
                return;
            }

            // The access token is used as is, with no refresh, and StartApplicationOnline receives
            // it so that an Unknown profile can be bound to this IDMS id.
            if (IsAccountValid(authResult.Account) && authResult.IsAuthenticated)
            {
                //Get token info from Xamarin.auth stored info
                var accessToken = authResult.Account.Properties["access_token"];
                // Kept so that SingleProfileUserLogin or MultiProfileUserLogin can store it in
                // LoguedUser later in this attempt.
                refreshToken = authResult.Account.Properties["refresh_token"];

                if (await OnlineLogin(accessToken, false))
                {
                    await StartApplicationOnline(accessToken);
                }
                else
                {
                    OnlineLoginFailed();
                }
            }
            else
            {
                OnlineLoginFailed();
            }
        }

        public void ErrorReception(object sender, object e)
        {
            ClearLoginEvent(sender);
            OnlineLoginFailed();
            Logger.Error("Idms login error");
        }

        private void ClearLoginEvent(object sender)
        {
            // Unsubscribing works only when the sender is the custom authenticator; any other
            // sender is ignored.
            if (!(sender is CustomOAuth2Authenticator authenticator))
            {
                return;
            }

            try
            {
                authenticator.Completed -= LoginReception;
                authenticator.Error -= ErrorReception;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to remove auth event");
                crossplatform.core.extensions.Tracking.Error.Track(crossplatform.core.extensions.Tracking.Error.Create(ex));
            }
        }

        /// <summary>
        /// Clearing the token first makes IsUserConnected false and sends LoginExecute down the
        /// interactive path, so a different account can sign in.
        /// </summary>
        private async Task SwitchUserExecute()
        {
            ClearCurrentUserRefreshToken();
            await RaisePropertyChanged(() => IsUserConnected);
            await RaisePropertyChanged(() => LoginButtonLabel);

            await LoginExecute();
        }

        private async Task LoginExecute()
        {
            // A second tap while an attempt is running is ignored.
            if (loginInProgress)
            {
                return;
            }

            loginInProgress = true;
            ShowProgressMessage(ViewModel.loginViewModel_PleaseWaitMsg);

            // CheckApi has three outcomes: null leads to the unavailable prompt, false to the
            // too-slow prompt, and true to a direct online login. It runs on the thread pool so
            // the caller's thread stays free.
            bool? isNetworkReachable = null;

            await Task.Run(() =>
            {
                isNetworkReachable = identityService.CheckApi();
            });

            if (isNetworkReachable.HasValue)
            {
                await OnlineLogin(isNetworkReachable);
            }
            else
            {
                await OfflineLogin(ViewModel.loginViewModel_UnavailableTitleMsg);
            }

            // Reached as soon as the interactive flow has been started, not when it finishes;
            // LoginReception shows its own progress message again.
            HideProgressMessage();
            loginInProgress = false;
        }

        /// <summary>
        /// Returns the user's answer. On yes it opens the PIN screen for offline use and resets
        /// per-attempt state; on no it does nothing and lets the caller decide.
        /// </summary>
        private async Task<bool> OfflineLogin(string dialogTitle)
        {
            var result = await ShowConfirm(ViewModel.loginViewModel_OffLineModeMsg, dialogTitle, ViewModel.loginViewModel_YesMsg, ViewModel.loginViewModel_NoMsg);
            if (result)
            {
                Logger.Info("Navigate to PinCodeViewModel : Offline Login");
                await navigationService.Navigate<PinCodeViewModel>();
                ResetViewModel();
            }

            return result;
        }

        /// <summary>
        /// Only called with a non-null value. On a slow network the user may still choose offline
        /// mode; declining falls back to a normal online login.
        /// </summary>
        private async Task OnlineLogin(bool? isNetworkReachable)
        {
            if (isNetworkReachable.Value)
            {
                await OnlineLogin();
            }
            else
            {
                var result = await OfflineLogin(ViewModel.loginViewModel_TooSlowTitleMsg);
                if (!result)
                {
                    await OnlineLogin();
                }
            }
        }

        /// <summary>
        /// Prefers a silent refresh with the stored token. Any refresh or user-info failure clears
        /// that token before going interactive, so later runs do not retry it.
        /// </summary>
        private async Task OnlineLogin()
        {
            if (ResetPinNeeded || string.IsNullOrEmpty(LoguedUser.IdmsRefreshToken))
            {
                InteractiveOnlineLogin();
            }
            else
            {
                if (await OnlineLogin(LoguedUser.IdmsRefreshToken, true))
                {
                    await StartApplicationOnline();
                }
                else
                {
                    ClearCurrentUserRefreshToken();
                    InteractiveOnlineLogin();
                }
            }
        }

        /// <summary>
        /// Returns true only when user info comes back with a non-blank UserId. With
        /// refreshTokenNeeded the input is a refresh token that is exchanged first; otherwise it is
        /// already an access token. On success it also sets IDMSId, userMail and isInternal.
        /// </summary>
        private async Task<bool> OnlineLogin(string idmsAccessToken, bool refreshTokenNeeded)
        {
            await Task.Run(async () =>
            {
                await Task.Delay(500);
            });
            
            ShowProgressMessage(loadingSettingsMsg);

            string idmsToken;
            if (refreshTokenNeeded)
            {
                // executing the refresh token process
                idmsToken = await idmsService.RefreshIdmsToken(idmsAccessToken);
            }
            else
            {
                idmsToken = idmsAccessToken;
            }

            UserInfoResponse userInfo = await idmsService.GetUserInfo(idmsToken);

            if (userInfo != null && !string.IsNullOrWhiteSpace(userInfo.UserId))
            {
                IDMSId = userInfo.IdmsFederatedId;
                userMail = userInfo.Email;
                isInternal = userInfo.IsInternal;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Persisting null makes IsUserConnected false and makes OnlineLogin choose the interactive
        /// path next time.
        /// </summary>
        private void ClearCurrentUserRefreshToken()
        {
            var user = LoguedUser;
            user.IdmsRefreshToken = null;
            settingsService.SetLoguedUser(user);
        }

        private void InteractiveOnlineLogin()
        {
            authService.Authenticate(LoginReception, ErrorReception);
        }

        /// <summary>
        /// Fire-and-forget: the toast appears about one second later on a background task, after
        /// the progress message is gone, and nothing awaits it.
        /// </summary>
        private void OnlineLoginFailed()
        {
            HideProgressMessage();
            this.TrackEvent("Failed login user");
            Task.Run(async () =>
            {
                await Task.Delay(1000);
                ShowToast(ViewModel.loginViewModel_IncorrectAuthMsg);
                
            });
        }

        /// <summary>
        /// Entry for the refresh-token path; the empty token keeps GetLoginProfile from binding the
        /// IDMS id.
        /// </summary>
        private async Task StartApplicationOnline()
        {
            string accessToken = "";
            await StartApplicationOnline(accessToken);
        }

        /// <summary>
        /// Each early exit hides progress and resets the view model, leaving the user on this
        /// screen. Status errors are judged after any bind-and-retry in GetLoginProfile, and the
        /// data-deletion check comes before any stored settings are touched.
        /// </summary>
        private async Task StartApplicationOnline(string accessToken)
        {
            ShowProgressMessage(loadingSettingsMsg);

            // Get current user's site
            var profile = await GetLoginProfile(accessToken);
            if (profile == null)
            {
                ShowLoginOrConnectivityError();
                ResetViewModelAndExit();
                return;
            }

            if (await IsErrorsInProfileStatus(profile)) { 
                ResetViewModelAndExit();
                return;
            }

            if (profile.Profils == null || !profile.Profils.Any())
            {
                ShowLoginOrConnectivityError();
                ResetViewModelAndExit();
                return;
            }

            // Check if data should be deleted...
            if (IsDataDeletionExecuted(profile))
            {
                ResetViewModelAndExit();
                return;
            }

            // This key selects both the stored app user and the saved user settings for this
            // sign-in.
            var userLogin = isInternal ? IDMSId : userMail;

            // Manage AppUser settings
            UpdateAppUser(userLogin, profile);

            // Zero profiles were rejected above, so the else branch handles two or more.
            if (profile.Profils.Count == 1)
            {
                await SingleProfileUserLogin(userLogin, profile);
            }
            else
            {
                MultiProfileUserLogin(userLogin);
            }
            HideProgressMessage();
            ResetViewModel();
        }

        /// <summary>
        /// Logs in by IDMSId. If the server answers Unknown and an access token is available, it
        /// binds the IDMS id to a customer and logs in again, returning that second result whatever
        /// its status.
        /// </summary>
        private async Task<ProfileModel> GetLoginProfile(string accessToken)
        {
            var profile = await identityService.Login(IDMSId);

            //check if the IDMSId is not already present
            if (profile != null && await CheckBindIDMSIdIfNeed(accessToken, profile.LoginStatus))
            {
                // Get current user's site
                profile = await identityService.Login(IDMSId);
            }

            return profile;
        }

        /// <summary>
        /// Unknown shows a no-profile dialog; Disabled also deletes mobile data before its dialog;
        /// any other status passes as no error.
        /// </summary>
        private async Task<bool> IsErrorsInProfileStatus(ProfileModel profile) {

            bool isError = false;
            switch (profile.LoginStatus)
            {
                case LoginStatus.Unknown:
                    await ShowDialogAndHideWaiting(ViewModel.loginViewModel_NoProfileFound, 
                                                   ViewModel.loginViewModel_NoProfileFoundMessage);
                    isError = true;
                    break;
                case LoginStatus.Disabled:
                    applicationHelper.DeleteMobileData();
                    await ShowDialogAndHideWaiting(ViewModel.loginViewModel_AccountInactivateTitleMsg, ViewModel.loginViewModel_AccountInactivateMsg);
                    isError = true;
                    break;
            }
            return isError;

        }

        private async Task<bool> CheckBindIDMSIdIfNeed(string accessToken, LoginStatus loginStatus)
        {
            // Binding needs both an access token, which only the interactive path supplies, and an
            // Unknown status; a true result makes the caller repeat the login.
            if (!string.IsNullOrEmpty(accessToken) && loginStatus == LoginStatus.Unknown)
            {
                await identityService.BindIDMSIdToCustomer(accessToken);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Raising all property changes refreshes bound labels such as LoginButtonLabel before the
        /// per-attempt state is cleared.
        /// </summary>
        private void ResetViewModelAndExit()
        {
            this.RaiseAllPropertiesChanged();
            HideProgressMessage();
            ResetViewModel();
        }

        /// <summary>
        /// Rebuilds LoguedUser from the saved entry for this login, with empty names and no rights;
        /// the saved Id, PIN, culture and audit types carry over. When refreshToken is empty, the
        /// saved refresh token is kept.
        /// </summary>
        private void MultiProfileUserLogin(string userLogin)
        {
            LoguedUserSettings loginUserSaved = settingsService.GetUser(userLogin);
            LoguedUser = new LoguedUserSettings
            {
                Id = loginUserSaved.Id, // Use saved Id instead of -1
                Login = userLogin,
                IDMSId = IDMSId,
                IdmsRefreshToken = string.IsNullOrEmpty(refreshToken) ? loginUserSaved.IdmsRefreshToken : refreshToken,
                FirstName = "",
                LastName = "",
                Email = userMail,
                UnlockMobileSupportMode = true,
                Rights = new List<string>(),
                WebTokenEndValidity = DateTime.Now.AddDays(1),
                PinCode = loginUserSaved.PinCode,
                Culture = loginUserSaved.Culture,

                // Restore Audit types to avoid error in data transform
                AuditTypes = loginUserSaved.AuditTypes,
            };

            // A blank PIN or a requested reset sends the user to set a PIN first; otherwise the
            // next screen is user selection.
            if ((LoguedUser != null && string.IsNullOrWhiteSpace(LoguedUser.PinCode)) || ResetPinNeeded)
            {
                Logger.Info("Navigate to PinCodeViewModel : OnLine login + set or reset pin code");
                navigationService.Navigate<SetPinViewModel>();
            }
            else
            {
                Logger.Info("Navigate to UserSelectionViewModel : OnLine login");

                navigationService.Navigate<UserSelectionViewModel>();
            }
        }

        /// <summary>
        /// Builds LoguedUser from the single profile's customer id and the saved settings, then
        /// overlays the web user's details and persists the result. It then records the server
        /// country id, checks audits and downloads data before navigating. Any failure returns
        /// early with no navigation, and StartApplicationOnline then hides progress and resets.
        /// </summary>
        private async Task SingleProfileUserLogin(string userLogin, ProfileModel profiles)
        {
            // Currently invoked when only one profile is defined
            ProfileItemModel profile = profiles.Profils.First();
            LoguedUserSettings userSaved = settingsService.GetUser(userLogin);

            LoguedUser = new LoguedUserSettings
            {
                Id = profile.CustomerId,
                Login = userLogin,
                IDMSId = IDMSId,
                IdmsRefreshToken = string.IsNullOrEmpty(refreshToken) ? userSaved.IdmsRefreshToken : refreshToken,
                Rights = new List<string>(),
                WebTokenEndValidity = DateTime.Now.AddDays(1),
                PinCode = userSaved.PinCode,
                Culture = userSaved.Culture,

                // Restore Audit types to avoid error in data transform
                AuditTypes = userSaved.AuditTypes,
            };

            UserModel webUser = await usersService.GetUser();
            if (webUser == null)
            {
                ShowLoginOrConnectivityError();
                return;
            }

            LoguedUser.Cultures = webUser.Cultures;
            // Fall back to the web user's culture when no culture is saved
            LoguedUser.Culture = string.IsNullOrWhiteSpace(LoguedUser.Culture) ? webUser.UserCulture : LoguedUser.Culture;
            LoguedUser.Email = webUser.Email;
            LoguedUser.FirstName = webUser.FirstName;
            LoguedUser.LastName = webUser.LastName;
            LoguedUser.Rights = webUser.Rights;
            LoguedUser.UnlockMobileSupportMode = webUser.UnlockMobileSupportMode;
            LoguedUser.CountryId = webUser.CountryId;
            LoguedUser.PinCode = userSaved.PinCode;
            LoguedUser.Role = profile.RokeKey;
            LoguedUser.IDMSId = IDMSId;
            LoguedUser.AuditTypes = webUser.AuditTypes;

            // Persisted before the audit check and data download, so it is stored even if those
            // stop early.
            settingsService.SetLoguedUser(LoguedUser);

            // The server country id goes to the stored country of the profile, as UserSelection does.
            var appUser = settingsService.GetAppUser(userLogin);
            // First cannot miss here: UpdateAppUser ran just before with this same profile and
            // added its country if it was absent.
            appUser.Countries.First(c => c.Code == profile.CountryName).Id = webUser.CountryId;
            settingsService.SetAppUser(appUser);

            // Checks if at least one audit type available (SITE or SP)
            // If there is no audit type, an error message is displayed and no data synchro is executed
            if (!HasAvailableAudit())
            {
                TranslateShowToast("mobile.view.login.NoAuditAvailable");
                return;
            }

            // A failed download returns without navigating or tracking the login.
            var dataSynchronized = await DownloadDatas();
            if (!dataSynchronized)
            {
                return;
            }

            this.TrackEvent("Logued user", new Dictionary<string, string> { { "Online", "True" } });

            if ((LoguedUser != null && string.IsNullOrWhiteSpace(LoguedUser.PinCode)) || ResetPinNeeded)
            {
                Logger.Info("Navigate to SetPinViewModel : OnLine login + Set or reset pin code");
                await navigationService.Navigate<SetPinViewModel>();
            }
            else
            {
                Logger.Info("Navigate to SitesListViewModel : OnLine login");
                await navigationService.Navigate<SitesListViewModel>();
            }
        }

        /// <summary>
        /// Deletes local mobile data when the profile asks for it; a true result stops the login.
        /// </summary>
        private bool IsDataDeletionExecuted(ProfileModel profiles)
        {
            if (profiles.DeleteMobileData)
            {
                applicationHelper.DeleteMobileData();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reconciles the stored app user with the server profiles: it adds missing countries and
        /// roles, removes any country or role that no profile lists, then saves.
        /// </summary>
        private void UpdateAppUser(string userName, ProfileModel profiles)
        {
            var appUser = settingsService.GetAppUser(userName);
            // A missing entry, or one without a login, is replaced by a fresh one keyed by
            // userName.
            if (appUser == null || string.IsNullOrWhiteSpace(appUser.Login))
            {
                appUser = new AppUserModel
                {
                    Login = userName,
                    Countries = new List<Country>()
                };
            }
            else if (appUser.Countries == null)
            {
                appUser.Countries = new List<Country>();
            }

            foreach (var profile in profiles.Profils)
            {
                if (appUser.Countries.Any(c => c.Code == profile.CountryName))
                {
                    var userCountry = appUser.Countries.First(c => c.Code == profile.CountryName);
                    // When adding, a role within a country is matched by customer id only.
                    if (!userCountry.Roles.Any(r => r.IdUser == profile.CustomerId))
                    {
                        // Add Role for an existing country
                        var role = new Role
                        {
                            Code = profile.RokeKey,
                            IdUser = profile.CustomerId
                        };
                        appUser.Countries.First(c => c.Code == profile.CountryName).Roles.Add(role);
                    }
                }
                else
                {
                    // Add Country & Role
                    appUser.Countries.Add(new Country
                    {
                        Code = profile.CountryName,
                        Roles = new List<Role>() {
                            new Role
                            {
                                Code = profile.RokeKey,
                                IdUser = profile.CustomerId
                            }
                        }
                    });
                }
            }
            
            // The index steps back after RemoveAt so the element moved into slot i is not skipped.
            // Example: with profiles FR/10/A only and stored countries FR(10/A, 11/B) and DE, DE
            // is removed and FR keeps only 10/A.
            for (int i = 0; i < appUser.Countries.Count; i++)
            {
                if (!profiles.Profils.Any(p => p.CountryName.Equals(appUser.Countries[i].Code)))
                {
                    appUser.Countries.RemoveAt(i);
                    --i;
                }
                else
                {
                    for (int j = 0; j < appUser.Countries[i].Roles.Count; j++)
                    {
                        // A stored role stays only if one profile matches its customer id, its
                        // country code and its role code.
                        if (!profiles.Profils.Any(p => p.CustomerId.Equals(appUser.Countries[i].Roles[j].IdUser) && p.CountryName.Equals(appUser.Countries[i].Code) && p.RokeKey.Equals(appUser.Countries[i].Roles[j].Code)))
                        {
                            appUser.Countries[i].Roles.RemoveAt(j);
                            --j;
                        }
                    }
                }
            }

            settingsService.SetAppUser(appUser);
        }

        private async Task ShowDialogAndHideWaiting(string title, string message)
        {
            HideProgressMessage();
            await ShowAlert(message, title, ViewModel.loginViewModel_OkMsg);
        }

        private void ResetViewModel()
        {
            ResetPinNeeded = false;
            refreshToken = null;
        }

        /// <summary>
        /// Guards the Properties lookups in LoginReception.
        /// </summary>
        private static bool IsAccountValid(Account account)
            => account != null && account.Properties != null;
    }


}
