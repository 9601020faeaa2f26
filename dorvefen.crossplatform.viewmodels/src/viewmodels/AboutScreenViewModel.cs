/*
 * Backs the About screen. It shows app, device, user, role, country and expertise version
 * information and lets the user change the display language, which is saved with the logged user.
 * It also offers support commands that zip local storage and upload it as an attachment, or
 * download an attachment by id and unzip it into local storage. ShowSupportOptions turns on only
 * after seven taps on the support command, and only for users whose UnlockMobileSupportMode is not
 * false.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.extensions;
using dorvefen.crossplatform.core.Interfaces.Documents;
using dorvefen.crossplatform.core.Interfaces.Zip;
using dorvefen.crossplatform.core.Users;
using Xamarin.Essentials;
using MvvmCross.Commands;
using MvvmCross.IoC;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.viewmodels;

namespace dorvefen.viewmodels
{
    public class AboutScreenViewModel : ExtendViewModel
    {
        private readonly IAttachmentsService attachmentsService;
        private readonly IZipService zipService;
        /// <summary>
        /// Counts taps toward seven and returns to zero when seven is reached.
        /// </summary>
        private int supportTapCount;
        /// <summary>
        /// Resolved once in the constructor. It is null when the stored user or a country with the
        /// logged user's CountryId is not found, and then UserCountry is null.
        /// </summary>
        private readonly Country countryUser;

        public string AppName => AppInfo.Name;
        public string UserName => LoguedUser.FirstName + " " + LoguedUser.LastName;
        public string UserCountry => countryUser?.Code;

        public string UserRole => GetLabel($"mobile.role.{LoguedUser.Role}");

        /// <summary>
        /// Read from local settings on every get, so it reflects the current stored value.
        /// </summary>
        public int ExpertiseVersion
        {
            get
            {
                var localSettings = settingsService.GetLocalSettings();
                return localSettings.ExpertiseVersion;
            }
        }

        public string PlatformVersion => DeviceInfo.VersionString;
        public string Version => AppInfo.VersionString;
        public string Url => "https://diagnostics.example/";

        private bool showSupportOptions;

        public bool ShowSupportOptions
        {
            get { return showSupportOptions; }
            set
            {
                showSupportOptions = value;
                RaisePropertyChanged(() => ShowSupportOptions);
            }
        }

        private int attachmentId;

        public int AttachmentId
        {
            get { return attachmentId; }
            set { attachmentId = value; RaisePropertyChanged(() => AttachmentId); }
        }

        public string SelectedLanguage
        {
            get
            {
                return LoguedUser.Culture;
            }
            set
            {
                LoguedUser.Culture = value;
                // The new culture is saved before the title is rebuilt and all properties are
                // raised, so every bound label is re-read after the change.
                settingsService.SetLoguedUser(LoguedUser);
                this.TrackEvent("Update language", new System.Collections.Generic.Dictionary<string, string> { { "Culture", value } });
                this.PageTitle = GetLabel($"mobile.view.SitesListView.LblAbout.menu.title");
                this.RaiseAllPropertiesChanged();
            }
        }

        public ObservableCollection<string> Languages { get; set; }

        public AboutScreenViewModel(IAttachmentsService attachmentsService, IZipService zipService)
        {
            supportTapCount = 0;
            this.attachmentsService = attachmentsService;
            this.zipService = zipService;
            ActivateSupportCommand = new MvxCommand(ActivateSupportExecute);
            ShowWebPageCommand = new MvxAsyncCommand(ShowWebPageExecute);
            ExportSavedDataCommand = new MvxAsyncCommand(ExportSavedDataExecute);
            ImportSavedData = new MvxAsyncCommand(ImportSavedDataExecute);
            PageTitle = GetLabel("mobile.view.SitesListView.LblAbout.menu.title");

            Languages = new ObservableCollection<string>(LoguedUser.Cultures);

            var user = settingsService.GetAppUser(LoguedUser.Login);
            // Picks, among the stored app user's countries, the one whose Id equals the logged
            // user's CountryId.
            countryUser = user?.Countries?.FirstOrDefault(c => c.Id == LoguedUser.CountryId);
        }

        public string LblServerName => GetLabel("mobile.view.AboutScreenView.LblServerName");
        public string LblPlatformVersion => GetLabel("mobile.view.AboutScreenView.LblPlatformVersion");
        public string LblExpertiseVersion => GetLabel("mobile.view.AboutScreenView.LblExpertiseVersion");
        public string LblCreateZip => GetLabel("mobile.view.AboutScreenView.LblExportData");
        public string LblCreateUnzip => GetLabel("mobile.view.AboutScreenView.LblImportData");

        public string LblSupportBox => GetLabel("mobile.view.AboutScreenView.LblSupportBox");
        public string LblLanguage => GetLabel("mobile.view.AboutScreenView.LblLanguage");
        public string LblUser => GetLabel("mobile.view.AboutScreenView.LblUser");
        public string LblCopyright => GetLabel("mobile.view.AboutScreenView.LblCopyright");
        public string LblLink => GetLabel("mobile.view.AboutScreenView.LblLink");
        public string Link => GetLabel("mobile.view.AboutScreenView.Link");        
        public string LblOk => GetLabel("mobile.dialog.ok");
        public string LblRole => GetLabel("mobile.view.AboutScreenView.Role");
        public string LblCountry => GetLabel("mobile.view.AboutScreenView.LblCountry");

        public IMvxCommand ActivateSupportCommand { get; }
        public IMvxAsyncCommand ShowWebPageCommand { get; }
        public IMvxAsyncCommand ExportSavedDataCommand { get; }
        public IMvxAsyncCommand ImportSavedData { get; }

        private async Task ImportSavedDataExecute()
        {
            // Import and export both require a valid server connection first and otherwise only
            // show an error.
            if (!await IsServerConnectionValid()) 
            {
                ShowLoginOrConnectivityError();
                return;
            }
            TranslateShowProgressMessage("mobile.AboutScreenView.downloadZip");
            // The same temporary file name is used by export and import. After unzipping into the
            // storage root, the downloaded archive is deleted.
            var zipFilePath = storageService.NativePath("saveDatas.zip");
            // A false result shows the wrong-id toast. The progress message is hidden in both
            // branches.
            if (await attachmentsService.Get(AttachmentId, zipFilePath))
            {
                zipService.UnZip(zipFilePath, storageService.NativePath(""), true);
                storageService.DeleteFile(zipFilePath);
                this.TrackEvent("Import saved data");
                TranslateShowToast("mobile.view.AboutScreenView.LblCreateDezip");
            }
            else
            {
                TranslateShowToast("mobile.view.AboutScreenView.LblWrongId");
            }

            HideProgressMessage();
        }

        private async Task ExportSavedDataExecute()
        {
            if(!await IsServerConnectionValid())
            {
                ShowLoginOrConnectivityError();
                return;
            }
            TranslateShowProgressMessage("mobile.AboutScreenView.exportZip");
            var zipFilePath = storageService.NativePath("saveDatas.zip");
            // First zip the files without the unsynced datalist
            await Task.Run(() => { zipService.Zip(storageService.NativePath(""), zipFilePath, true); });
            // The id of this first upload is not kept; only the second upload's id is shown to the
            // user.
            await attachmentsService.PostFile(zipFilePath);
            // Now zip and re-attach with unsynced datalist
            await Task.Run(() => { zipService.Zip(storageService.NativePath(""), zipFilePath, false); });
            // A null id from the second upload is reported as a login or connectivity error.
            var id = await attachmentsService.PostFile(zipFilePath);
            if (id != null)
            {
                this.TrackEvent("Export saved data");
                // Storing the id in AttachmentId also makes it the default id for a later import
                // on this screen.
                AttachmentId = id.Value;
                HideProgressMessage();
                TranslateShowToast("mobile.view.AboutScreenView.LblCreateZip");
            }
                
            else
            {
                HideProgressMessage();
                ShowLoginOrConnectivityError();
            }
              
        }

        private async Task ShowWebPageExecute()
        {
            try
            {
                // Opens the address from the Link label, not from Url. Failures show a toast and
                // are tracked instead of propagating.
                await Browser.OpenAsync(Link, BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception e)
            {
                TranslateShowToast("mobile.view.AboutScreenView.LinkError");
                dorvefen.crossplatform.core.extensions.Tracking.Error.Track(e.Create());
            }
        }

        private void ActivateSupportExecute()
        {
            // For users with the flag set to false, taps are ignored and not counted.
            if (LoguedUser.UnlockMobileSupportMode == false)
                return;

            supportTapCount++;
            // The seventh tap turns ShowSupportOptions on and resets the count. Nothing here turns
            // it back off, so later taps only count again.
            if (supportTapCount != 7)
                return;
            supportTapCount = 0;

            ShowSupportOptions = true;
            TranslateShowToast("mobile.view.AboutScreenView.LblAdminModeActivated");
        }
    }
}
