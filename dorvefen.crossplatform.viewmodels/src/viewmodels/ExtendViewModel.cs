/*
 * Adds shared services, dialog helpers and session checks to BaseViewModel. The loader and toast
 * fields are shared by the dialog helpers. ShowProgressMessage closes any toast and reuses one
 * loader, and ShowToast first hides the loader, so a toast always ends the loading state. The
 * confirm, alert and choice dialogs set IsWorking to true while they are open and restore the
 * previous value afterwards. IsServerConnectionValid checks web access, then the token expiry,
 * then tries an auto-login when needed, and on success moves the stored token expiry forward.
 */
using System;
using dorvefen.crossplatform.core.Interfaces.Localization;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.ViewModels;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using Xamarin.Essentials;
using MvvmCross.Plugin.File;
using MvvmCross.Logging;
using dorvefen.crossplatform.viewmodels.Events;
using dorvefen.crossplatform.viewmodels;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Documents;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.PhysicalQuantities;
using dorvefen.resources.labels;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Api;
using System.Net.Http;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Acr.UserDialogs;
using Xamarin.Auth;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.Interfaces.Customers;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.extensions.Tracking;

namespace dorvefen.viewmodels
{
    public abstract class ExtendViewModel : BaseViewModel
    {
        protected readonly IMvxFileStore storageService;
        protected readonly ISettingsService settingsService;
        protected readonly IIdentityService identityService;
        protected readonly IExpertiseService expertiseService;
        protected readonly IExpertiseLabelsService expertiseLabelsService;
        protected readonly IMvxNavigationService navigationService;

        /// <summary>
        /// When true, both session checks are skipped; only the BaseIdentityViewModel path passes
        /// true.
        /// </summary>
        private readonly bool isLoginView;
        /// <summary>
        /// Holds one loader at most. It stays non-null while shown and is set back to null in
        /// HideProgressMessage, so the next ShowProgressMessage creates a new one.
        /// </summary>
        private IProgressDialog loader;
        /// <summary>
        /// Handle of the last toast. It is disposed before any new toast or progress message is
        /// shown.
        /// </summary>
        private IDisposable toast;

        /// <summary>
        /// Reads from settings on every get and writes through on every set, so changes made to the
        /// returned object are kept only after it is assigned back.
        /// </summary>
        public LoguedUserSettings LoguedUser
        {
            get { return settingsService.GetCurrentLoguedUser(); }
            set { settingsService.SetLoguedUser(value); }
        }

        private bool isWorking;
        public bool IsWorking
        {
            get => isWorking;
            // Raises WorkingUpdate on every assignment, even when the value is unchanged. It does
            // not use SetProperty, so no PropertyChanged event is raised for IsWorking.
            set
            {
                isWorking = value;
                WorkingUpdate?.Invoke(this, new WorkingEventArgs(value));
            }
        }

        public event EventHandler<WorkingEventArgs> WorkingUpdate;

        protected readonly IMvxLog Logger;

        protected ExtendViewModel() : this(false) { }

        protected ExtendViewModel(bool isLoginView)
        {
            this.isLoginView = isLoginView;
            settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            storageService = Mvx.IoCProvider.Resolve<IMvxFileStore>();
            identityService = Mvx.IoCProvider.Resolve<IIdentityService>();
            expertiseService = Mvx.IoCProvider.Resolve<IExpertiseService>();
            expertiseLabelsService = Mvx.IoCProvider.Resolve<IExpertiseLabelsService>();
            navigationService = Mvx.IoCProvider.Resolve<IMvxNavigationService>();
            Logger = Mvx.IoCProvider.Resolve<IMvxLog>();
        }

        /// <summary>
        /// With SessionValidityTime 30 and a last interaction at 10:00, the deadline is 10:30; at
        /// 10:31 the view model is closed. The comparison is strict, so at exactly 10:30 it stays
        /// open.
        /// </summary>
        public void CheckSessionValidityTime()
        {
            if (!isLoginView)
            {
                int validityDuration = settingsService.GetWebAppSettings().SessionValidityTime;

                if (LastUserInteraction.HasValue && LastUserInteraction.Value.AddMinutes(validityDuration) < DateTime.Now)
                {
                    navigationService.Close(this);
                }
            }
        }

        /// <summary>
        /// Same rule as CheckSessionValidityTime, but it returns false instead of closing the view
        /// model. Login views and a null LastUserInteraction give true.
        /// </summary>
        public bool IsSessionValid()
        {
            if (!isLoginView)
            {
                int validityDuration = settingsService.GetWebAppSettings().SessionValidityTime;

                if (LastUserInteraction.HasValue && LastUserInteraction.Value.AddMinutes(validityDuration) < DateTime.Now)
                {
                    return false;
                }

                return true;
            }

            return true;
        }

        protected void TranslateShowProgressMessage(string value)
        {
            this.ShowProgressMessage(GetLabel(value));
        }

        /// <summary>
        /// Takes already translated text; TranslateShowProgressMessage is the variant that takes a
        /// label code.
        /// </summary>
        protected void ShowProgressMessage(string translatedValue)
        {
            IsWorking = true;

            this.toast.DisposeIfDisposable();

            // The first call creates the loader; later calls only change its title, so a series of
            // steps updates one dialog.
            if (this.loader == null)
            {
                this.loader = UserDialogs.Instance.Loading(translatedValue, null, null, true, default(MaskType?));
                return;
            }

            this.loader.Title = translatedValue;
        }

