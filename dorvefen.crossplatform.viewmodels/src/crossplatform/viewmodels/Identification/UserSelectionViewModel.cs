/*
 * Lets a user pick a country and then one of its roles, and sets up an online or offline session
 * from that choice. The bool parameter selects offline mode. In offline mode only countries and
 * roles with stored cultures are offered, and session data comes from the cached user and local
 * services. In online mode the chosen role's user is fetched from the server and data is
 * downloaded. The server values are then written back into the cached app user, and that cache is
 * what later offline logins filter on. Both paths end by navigating to the sites list and closing
 * this view model.
 */
using dorvefen.crossplatform.core.Interfaces.Customers;
using dorvefen.crossplatform.core.Users;
using dorvefen.resources.labels;
using dorvefen.viewmodels.sites;
using MvvmCross.Commands;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Logging;

namespace dorvefen.crossplatform.viewmodels.Identification
{
    public class UserSelectionViewModel : BaseIdentityViewModel<bool>
    {
        private readonly IUsersService userService;

        private RoleViewModel selectedRole;
        private Country selectedCountry;
        private AppUserModel appUser;
        private ObservableCollection<RoleViewModel> roleList;

        /// <summary>
        /// True means offline mode, taken from the navigation parameter of the base class.
        /// </summary>
        private bool isOffLine => parameter;

        public ObservableCollection<Country> CountryList { get; set; }
        public ObservableCollection<RoleViewModel> RoleList
        {
            get { return roleList; }
            set
            {
                roleList = value;
                RaisePropertyChanged(() => RoleList);

                // Replacing the list always selects its first role, or null when the list is
                // empty, so a stale role from another country is never kept.
                if (roleList != null)
                {
                    SelectedRole = roleList.FirstOrDefault();
                }
            }
        }

        public Country SelectedCountry
        {
            get { return selectedCountry; }
            set
            {
                selectedCountry = value;
                // Offline, roles without cultures are dropped because they cannot start an offline
                // session. Each remaining role is copied into a RoleViewModel, with its Code
                // stored as Id.
                RoleList = new ObservableCollection<RoleViewModel>(selectedCountry.Roles.Where(r => !isOffLine || r.Cultures != null).Select(role => new RoleViewModel(){ Id = role.Code,Cultures = role.Cultures , IdUser = role.IdUser, Rights = role.Rights, AuditTypes = role.AuditTypes }).OrderBy(r => r.Code));

                // An empty role list only shows a toast. SelectedRole is already null from the
                // RoleList setter, so the validate command stays disabled.
                if (!RoleList.Any())
                {
                    ShowToast(ViewModel.UserSelectionViewModel_NoRoleAvailable);
                }
                else
                {
                    SelectedRole = RoleList.First();
                }
                RaisePropertyChanged(() => SelectedCountry);
            }
        }

        public RoleViewModel SelectedRole
        {
            get { return selectedRole; }
            set
            {
                selectedRole = value;
                RaisePropertyChanged(() => SelectedRole);
                // Keeps the validate button's enabled state in step with the role choice.
                ValidSelectionCommand.RaiseCanExecuteChanged();
            }
        }

        public string PageSubTitle => ViewModel.UserSelectionViewModel_Title;

        public string LblCountry => ViewModel.UserSelectionViewModel_Country;

        public string LblRole => ViewModel.UserSelectionViewModel_Role;

        public string LblValidSelection => ViewModel.UserSelectionViewModel_ValidSelection;

        public string LabelDone => ViewModel.UserSelectionViewModel_LabelDone;

        public string PlaceHolderCountry => ViewModel.UserSelectionViewModel_PlaceHolderCountry;
        public string PlaceHolderRole => ViewModel.UserSelectionViewModel_PlaceHolderRole;

        public UserSelectionViewModel(IUsersService userService)
        {
            this.userService = userService;
            ValidSelectionCommand = new MvxAsyncCommand(ValidSelectionExecute, ValidSelectionCanExecute);
        }

