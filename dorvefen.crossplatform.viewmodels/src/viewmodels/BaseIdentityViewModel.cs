/*
 * Downloads and loads the reference data needed after a login, one step at a time. DownloadDatas
 * runs web app settings, physical quantities, expertise, catalog, three images and then
 * translations, and stops at the first step that returns false. Every step except the web app
 * settings calls IsServerConnectionValid before it goes to the network. A failure shows a toast
 * through ShowToast, which also closes the progress loader. Physical quantities, expertise and
 * catalog skip their download when the service reports it is up to date; physical quantities and
 * expertise still load their local data on that path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.crossplatform.core.Interfaces.Customers;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Documents;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Localization;
using dorvefen.crossplatform.core.Interfaces.PhysicalQuantities;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.viewmodels;
using dorvefen.resources.labels;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.File;
using MvvmCross.ViewModels;
using Xamarin.Essentials;

namespace dorvefen.viewmodels
{
    /// <summary>
    /// Passes true to the base constructor, so ExtendViewModel treats every subclass as a login
    /// view: CheckSessionValidityTime never closes it and IsSessionValid always returns true.
    /// </summary>
    public abstract class BaseIdentityViewModel : ExtendViewModel
    {
        private readonly ICatalogService catalogService;
        private readonly IHttpRestService httpRestService;
        private readonly IMediasService mediasService;
        protected readonly IPhysicalQuantityService physicalQuantityService;
        private readonly IWebAppSettingsService webAppSettingsService;
        private readonly IDevicesHelper devicesHelper;

        public string AppVersion => AppInfo.VersionString;

        /// <summary>
        /// Used only by UpdateImages for its progress text; because it is a protected, non-readonly
        /// field, subclasses can change that text.
        /// </summary>
        protected string LoadingRessourcesMsg = ViewModel.loginViewModel_LoadingRessourcesMsg;

        protected BaseIdentityViewModel() : base(true)
        {
            catalogService = Mvx.IoCProvider.Resolve<ICatalogService>();
            physicalQuantityService = Mvx.IoCProvider.Resolve<IPhysicalQuantityService>();
            webAppSettingsService = Mvx.IoCProvider.Resolve<IWebAppSettingsService>();
            devicesHelper = Mvx.IoCProvider.Resolve<IDevicesHelper>();
            httpRestService = Mvx.IoCProvider.Resolve<IHttpRestService>();
            mediasService = Mvx.IoCProvider.Resolve<IMediasService>();
        }

        /// <summary>
        /// A false from any step returns false at once, and later steps are not run. When
        /// everything succeeds, the progress loader opened by UpdateImages and UpdateTranslations
        /// is still showing and IsWorking is still true, so the caller must call
        /// HideProgressMessage.
        /// </summary>
        protected async Task<bool> DownloadDatas()
        {
            if (await UpdateWebAppSetting() == false)
            {
                return false;
            }

            if (await UpdatePhysicalQuantities() == false)
            {
                return false;
            }

            if (await UpdateExpertise() == false)
            {
                return false;
            }

            if (await UpdateCatalog() == false)
            {
                return false;
            }
            if (await UpdateImages() == false)
            {
                return false;
            }

            return await UpdateTranslations();
        }

        /// <summary>
        /// A null or empty AuditTypes list logs a warning and tracks an event carrying the user's
        /// Role. Unlike the download steps, it shows no toast.
        /// </summary>
        protected bool HasAvailableAudit()
        {
            if (LoguedUser.AuditTypes == null || LoguedUser.AuditTypes.Any() == false)
            {
                Logger.Warn("No available audits for this role " + LoguedUser.Role);
                this.TrackEvent("A user is connecting with no audit", new Dictionary<string, string> { { "Role", LoguedUser.Role } });
                return false;
            }

            return true;
        }

        /// <summary>
        /// Has no up-to-date check, so the labels for LoguedUser are downloaded on every call once
        /// the connection check passes.
        /// </summary>
        private async Task<bool> UpdateTranslations()
        {
            ShowProgressMessage(ViewModel.loginViewModel_LoadingLabelsMsg);

            if (await IsServerConnectionValid() == false)
            {
                ShowLoginOrConnectivityError();
                return false;
            }

            if (await textService.Download(LoguedUser) == false)
            {
                ShowToast(ViewModel.loginViewModel_DownloadLabelsError);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fetches the three files in a fixed order and stops at the first failure. It does not
        /// check whether the files are already present, so they are fetched again on every run.
        /// </summary>
        private async Task<bool> UpdateImages()
        {
            ShowProgressMessage(LoadingRessourcesMsg);

            if (await IsServerConnectionValid() == false)
            {
                ShowLoginOrConnectivityError();
                return false;
            }

            // Creates the destination folder before any Get call tries to write into it.
            storageService.EnsureFolderExists("Ressources/images");
            if (!await mediasService.Get("Content\\images\\camera.png", "Ressources/images/camera.png"))
            {
                ShowToast(ViewModel.loginViewModel_DownloadResourcesError);
                return false;
            }
            if (!await mediasService.Get("Content\\images\\photo_broken.png", "Ressources/images/photo_broken.png"))
            {
                ShowToast(ViewModel.loginViewModel_DownloadResourcesError);
                return false;
            }
            if (!await mediasService.Get("Content\\images\\photo_waiting.png", "Ressources/images/photo_waiting.png"))
            {
                ShowToast(ViewModel.loginViewModel_DownloadResourcesError);
                return false;
            }

            return true;
        }

        /// <summary>
        /// When the catalog is up to date, it returns true straight away, with no progress message,
        /// no connection check and no local load step.
        /// </summary>
        private async Task<bool> UpdateCatalog()
        {
            if (catalogService.IsUpToDate())
            {
                return true;
            }

            ShowProgressMessage(ViewModel.loginViewModel_LoadingCatalogueMsg);

            if (await IsServerConnectionValid() == false)
            {
                ShowLoginOrConnectivityError();
                return false;
            }

            if (!await catalogService.Download())
            {
                ShowToast(ViewModel.loginViewModel_DownloadCatalogError);
                return false;
            }

            return true;
        }

        /// <summary>
        /// LoadExpertise and LoadConnection run on both paths, so when no download is needed they
        /// work from data already stored.
        /// </summary>
        private async Task<bool> UpdateExpertise()
        {
            if (!expertiseService.IsUpToDate())
            {
                ShowProgressMessage(ViewModel.loginViewModel_LoadingExpertiseMsg);

                if (await IsServerConnectionValid() == false)
                {
                    ShowLoginOrConnectivityError();
                    return false;
                }

                if (!await expertiseService.Download(LoguedUser.CountryId))
                {
                    ShowToast(ViewModel.loginViewModel_DownloadExpertiseError);
                    return false;
                }
                // Runs only after a fresh expertise download, so device obsolescence is recomputed
                // only when new expertise data has arrived.
                await devicesHelper.UpdateAllObsolescence();
            }

            expertiseService.LoadExpertise();
            expertiseLabelsService.LoadConnection();

            return true;
        }

        private async Task<bool> UpdatePhysicalQuantities()
        {

            if (!physicalQuantityService.IsUpToDate())
            {
                ShowProgressMessage(ViewModel.loginViewModel_DownloadPhysicalQuantity);
                if (await IsServerConnectionValid() == false)
                {
                    ShowLoginOrConnectivityError();
                    return false;
                }

                if (!await physicalQuantityService.Download())
                {
                    ShowToast(ViewModel.loginViewModel_DownloadPhysicalQuantityError);
                    return false;
                }
            }

            // The step's result is Init's result, so a failure here stops DownloadDatas even when
            // no download was needed.
            return physicalQuantityService.Init();
        }

        /// <summary>
        /// Runs first and does no connection check of its own. A false result shows the resources
        /// error. An exception shows the network error, is tracked, and returns false instead of
        /// being thrown.
        /// </summary>
        private async Task<bool> UpdateWebAppSetting()
        {
            try
            {
                if (!await webAppSettingsService.Download())
                {
                    ShowToast(ViewModel.loginViewModel_DownloadResourcesError);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                ShowLoginOrConnectivityError();
                crossplatform.core.extensions.Tracking.Error.Track(crossplatform.core.extensions.Tracking.Error.Create(ex));
                return false;
            }
        }

    }
}