        protected void HideProgressMessage()
        {
            if (this.loader != null)
            {
                this.loader.Hide();
                this.loader.Dispose();
                this.loader = null;
            }

            IsWorking = false;
        }

        protected void TranslateShowToast(string message)
        {
            this.TranslateShowToast(message, null);
        }

        protected void TranslateShowToast(string message, TimeSpan? duration)
        {
            this.ShowToast(GetLabel(message), duration);
        }

        protected void ShowToast(string message)
        {
            ShowToast(message, null);
        }

        /// <summary>
        /// Hides the progress loader first, so showing a toast also sets IsWorking to false.
        /// </summary>
        protected void ShowToast(string message, TimeSpan? duration)
        {
            HideProgressMessage();

            this.toast.DisposeIfDisposable();
            toast = UserDialogs.Instance.Toast(message, duration);
        }

        protected async Task<bool> ShowConfirm(string message, string title, string okBtnContent, string cancelBtnContent)
        {
            // The previous state is restored afterwards, so a dialog shown during a loading
            // sequence leaves IsWorking true.
            bool wasWorking = IsWorking;
            IsWorking = true;
            bool res = await UserDialogs.Instance.ConfirmAsync(message, title, okBtnContent, cancelBtnContent);
            IsWorking = wasWorking;
            return res;
        }

        protected async Task ShowAlert(string message, string title, string okBtnContent)
        {
            bool wasWorking = IsWorking;
            IsWorking = true;
            await UserDialogs.Instance.AlertAsync(message, title, okBtnContent);
            IsWorking = wasWorking;
        }

        protected async Task<int> ShowMultipleChoicesDialog(string title, List<string> options, string cancelBtnContent)
        {
            bool wasWorking = IsWorking;
            IsWorking = true;

            var res = await UserDialogs.Instance.ActionSheetAsync(title, cancelBtnContent, null, null, options.ToArray());

            IsWorking = wasWorking;

            // Uses List.IndexOf, so cancel, or any text not in the list, gives -1; with duplicate
            // option texts, the first match's index is returned.
            return options.IndexOf(res);
        }

        protected async Task<bool> AskForPhotoDeletion()
        {
            return await ShowConfirm(
                GetLabel("mobile.view.DeviceDetailView.DeletePhotoText"),
                GetLabel("mobile.view.DeviceDetailView.DeletePhotoTitle"),
                GetLabel("mobile.view.DeviceDetailView.DeletePhoto.OK"),
                GetLabel("mobile.view.DeviceDetailView.DeletePhoto.Cancel"));
        }

        /// <summary>
        /// A validity of 0 is treated as 120 seconds, and the expiry is set 5 seconds early: with
        /// 120 the token end is now plus 115 seconds.
        /// </summary>
        private void UpdateLoguedUserWebTokenDateValidity()
        {
            var webAppsettings = settingsService.GetWebAppSettings();
            if (webAppsettings.WebTokenValiditySeconds == 0)
            {
                webAppsettings.WebTokenValiditySeconds = 120;
            }
            var loguedUser = LoguedUser;
            loguedUser.WebTokenEndValidity = DateTime.Now.AddSeconds(webAppsettings.WebTokenValiditySeconds - 5);
            // Needed because LoguedUser returns a fresh object from settings, so the object read
            // above is the one changed and saved.
            settingsService.SetLoguedUser(loguedUser);
        }

        /// <summary>
        /// Web access is checked first, so RetryAutoLogin is tried only when the network answers
        /// and the token has expired. Every successful call moves the expiry forward, even when the
        /// token was still valid.
        /// </summary>
        protected async Task<bool> IsServerConnectionValid()
        {
            if (await identityService.CheckWebAccess() == false)
            {
                return false;
            }

            bool webTokenIsValid = LoguedUser.WebTokenEndValidity > DateTime.Now;
            if (webTokenIsValid == false)
            {
                webTokenIsValid = await identityService.RetryAutoLogin();
            }
            if (webTokenIsValid)
            {
                this.UpdateLoguedUserWebTokenDateValidity();
                return true;
            }
            return false;
        }

        protected void ShowLoginOrConnectivityError()
        {
            ShowToast(ViewModel.loginViewModel_NetworkError);
        }

        /// <summary>
        /// The explanatory alert and the system request appear only when the permission is not
        /// already granted. A refusal shows a translated toast and returns false.
        /// </summary>
        protected async Task<bool> EnsureStoragePermissionGranted()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();

            if (status != PermissionStatus.Granted)
            {
                await ShowAlert(GetLabel("mobile.view.storage.requestpermission"), GetLabel("mobile.view.storage.requestpermissiontitle"), GetLabel("mobile.dialog.ok"));

                status = await Permissions.RequestAsync<Permissions.StorageWrite>();
            }

            if (status != PermissionStatus.Granted)
            {
                TranslateShowToast("mobile.view.storage.permissiondenied");
                return false;
            }

            return true;
        }

        #region Commands
        /// <summary>
        /// A new command instance is created on each get, so bindings that read it more than once
        /// get different objects.
        /// </summary>
        public IMvxAsyncCommand CloseCommand => new MvxAsyncCommand(this.CloseExecute);

        /// <summary>
        /// Virtual, so subclasses can replace the close behaviour while CloseCommand stays the
        /// same.
        /// </summary>
        protected virtual Task CloseExecute()
        {
            return navigationService.Close(this);
        }

        #endregion
    }
}