        /// <summary>
        /// Loads the cached app user for the current login and builds the country list. It then
        /// preselects a country and role, preferring those of the previously logged user.
        /// </summary>
        public override Task Initialize()
        {
            PageTitle = this.PageSubTitle;
            appUser = settingsService.GetAppUser(LoguedUser.Login);

            // Offline, a country is listed only if at least one of its roles has cultures.
            // Countries are sorted by code.
            CountryList = new ObservableCollection<Country>(
                appUser.Countries.
                Where(c => !isOffLine || c.Roles.Any(r => r.Cultures != null))
                .OrderBy(c => c.Code));
                
            if (CountryList.Any())
            {
                // An id of zero is treated as no previous user, so the first country by code is
                // chosen.
                if (LoguedUser.Id != 0)
                {
                    // Searches every cached country, not just the filtered list, for a role whose
                    // IdUser matches the logged user.
                    var currentCountry = appUser.Countries.FirstOrDefault(c => c.Roles.Any(r => r.IdUser == LoguedUser.Id));
                                
                    if(currentCountry != null)
                    {
                        SelectedCountry = currentCountry;
                        // Overrides the first role picked by the SelectedCountry setter with the
                        // role of the previous user when it exists. For example, with roles A and
                        // B and a previous user id matching B, B is selected.
                        SelectedRole = roleList.FirstOrDefault(r => r.IdUser == LoguedUser.Id) ?? roleList.FirstOrDefault();
                    }
                    else
                    {
                        SelectedCountry = CountryList.First();
                    }
                }
                else
                {
                    SelectedCountry = CountryList.First();
                }
            }

            RaiseAllPropertiesChanged();
            return base.Initialize();
        }

        public IMvxCommand ValidSelectionCommand { get; set; }
        /// <summary>
        /// The IsWorking check ignores repeated taps while a session is being prepared.
        /// </summary>
        private async Task ValidSelectionExecute()
        {
            if(IsWorking)
            {
                return;
            }

            IsWorking = true;
            
            if (SelectedCountry == null || SelectedRole == null)
            {
                ShowToast(ViewModel.UserSelectionViewModel_NoRoleSelected);
                return;
            }

            ShowProgressMessage(LoadingRessourcesMsg);
                
            // Both branches end in navigation on success. Otherwise they show their own message
            // and return here, where the flags are reset.
            if (isOffLine)
            {
                await PrepareOfflineSession();
            }
            else
            {
                await PrepareOnlineSession();
            }

            IsWorking = false;
            HideProgressMessage();
        }

        /// <summary>
        /// Fetches the server user for the chosen role, stores its details as the logged user,
        /// checks audits and downloads data. Only then does it update the cached app user and
        /// navigate.
        /// </summary>
        private async Task PrepareOnlineSession()
        {
            // The chosen role's user id is stored before GetUser, so the saved logged user already
            // carries it when the web call is made.
            LoguedUser.Id = SelectedRole.IdUser;
            settingsService.SetLoguedUser(LoguedUser);

            var webUser = await userService.GetUser();
            if (webUser == null)
            {
                ShowLoginOrConnectivityError();
                return;
            }

            LoguedUser.Id = webUser.Id;
            // A culture that is already set is kept; the server culture is used only when none
            // exists.
            LoguedUser.Culture = string.IsNullOrWhiteSpace(LoguedUser.Culture) ? webUser.UserCulture : LoguedUser.Culture;
            LoguedUser.Cultures = webUser.Cultures;
            LoguedUser.Email = webUser.Email;
            LoguedUser.FirstName = webUser.FirstName;
            LoguedUser.LastName = webUser.LastName;
            LoguedUser.Rights = webUser.Rights;
            LoguedUser.UnlockMobileSupportMode = webUser.UnlockMobileSupportMode;
            LoguedUser.CountryId = webUser.CountryId;
            LoguedUser.Role = SelectedRole.Id;
            LoguedUser.AuditTypes = webUser.AuditTypes;

            settingsService.SetLoguedUser(LoguedUser);

            // Stops before any download when the user has no audit available.
            if(!HasAvailableAudit())
            {
                TranslateShowToast("mobile.view.login.NoAuditAvailable");
                return;
            }

            var dataSynchronized = await DownloadDatas(); 
            if (!dataSynchronized)
            {
                return;
            }

            // Copies the fresh rights, cultures and audit types into every cached role that
            // belongs to this user id. Non-null cultures are what make a role eligible for offline
            // use later.
            foreach (var country in appUser.Countries)
            {
                if(country.Roles.Any(r => r.IdUser == LoguedUser.Id))
                {
                    country.Roles.First(r => r.IdUser == LoguedUser.Id).Rights = LoguedUser.Rights;
                    country.Roles.First(r => r.IdUser == LoguedUser.Id).Cultures = LoguedUser.Cultures;
                    country.Roles.First(r => r.IdUser == LoguedUser.Id).AuditTypes = LoguedUser.AuditTypes;
                }
            }

            // Stores the server country id on the matching cached country, which the offline path
            // later reads as SelectedCountry.Id.
            if (appUser.Countries.Any(c => c.Code == SelectedCountry.Code))
            {
                appUser.Countries.First(c => c.Code == SelectedCountry.Code).Id = webUser.CountryId;
            }

            settingsService.SetAppUser(appUser);
            HideProgressMessage();
            IsWorking = false;
            Logger.Info("Navigate to SitesListViewModel, Online login");
            await navigationService.Navigate<SitesListViewModel>();
            await navigationService.Close(this);
        }

