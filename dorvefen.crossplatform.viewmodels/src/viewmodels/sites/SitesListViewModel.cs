/*
 * Runs the screen that lists the sites stored on the device and their two-way synchronization with
 * a server. LoadSites rebuilds the Sites items from local storage and then refreshes the download
 * count from the server. A timer started in Initialize repeats that count refresh on the main
 * thread until StopTimer, which runs before opening a site, creating a temporary site or closing
 * the screen. SyncSitesCommand compares the server's sync list with the local sites, then
 * downloads new sites, deletes or locks stale ones and uploads sites marked for sync. Uploads wait
 * for the photo sync service: siteSynchroCache and the OnSiteSynchronized handler keep IsBusy and
 * the progress message up until each pending site's photos are sent.
 */
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Application;
using dorvefen.crossplatform.core.Constants;
using dorvefen.crossplatform.core.extensions.Customers;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Interfaces.Synchronization;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.core.Synchronization;
using dorvefen.crossplatform.core.Synchronization.Photo;
using dorvefen.crossplatform.viewmodels;
using dorvefen.crossplatform.viewmodels.Helpers;
using dorvefen.crossplatform.viewmodels.Sites.Parameters;
using dorvefen.viewmodels.Sites;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Xamarin.Essentials;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace dorvefen.viewmodels.sites
{
    public class SitesListViewModel : ExtendViewModel
    {
        private readonly ISiteSynchroService siteSynchroService;
        private readonly ISitesHelper sitesHelper;
        private readonly ISitesService sitesService;
        private readonly IDiagnosticsService diagnosticsService;
        private readonly ITemporarySitesService temporarySiteService;
        private readonly IPhotoSyncService photoSyncService;
        private readonly IMvxLog logger;

        /// <summary>
        /// Created by StartTimer and disposed by StopTimer; it is null while the timer is stopped.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Set by StartTimer and cleared by StopTimer; a tick loads counts only while it is true.
        /// </summary>
        private bool timerWork;

        /// <summary>
        /// True while LoadSites or LoadSyncCounts runs; timer ticks skip while it is set, so a tick
        /// does not start a second count load during one.
        /// </summary>
        private bool loadInProgress;

        private readonly WebAppSettingsModel settings;
        private bool isBusy;
        private int sitesToDownload;
        /// <summary>
        /// Computed at the end of each LoadSyncCounts that gets past the connection check.
        /// SyncSitesExecute reads it right after its own LoadSyncCounts call to decide whether
        /// there is anything to do.
        /// </summary>
        private bool hasSiteToSync;
        /// <summary>
        /// Previous connectivity state, used to detect a change to Internet; until the first event
        /// it holds the enum's default value.
        /// </summary>
        private Xamarin.Essentials.NetworkAccess lastKnownNetworkAccess;

        public ObservableCollection<SiteListItemViewModel> Sites { get; }
        public bool HaveNoSites => !Sites.Any();
        public bool CanCreateTemporarySite => LoguedUser.HasRight("mobile.sites.temporary.create");
        /// <summary>
        /// Counted from the items on each read, so a change to it must be raised after an item's
        /// flag or the list itself changes.
        /// </summary>
        public int SitesToUpload => Sites.Count(s => s.SiteIsWaitingForSynchro);

        /// <summary>
        /// The setter raises a change on every set, even when the value is the same.
        /// </summary>
        public int SitesToDownload
        {
            get => sitesToDownload;
            set
            {
                sitesToDownload = value;
                RaisePropertyChanged(() => SitesToDownload);
            }
        }

        /// <summary>
        /// True when the user's roles across all countries number more than one. For example, one
        /// country with two roles gives true, and so do two countries with one role each.
        /// </summary>
        public bool CanSwitchProfiles
        {
            get
            {
                var user = settingsService.GetAppUser(LoguedUser.Login);
                return user.Countries.SelectMany(c => c.Roles).Count() > 1;
            }
        }

        public bool IsBusy
        {
            get => isBusy;
            set => SetProperty(ref isBusy, value);
        }

        /// <summary>
        /// Maps the id of each site waiting to upload to true once its photo uploads are no longer
        /// queued. SyncSitesExecute fills it and OnSiteSynchronized updates it; while it holds
        /// entries the sync is still running and IsBusy stays true.
        /// </summary>
        readonly Dictionary<int, bool> siteSynchroCache = new Dictionary<int, bool>();

        public string LblNoSitesTitle => GetLabel("mobile.view.SitesListView.LblNoSitesTitle");
        public string LblNoSitesSubText => GetLabel("mobile.view.SitesListView.LblNoSitesSubText");
        public string LblAbout => GetLabel("mobile.view.SitesListView.LblAbout.menu.title");
        public string LblLogout => GetLabel("mobile.view.SitesListView.LblLogout.menu.title");
        public string LblTempSite => GetLabel("mobile.view.SitesListViewModel.LblAddTempSite.menu.title");
        public string LblMenu => GetLabel("mobile.view.LblMenu.menu.title");
        public string LblSwitchUser => GetLabel("mobile.view.LblSwitchUser.menu.title");
        public string LblSyncDrop => GetLabel("mobile.view.SitesListViewModel.dropzone.synchronize");
        public string LblBinDrop => GetLabel("mobile.view.SitesListViewModel.dropzone.delete");

        public SitesListViewModel(
            ISiteSynchroService siteSynchroService,
            ISitesService sitesService,
            IDiagnosticsService diagnosticsService,
            ISitesHelper sitesHelper,
            ITemporarySitesService temporarySiteService,
            IPhotoSyncService photoSyncService,
            IMvxLog logger)
        {
            this.siteSynchroService = siteSynchroService;
            this.sitesHelper = sitesHelper;
            this.sitesService = sitesService;
            this.diagnosticsService = diagnosticsService;
            this.temporarySiteService = temporarySiteService;
            this.photoSyncService = photoSyncService;
            this.logger = logger;
            Sites = new ObservableCollection<SiteListItemViewModel>();
            // Read once here; StartTimer takes the timer period from these settings.
            settings = settingsService.GetWebAppSettings();

            SyncSitesCommand = new MvxAsyncCommand(SyncSitesExecute);
            Logout = new MvxCommand(LogoutExecute);
            BackCommand = new MvxCommand(BackExecute);
            ShowAboutScreenCommand = new MvxCommand(ShowAboutScreenExecute);
            ShowMenuCommand = new MvxAsyncCommand(ShowMenuExecute);
            ChangeSynchronizationStateCommand = new MvxCommand<SiteListItemViewModel>(ChangeSynchronizationStateExecute);
            DeleteSiteCommand = new MvxAsyncCommand<SiteListItemViewModel>(DeleteSiteExecute);
            ShowSiteDetailCommand = new MvxAsyncCommand<SiteListItemViewModel>(ShowSiteDetailExecute);
            ShowSiteOptionsCommand = new MvxAsyncCommand<SiteListItemViewModel>(ShowSiteOptionsExecute);

            // Removed again in BackExecute, which LogoutExecute and the switch-user menu choice
            // also reach.
            Connectivity.ConnectivityChanged += OnConnectivityChanged;
        }

        /// <summary>
        /// The timer is created when none runs, so once after each StopTimer. Its first tick fires
        /// immediately and it then repeats at the period given by SitesListTimerSyncCount. Later
        /// calls only set timerWork again.
        /// </summary>
        private void StartTimer()
        {
            timerWork = true;
            if (timer == null)
            {
                timer = new Timer(() => ReloadSyncCount(), null, 0, settings.SitesListTimerSyncCount);
            }
        }

        /// <summary>
        /// Timer callback, called on the timer's thread on every tick.
        /// </summary>
        private void ReloadSyncCount()
        {
            if (!loadInProgress && timerWork)
            {
#pragma warning disable CS4014
                // Runs LoadSyncCounts on the main thread, where the rest of this state is changed.
                // The task is not awaited, so the callback returns at once and the sync list it
                // loads is discarded.
                MainThread.InvokeOnMainThreadAsync(LoadSyncCounts);
#pragma warning restore CS4014
            }
        }

        /// <summary>
        /// Clears timerWork before disposing, so a tick that is already pending sees the flag and
        /// does nothing; the next StartTimer creates a new timer.
        /// </summary>
        public void StopTimer()
        {
            timerWork = false;
            timer?.Dispose();
            timer = null;
        }

        public IMvxCommand Logout { get; }
        public IMvxCommand BackCommand { get; }
        public IMvxAsyncCommand SyncSitesCommand { get;}

        /// <summary>
        /// Builds a new command on each read. The temporary site is created locally first, so the
        /// detail screen opens it by id with isCreation set; the timer is stopped while that screen
        /// is shown.
        /// </summary>
        public IMvxAsyncCommand CreateTemporarySite
        {
            get
            {
                return new MvxAsyncCommand(async () =>
                {
                    var newSiteId = sitesHelper.CreateTemporarySite();
                    StopTimer();
                    Logger.Info($"Navigate to {nameof(SiteDetailViewModel)} Create site : {newSiteId}");

                    this.TrackEvent("Create temporary site");
                    await navigationService.Navigate<SiteDetailViewModel,SiteDetailParameter>(new SiteDetailParameter()
                    {
                        siteId = newSiteId,
                        isCreation = true
                    });
                });
            }
        }

        public IMvxAsyncCommand<SiteListItemViewModel> ShowSiteDetailCommand { get; }
        public IMvxAsyncCommand ShowMenuCommand { get;}
        public IMvxCommand ShowAboutScreenCommand { get; }
        public IMvxCommand<SiteListItemViewModel> ChangeSynchronizationStateCommand { get; }

        public IMvxAsyncCommand<SiteListItemViewModel> DeleteSiteCommand { get; }
        public IMvxAsyncCommand<SiteListItemViewModel> ShowSiteOptionsCommand { get;}

        /// <summary>
        /// Starts the count timer, then resets and starts the photo sync service.
        /// </summary>
        public override async Task Initialize()
        {
            await base.Initialize();
            StartTimer();
            PageTitle = GetLabel("mobile.sitelist.pageTitle");
            photoSyncService.ResetAll();
            photoSyncService.Start();
        }

        /// <summary>
        /// Rebuilds all items from local storage, then refreshes the download count and restarts
        /// the timer, which a navigation away may have stopped.
        /// </summary>
        public async Task LoadSites()
        {
            // Keeps timer ticks out while the list is rebuilt; it is cleared before
            // LoadSyncCounts, which sets it again itself.
            loadInProgress = true;
            Sites.Clear();
            PageTitle = GetLabel("mobile.sitelist.pageTitle");
            RaisePropertyChanged(nameof(LblNoSitesSubText));
            RaisePropertyChanged(nameof(LblNoSitesTitle));
            var siteList = sitesService.GetSitesList(LoguedUser.Id);

            foreach (var site in siteList)
            {
                var diagnostic = diagnosticsService.GetBySite(site.Id);

                string filePath;
                bool isDefaultImage;
                // Falls back to the bundled camera image when the diagnostic has no image name or
                // the file is not in storage; isDefaultImage tells the item which case applies.
                if (!string.IsNullOrWhiteSpace(diagnostic.LocalImageName) && storageService.Exists(diagnostic.LocalImageName))
                {
                    filePath = diagnostic.LocalImageName;
                    isDefaultImage = false;
                }
                else
                {
                    filePath = "Ressources/images/camera.png";
                    isDefaultImage = true;
                }

                // Each item is built through the IoC container so its own dependencies are
                // injected, then filled by Init.
                var siteVM = Mvx.IoCProvider.IoCConstruct<SiteListItemViewModel>();
                siteVM.Init(site, (DiagnosticState)diagnostic.DiagnosticState, storageService.NativePath(filePath), isDefaultImage);
                Sites.Add(siteVM);
            }

            // Both values are derived from Sites, so their changes are raised once after the loop.
            RaisePropertyChanged(nameof(SitesToUpload));
            RaisePropertyChanged(nameof(HaveNoSites));
            loadInProgress = false;
            await LoadSyncCounts();
            StartTimer();
        }

        /// <summary>
        /// Returns null when the server connection check fails. Otherwise it returns the server's
        /// sync list, which may be empty.
        /// </summary>
        private async Task<List<SynchroSiteModel>> LoadSyncCounts()
        {
            // Set for the whole call so timer ticks skip while the server is queried.
            loadInProgress = true;
            List<SynchroSiteModel> result = null;

            if (!await IsServerConnectionValid())
            {
                loadInProgress = false;
                return result;
            }

            // A null result is passed back as is; SyncSitesExecute treats null the same as a
            // failed connection check.
            result = await siteSynchroService.GetSiteSynchro();

            if (result != null)
            {
                // For example, 5 server entries that are not FOR_DELETION, of which 3 already
                // exist locally, give SitesToDownload = 2; an empty list gives 0. A null result
                // leaves the previous value in place.
                var synchroIds = result.Where(o => o.SyncSiteStatus != (int)SyncSiteStatus.ForDeletion).Select(e => e.Id);
                SitesToDownload = synchroIds.Count() - sitesService.CountSitesWithSynchros(synchroIds);
            }

            // Uses the current item count and the download count as they stand, so after a null
            // result this test reuses the previous download count.
            hasSiteToSync = SitesToUpload > 0 || SitesToDownload > 0;
            loadInProgress = false;
            return result;
        }

        /// <summary>
        /// Runs a full synchronization. IsBusy is set for the run and cleared on each early exit.
        /// When photo uploads are still pending at the end, it stays set until OnSiteSynchronized
        /// finishes the uploads.
        /// </summary>
        private async Task SyncSitesExecute()
        {
            // A second tap while a sync runs does nothing.
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;

            // First, load the server's data
            var listSynchros = await LoadSyncCounts();
            // Null means the connection check or the server call failed; an empty list still
            // continues.
            if (listSynchros == null)
            {
                ShowLoginOrConnectivityError();
                IsBusy = false;
                return;
            }

            // Then, load local data
            var siteList = sitesService.GetSitesList(LoguedUser.Id);

            this.TrackEvent("Sync sites");

            // Load temporary sites that are true and correct (if null, it means the server had an error we couldn't handle)
            var availableTempSiteCodes = await temporarySiteService
                .GetTemporarySitesNotLinkedToBFOAccount(siteList
                    .Where(o => o.IsTemporarySite() && o.AlreadyUploaded)
                    .Select(o => o.TemporaryCode)
                    .ToList());
            if (availableTempSiteCodes == null)
            {
                ShowLoginOrConnectivityError();
                IsBusy = false;
                return;
            }

            // FOR_DELETION entries are left out, so a site whose entry is marked for deletion is deleted.
            var synchroIds = listSynchros.Where(o => o.SyncSiteStatus != (int)SyncSiteStatus.ForDeletion).Select(e => e.Id).ToList();
            var sitesToDelete = new List<Site>();
            var sitesToLock = new List<Site>();
            // Filter sites to lock/delete
            foreach (var site in siteList)
            {
                // The site is temporary and no longer attached to this device
                if (site.IsTemporarySite() && !site.IsLocked && site.AlreadyUploaded && !availableTempSiteCodes.Contains(site.TemporaryCode))
                {
                    // Lock temporary sites that lost their base, so they can no longer be modified
                    sitesToLock.Add(site);
                }
                // Site isn't in the list of new synchronizations, anymore, nor does it have anything to sync, so we can delete it 
                else if (!site.IsTemporarySite() && !synchroIds.Contains(site.SyncSiteId.Value) && site.SiteStatus != (int)SiteStatus.WaitForSynchro)
                {
                    // A site is deleted only when it is not temporary, its sync id is not among
                    // the kept server ids, and it is not waiting for sync. For example, a site
                    // whose server entry became FOR_DELETION but that the user marked for sync is
                    // kept. Temporary sites are never deleted here.
                    sitesToDelete.Add(site);
                }
            }

            //Check if there is nothing to sync
            if (!hasSiteToSync && !sitesToDelete.Any() && !sitesToLock.Any())
            {
                // Nothing to download, upload, delete or lock, so the run ends with a toast and no
                // confirmation.
                TranslateShowToast("mobile.siteslist.syncsites.noSiteToSync");
                IsBusy = false;
                return;
            }

            //Ask confirm to sync if there is something to sync
            var askResult = await ShowConfirm(GetLabel("mobile.siteslist.syncsites.ask.message"),
                                              GetLabel("mobile.siteslist.syncsites.ask.Title"),
                                              GetLabel("mobile.siteslist.syncsites.ask.ok"),
                                              GetLabel("mobile.siteslist.syncsites.ask.cancel"));
            // Cancelling ends the run before any download, delete, lock or upload.
            if (!askResult)
            {
                IsBusy = false;
                return;
            }

            // The delete and lock lists were built from siteList, which was read before the
            // downloads, so sites downloaded now are never in them.
            TranslateShowProgressMessage("mobile.siteslist.syncsites.start");
            //Launch downloading of data from server
            var sitesDownloadedCount = 0;
            // The same non-deletion entries used for synchroIds; DownloadSites skips each one
            // whose id already belongs to a local site.
            var toDownloadSites = listSynchros.Where(o => o.SyncSiteStatus != (int)SyncSiteStatus.ForDeletion);
            if (toDownloadSites.Any())
            {
                sitesDownloadedCount = await DownloadSites(toDownloadSites, siteList);
            }

            //Launch deleting of sites
            if (sitesToDelete.Any())
            {
                await DeleteSites(sitesToDelete);
            }

            if (sitesToLock.Any())
            {
                await LockSites(sitesToLock);
            }

            //Launch uploading of sites
            var sitesToUpload = sitesService.GetSitesToUpload(LoguedUser.Id);
            // The upload list is read again here, after the downloads, deletes and locks have run.
            if (sitesToUpload.Any())
            {
                // Each site's photo uploads are moved to high priority. The cache value is true
                // when no photo upload is still queued for that site. Dictionary.Add throws if the
                // id is already a key, so the cache must be empty when this loop starts. The
                // handler is subscribed first, so a site whose last photo finishes during the
                // checks is still reported.
                photoSyncService.UploadSiteSynchronized += OnSiteSynchronized;
                foreach(var site in sitesToUpload)
                {
                    photoSyncService.UpdatePriorityBySiteId(site.Id, SyncAction.Upload, SyncPriority.High);
                    siteSynchroCache.Add(site.Id, !photoSyncService.AnyQueueItemForSite(site.Id, SyncAction.Upload));
                }
                // At least one site still has queued photo uploads, so the run stays open and
                // OnSiteSynchronized uploads every cached site once the last one reports.
                if (siteSynchroCache.Any(i => !i.Value))
                {
                    // Upload each site once it's synchronized
                    var message = ConstructCachedSiteProgressMessage();
                    ShowProgressMessage(message);
                } 
                else
                {
                    // Everything is already synchronized, so we can upload immediately
                    photoSyncService.UploadSiteSynchronized -= OnSiteSynchronized;
                    // Uploading and then emptying the cache lets the check below end the run.
                    await UploadSites(sitesToUpload);
                    siteSynchroCache.Clear();
                }
            }

            // Reloaded even while uploads wait, so the list shows the downloads, deletes and locks
            // straight away.
            await LoadSites();
            ShowDownloadStat(sitesDownloadedCount);

            // If the cache still has entries, OnSiteSynchronized hides the message and clears
            // IsBusy later.
            if (!siteSynchroCache.Any())
            {
                HideProgressMessage();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Downloads, one at a time, each server entry that has no matching local sync id, and
        /// returns how many succeeded. A failed download shows the error and the loop moves on; for
        /// example, three new entries with one failure return 2.
        /// </summary>
        private async Task<int> DownloadSites(
            IEnumerable<SynchroSiteModel> sitesToDownload,
            IList<Site> siteList)
        {
            int downloadedSitesCount = 0;
            foreach (var siteSynchro in sitesToDownload)
            {
                if (!siteList.Any(e => e.SyncSiteId.HasValue && e.SyncSiteId.Value == siteSynchro.Id))
                {
                    ShowProgressMessage(string.Format(GetLabel("mobile.siteslist.syncsites.sitedownloaded"), siteSynchro.SiteName));

                    // Progress<T> raises its callback on the synchronization context captured
                    // here. Each report shows the site name with the step label and, when given,
                    // the percentage.
                    var progress = new Progress<SyncProgress>((progressModel) =>
                    {
                        if (progressModel.Percent.HasValue)
                        {
                            ShowProgressMessage(string.Format(GetLabel("mobile.siteslist.syncsites.sitedownloaded"),
                                $"{siteSynchro.SiteName}{Environment.NewLine}{GetLabel(progressModel.Code)} {progressModel.Percent}%"));
                        }
                        else
                        {
                            ShowProgressMessage(string.Format(GetLabel("mobile.siteslist.syncsites.sitedownloaded"),
                                siteSynchro.SiteName + Environment.NewLine + GetLabel(progressModel.Code)));
                        }
                    });

                    if (!await sitesHelper.DownloadSiteBySyncId(siteSynchro.Id, progress))
                    {
                        ShowLoginOrConnectivityError();
                    }
                    else
                    {
                        downloadedSitesCount++;
                    }
                }
            }

            return downloadedSitesCount;
        }


        /// <summary>
        /// Uploads each site in turn. For each error status the loop waits until the user dismisses
        /// its dialog, then logs and tracks it and continues with the next site; Success and any
        /// other status are only logged.
        /// </summary>
        private async Task UploadSites(IList<Site> sitesToUpload)
        {
            TranslateShowProgressMessage("mobile.siteslist.syncsites.upload.start");

            foreach (var site in sitesToUpload)
            {
                ShowProgressMessage(string.Format(GetLabel("mobile.siteslist.syncsites.upload.startsiteSynchro"), $"{site.Name}"));
                
                switch (await sitesHelper.UploadSite(site))
                {
                    case UploadSiteStatus.DeviceError:
                        await ShowUploadErrorDialog(site.Name, "mobile.siteslist.device.error");
                        logger.Info($"Synchronize site - Status : Device error - Sync site ID : {site.SyncSiteId}");
                        this.TrackEvent("Upload site: device status error", new Dictionary<string, string>{{"SyncId", site.SyncSiteId?.ToString() }});
                        break;
                    case UploadSiteStatus.InternalError:
                        await ShowUploadErrorDialog(site.Name, "mobile.siteslist.internal.error");
                        logger.Info($"Synchronize site - Status : Internal error - Sync site ID : {site.SyncSiteId}");
                        this.TrackEvent("Upload site: internal error", new Dictionary<string, string> { { "SyncId", site.SyncSiteId?.ToString() } });
                        break;
                    case UploadSiteStatus.UploadError:
                        await ShowUploadErrorDialog(site.Name, "mobile.siteslist.savesite.error");
                        logger.Info($"Synchronize site - Status : Upload error - Sync site ID : {site.SyncSiteId}");
                        this.TrackEvent("Upload site: connection error", new Dictionary<string, string> { { "SyncId", site.SyncSiteId?.ToString() } });
                        break;
                    case UploadSiteStatus.Success:
                    default:
                        logger.Info($"Synchronize site - Status : Success - Sync site ID : {site.SyncSiteId}");
                        break;
                }
            }
        }

        /// <summary>
        /// Deletes the sites one after another under a single progress message.
        /// </summary>
        private async Task DeleteSites(IEnumerable<Site> sitesToDelete)
        {
            TranslateShowProgressMessage("mobile.siteslist.syncsites.delete.localsites");

            foreach (var site in sitesToDelete)
            {
                await sitesHelper.DeleteSite(site);
            }
        }

        /// <summary>
        /// Sets IsLocked on the given Site objects, then saves them all with one UpdateAllAsync
        /// call.
        /// </summary>
        private async Task LockSites(IEnumerable<Site> sitesToLock)
        {
            TranslateShowProgressMessage("mobile.siteslist.syncsites.lock.localsites");

            foreach (var site in sitesToLock)
            {
                site.IsLocked = true;
            }
            await sitesService.UpdateAllAsync(sitesToLock);
        }

        /// <summary>
        /// No toast for zero; 1 uses the singular label and 2 or more the plural one, for example
        /// "3 " followed by the plural label.
        /// </summary>
        private void ShowDownloadStat(int downloadedSitesCount)
        {
            if (downloadedSitesCount > 0)
            {
                if (downloadedSitesCount < 2)
                {
                    ShowToast(downloadedSitesCount + " " + GetLabel("mobile.siteslist.syncsites.downloadedSite"));
                }
                else
                {
                    ShowToast(downloadedSitesCount + " " + GetLabel("mobile.siteslist.syncsites.downloadedSites"));
                }
            }
        }

        private void ShowAboutScreenExecute()
        {
            Logger.Info("Navigate to AboutScreenViewModel");
            navigationService.Navigate<AboutScreenViewModel>();
        }

        /// <summary>
        /// Clears the stored refresh token and saves the user, then closes the screen the same way
        /// as Back.
        /// </summary>
        private void LogoutExecute()
        {
            var loguedUser = LoguedUser;
            loguedUser.IdmsRefreshToken = null;
            settingsService.SetLoguedUser(loguedUser);

            this.TrackEvent("Logout user");
            BackExecute();
        }

        /// <summary>
        /// Stops the timer and removes the connectivity handler before closing, so neither runs for
        /// a closed screen.
        /// </summary>
        private void BackExecute()
        {
            StopTimer();
            Connectivity.ConnectivityChanged -= OnConnectivityChanged;
            navigationService.Close(this);
        }

        /// <summary>
        /// The order in which options are added sets the result: 0 is logout, 1 is about and 2 is
        /// switch user. Option 2 is present only when CanSwitchProfiles is true, and choosing it
        /// closes this screen like Back. Any other result does nothing.
        /// </summary>
        private async Task ShowMenuExecute()
        {
            var options = new List<string> { LblLogout, LblAbout };
            if (CanSwitchProfiles)
            {
                options.Add(LblSwitchUser);
            }

            var result = await ShowMultipleChoicesDialog(null, options, GetLabel("mobile.dialog.cancel"));
            switch (result)
            {
                case 0:
                    LogoutExecute();
                    break;
                case 1:
                    ShowAboutScreenExecute();
                    break;
                case 2:
                    BackExecute();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Toggles the stored site between WaitForSynchro and Default and shows the new state on
        /// the item, so SitesToUpload, which is counted from the items, changes by one.
        /// </summary>
        private void ChangeSynchronizationStateExecute(SiteListItemViewModel currentSite)
        {
            if (!currentSite.CanChangeSynchronizationState)
            {
                TranslateShowToast("mobile.view.siteListViewModel.cantSyncSite");
                return;
            }

            var site = sitesService.GetById(currentSite.Id);

            // Change the site status
            if (site.SiteStatus == (int)SiteStatus.WaitForSynchro)
            {
                site.SiteStatus = (int)SiteStatus.Default;
                currentSite.SiteIsWaitingForSynchro = false;
            }
            else
            {
                site.SiteStatus = (int)SiteStatus.WaitForSynchro;
                currentSite.SiteIsWaitingForSynchro = true;
            }

            sitesService.Update(site);
            RaisePropertyChanged(nameof(SitesToUpload));
        }

        /// <summary>
        /// Removes the item only when the helper reports success. The change notifications at the
        /// end are raised on every path past the first check, including cancel.
        /// </summary>
        private async Task DeleteSiteExecute(SiteListItemViewModel currentSite)
        {
            if (!currentSite.CanBeDeleted)
            {
                TranslateShowToast("mobile.view.siteListViewModel.cantDeleteSite");
                return;
            }

            var goDelete = await ShowConfirm(GetLabel("mobile.view.siteListPopupMenuViewModel.deleteSite"),
                                             GetLabel("mobile.view.siteListPopupMenuViewModel.deleteSiteTitle"),
                                             GetLabel("mobile.dialog.delete"),
                                             GetLabel("mobile.dialog.cancel"));
            if (goDelete)
            {
                TranslateShowProgressMessage("mobile.siteListPopupMenuViewModel.deleteSite.inprogress");

                var site = sitesService.GetById(currentSite.Id);
                var result = await sitesHelper.DeleteSite(site);

                HideProgressMessage();

                if (result)
                {
                    Sites.Remove(currentSite);
                }
                else
                {
                    await ShowAlert(GetLabel("mobile.view.siteListPopupMenuViewModel.deleteSite.error"),
                                    GetLabel("mobile.view.siteListPopupMenuViewModel.deleteSiteTitle.error"),
                                    GetLabel("mobile.dialog.ok"));
                }
            }

            RaisePropertyChanged(nameof(HaveNoSites));
            RaisePropertyChanged(nameof(SitesToUpload));
        }

        /// <summary>
        /// Ignored while a sync runs. The timer is stopped before navigation, and a locked site
        /// shows an alert first but still opens.
        /// </summary>
        private async Task ShowSiteDetailExecute(SiteListItemViewModel siteItem)
        {
            if (isBusy)
            {
                return;
            }

            StopTimer();
            if (siteItem.IsLocked)
            {
                await ShowAlert(GetLabel("mobile.view.siteListViewModel.lockedsite"), GetLabel("mobile.view.siteListViewModel.lockedsite.title"), GetLabel("mobile.dialog.ok"));
            }
            Logger.Info($"Navigate to {nameof(SiteDetailViewModel)} open site : {siteItem.Id} (locked : {siteItem.IsLocked} temporary : {siteItem.IsTemporary})");
            await navigationService.Navigate<SiteDetailViewModel,SiteDetailParameter>(new SiteDetailParameter() { siteId = siteItem.Id });
        }

        /// <summary>
        /// The option indexes depend on which options were added. When only the sync option is
        /// shown, its index 0 is taken as 1.
        /// </summary>
        private async Task ShowSiteOptionsExecute(SiteListItemViewModel currentSite)
        {
            var options = new List<string>();
            if (currentSite.CanBeDeleted)
            {
                options.Add(GetLabel("mobile.view.SiteListViewPopupMenuViewModel.LblTextDelete"));
            }
            if (currentSite.CanChangeSynchronizationState)
            {
                options.Add(GetLabel("mobile.view.SiteListViewPopupMenuViewModel.LblTitlePrepareToSync"));
            }

            var result = await ShowMultipleChoicesDialog(null, options, GetLabel("mobile.dialog.cancel"));
            if (result == 0 && !currentSite.CanBeDeleted)
            {
                result = 1;
            }
            switch (result)
            {
                case 0:
                    // Waits 500 ms after the choice dialog closes before showing the delete
                    // confirmation.
                    await Task.Delay(500);
                    await DeleteSiteExecute(currentSite);
                    break;
                case 1:
                    ChangeSynchronizationStateExecute(currentSite);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// The site name is the dialog title and labelKey selects the message.
        /// </summary>
        private async Task ShowUploadErrorDialog(string title, string labelKey)
        {
            await ShowAlert(GetLabel(labelKey), title, GetLabel("mobile.siteslist.syncsites.ask.ok"));
        }

        /// <summary>
        /// Restarts the photo sync service only on a change to Internet from another state;
        /// repeated Internet events do not restart it.
        /// </summary>
        private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            if (lastKnownNetworkAccess != NetworkAccess.Internet && e.NetworkAccess == NetworkAccess.Internet)
            {
                photoSyncService.Start();
            }
            lastKnownNetworkAccess = e.NetworkAccess;
        }

        /// <summary>
        /// An event handler, so it is async void; it carries out the final upload step that
        /// SyncSitesExecute leaves pending.
        /// </summary>
        private async void OnSiteSynchronized(object sender, SiteSynchronizedEventArgs e)
        {
            // Only the sites this sync uploads are waited for
            if (!siteSynchroCache.ContainsKey(e.SiteId))
            {
                return;
            }

            // Update the cache with the new entry
            // Because it's all on the UI thread, we don't care that the cache might change between checks
            siteSynchroCache[e.SiteId] = true;

            // Lists the sites still waiting; once none are left the message is empty and is not
            // shown.
            var message = ConstructCachedSiteProgressMessage();
            if (!string.IsNullOrWhiteSpace(message))
            {
                ShowProgressMessage(message);
            }

            // When the cache is entirely filled with true
            if (siteSynchroCache.All(i => i.Value))
            {
                // Clean up
                photoSyncService.UploadSiteSynchronized -= OnSiteSynchronized;

                // Upload all the sites that have been cached
                var sites = siteSynchroCache.Keys.Select(key => sitesService.GetById(key)).ToList();

                // The cache keeps only ids, so the sites were fetched again from the service just
                // above.
                await UploadSites(sites);
                // Emptied here, before a later sync fills it again.
                siteSynchroCache.Clear();

                await LoadSites();
                HideProgressMessage();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Joins the names of the sites still waiting. For example, pending sites A and B give the
        /// loading label, then "A", the "and" label, then "B". An id with no matching item gives a
        /// null name, which string.Join writes as empty text. Returns empty text when nothing is
        /// pending.
        /// </summary>
        private string ConstructCachedSiteProgressMessage()
        {
            var pendingSiteIds = siteSynchroCache.Where(item => !item.Value).Select(item => item.Key);

            if (!pendingSiteIds.Any())
            {
                return string.Empty;
            }

            var names = pendingSiteIds.Select(id => Sites.FirstOrDefault(s => s.Id == id)?.Name);
            var mergeValue = $" {GetLabel("mobile.SiteListView.LoadingImageForSites.And")} ";

            return $"{GetLabel("mobile.SiteListView.LoadingImageForSites")} {string.Join(mergeValue, names)}";
        }
    }
}