        /// <summary>
        /// Builds the offline user from the saved user for this login, overlaid with the chosen
        /// role and country. It refuses to continue unless the role has cultures and an audit is
        /// available.
        /// </summary>
        private async Task PrepareOfflineSession()
        {
            var userSaved = settingsService.GetUser(LoguedUser.Login);
                    
            userSaved.Id = SelectedRole.IdUser;
            userSaved.Login = appUser.Login;
            userSaved.CountryId = SelectedCountry.Id;
            // Null rights become an empty list, so later code does not have to handle a null
            // rights list.
            userSaved.Rights = SelectedRole.Rights ?? new System.Collections.Generic.List<string>();
            userSaved.Role = SelectedRole.Id;
            
            // The same resource-missing toast is shown whether the cultures are absent or no audit
            // is available.
            if (SelectedRole.Cultures != null && this.HasAvailableAudit())
            {
                userSaved.Cultures = SelectedRole.Cultures;
                userSaved.Culture = LoguedUser.Culture;
                userSaved.AuditTypes = SelectedRole.AuditTypes;
            }
            else
            {
                ShowToast(ViewModel.loginViewModel_ResourceMissingMsg);
                return;
            }

            LoguedUser = userSaved;

            await StartOfflineSession();
        }

        /// <summary>
        /// Loads the local expertise and label data off the UI thread and checks that every offline
        /// resource is ready before navigating.
        /// </summary>
        private async Task StartOfflineSession()
        {
            bool dataLoaded;
            try
            {
                dataLoaded = await Task.Run(() => {
                    expertiseLabelsService.LoadConnection();
                    expertiseService.LoadExpertise();

                    // The checks short-circuit in this order, so physicalQuantityService.Init runs
                    // only when the three earlier checks have passed.
                    return expertiseService.IsAvailable()
                        && expertiseLabelsService.IsAvailable()
                        && textService.IsAvailable(LoguedUser.Cultures)
                        && physicalQuantityService.Init();
                });
            }
            catch (Exception ex)
            {
                // Load failures are tracked with the current user's country id attached and then
                // treated as missing data.
                core.extensions.Tracking.Error.Track(core.extensions.Tracking.Error
                    .WithParameter(core.extensions.Tracking.Error.Create(ex), "CountryId", settingsService.GetCurrentLoguedUser()?.CountryId));

                dataLoaded = false;
            }

            if (dataLoaded)
            {
                Logger.Info("Navigate to SitesListViewModel, Offline login");
                await navigationService.Navigate<SitesListViewModel>();
                await navigationService.Close(this);
            }
            else
            {
                ShowToast(ViewModel.loginViewModel_ResourceMissingMsg);
            }
        }

        /// <summary>
        /// Both a role and a country must be chosen, and no session may be in preparation.
        /// </summary>
        private bool ValidSelectionCanExecute()
        {
            return SelectedRole!=null && SelectedCountry != null && !IsWorking;
        }
    }
}
