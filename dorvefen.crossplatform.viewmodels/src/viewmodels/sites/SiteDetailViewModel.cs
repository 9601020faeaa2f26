/*
 * Edits one site. Address and customer fields live on the Site, while contact fields, audit type
 * and photo live on the site's Diagnostic. Initialize loads both records by the parameter's site
 * id, raises that site's photo sync priority, builds the audit type list, and resets an uploaded,
 * synchronized site to Default. The photo, treeview and close handlers share one isProcessing
 * flag. While one of them runs, the others started meanwhile return at once. The view is left
 * through ShowTreeviewExecute (validate, save, choose a scope, open the arborescence) or
 * CloseExecute (save and close, or delete a newly created site). Reload refetches both records
 * when the arborescence view closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Navigation.EventArguments;
using MvvmCross.ViewModels;
using Xamarin.Essentials;
using dorvefen.crossplatform.core;
using dorvefen.crossplatform.core.extensions.Customers;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Geocoding;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Geocoding;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.viewmodels.Sites.Parameters;
using dorvefen.resources;
using dorvefen.crossplatform.viewmodels;
using System.IO;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.Image;
using dorvefen.crossplatform.core.Synchronization;
using dorvefen.crossplatform.core.Synchronization.Photo;
using dorvefen.crossplatform.viewmodels.Sites;

namespace dorvefen.viewmodels.Sites
{
    public class SiteDetailViewModel : ExtendViewModel<SiteDetailParameter>
    {
        /// <summary>
        /// Assigned in Initialize and replaced by Reload; every bound field property reads and
        /// writes through site or diagnostic, so edits stay in memory until Save or a photo update
        /// persists them.
        /// </summary>
        private Site site;
        private Diagnostic diagnostic;
        /// <summary>
        /// Busy flag set at the start and cleared at the end of each guarded handler, including
        /// across awaited dialogs and navigation.
        /// </summary>
        private bool isProcessing = false;
        /// <summary>
        /// Comes from the navigation parameter and is cleared once ShowTreeviewExecute has saved,
        /// so a later close with missing fields shows the alert instead of offering to delete the
        /// site.
        /// </summary>
        private bool isCreation;
        

        private readonly IGeocodingService geocodingService;
        private readonly ISitesService sitesService;
        private readonly IDiagnosticsService diagnosticsService;
        private readonly ISitesHelper sitesHelper;
        private readonly IImageHelper imageHelper;
        private readonly IDevicesService devicesService;
        private readonly IDiagnosticRootItemsService diagnosticRootItemsService;
        private readonly IPhotoSyncService photoSyncService;
        private SiteDetail.AuditTypeModel selectedAuditType;

        #region Properties Bindables

        /// <summary>
        /// Falls back to the bundled camera placeholder whenever SiteHasImage is false.
        /// </summary>
        public string SiteImagePath => storageService.NativePath(SiteHasImage ? diagnostic.LocalImageName : "Ressources/images/camera.png");
        /// <summary>
        /// Needs both a non-blank local image name and that file existing in storage; a name whose
        /// file is gone counts as no image.
        /// </summary>
        public bool SiteHasImage => !string.IsNullOrWhiteSpace(diagnostic.LocalImageName) && storageService.Exists(diagnostic.LocalImageName);

        /// <summary>
        /// True for any site that IsTemporarySite reports as not temporary.
        /// </summary>
        public bool IsImportedSite => !site.IsTemporarySite();
        public string TemporaryCode => site.TemporaryCode;

        public string AccountShortName
        {
            // Uses the site name when the short name is null, empty or whitespace.
            get { return string.IsNullOrWhiteSpace(site.AccountShortName) ? site.Name : site.AccountShortName; }
        }

        public string AccountName => site.AccountName;
        public string SEAccountId => site.SEAccountId;

        /// <summary>
        /// Address setters write straight into site and raise their own change; nothing is stored
        /// until Save.
        /// </summary>
        public string StreetAdress
        {
            get { return site.Street; }
            set
            {
                site.Street = value;
                RaisePropertyChanged(nameof(StreetAdress));
            }
        }

        public string ZipCode
        {
            get { return site.ZipCode; }
            set
            {
                site.ZipCode = value;
                RaisePropertyChanged(nameof(ZipCode));
            }
        }

        public string CityAdress
        {
            get { return site.City; }
            set
            {
                site.City = value;
                RaisePropertyChanged(nameof(CityAdress));
            }
        }

        public string StateProvince
        {
            get { return site.StateProvince; }
            set
            {
                site.StateProvince = value;
                RaisePropertyChanged(nameof(StateProvince));
            }
        }

        public string CountryFree
        {
            get { return site.CountryFree; }
            set
            {
                site.CountryFree = value;
                RaisePropertyChanged(nameof(CountryFree));
            }
        }

        public string CustomerName
        {
            get { return site.Name; }
            set
            {
                site.Name = value;
                RaisePropertyChanged(nameof(CustomerName));
            }
        }

        /// <summary>
        /// Contact setters write to the diagnostic, not the site; Save persists them through
        /// UpdateExcept.
        /// </summary>
        public string ContactName
        {
            get { return diagnostic.ContactName; }
            set
            {
                diagnostic.ContactName = value;
                RaisePropertyChanged(nameof(ContactName));
            }
        }

        public string ContactPhone
        {
            get { return diagnostic.ContactPhone; }
            set
            {
                diagnostic.ContactPhone = value;
                RaisePropertyChanged(nameof(ContactPhone));
            }
        }

        public string ContactEmail
        {
            get { return diagnostic.ContactEmail; }
            set
            {
                diagnostic.ContactEmail = value;
                RaisePropertyChanged(nameof(ContactEmail));
            }
        }

        public string WorkorderContactName
        {
            get { return diagnostic.WorkorderContactName; }
            set
            {
                diagnostic.WorkorderContactName = value;
                RaisePropertyChanged(nameof(WorkorderContactName));
            }
        }

        public SiteDetail.AuditTypeModel SelectedAuditType
        {
            get { return selectedAuditType; }
            set
            {
                // The code is copied before SetProperty; a null selection stores 0, which
                // ValidateMandatoryFields rejects.
                diagnostic.AuditType = value?.AuditTypeCode ?? 0;
                SetProperty(ref selectedAuditType, value);
            }
        }

        public MvxObservableCollection<SiteDetail.AuditTypeModel> AuditTypes { get; } = new MvxObservableCollection<SiteDetail.AuditTypeModel>();

        #endregion

        /// <summary>
        /// The five commands are created here and bound for the view's lifetime. The AfterClose
        /// subscription made below is removed only in Close(bool).
        /// </summary>
        public SiteDetailViewModel(ISitesService sitesService,
                                   IDiagnosticsService diagnosticsService,
                                   IGeocodingService geocodingService,
                                   IImageHelper imageHelper,
                                   ISitesHelper sitesHelper,
                                   IDevicesService devicesService,
                                   IDiagnosticRootItemsService diagnosticRootItemsService,
                                   IPhotoSyncService photoSyncService)
        {
            this.geocodingService = geocodingService;
            this.diagnosticsService = diagnosticsService;
            this.sitesService = sitesService;
            this.imageHelper = imageHelper;
            this.sitesHelper = sitesHelper;
            this.devicesService = devicesService;
            this.diagnosticRootItemsService = diagnosticRootItemsService;
            this.photoSyncService = photoSyncService;

            SetAddressFromLocationCommand = new MvxAsyncCommand(SetAddressFromLocationExecute);
            ShowTreeviewCommand = new MvxAsyncCommand(ShowTreeviewExecute);
            TakePhotoCommand = new MvxAsyncCommand(TakePhotoExecute);
            TakePhotoFromGalleryCommand = new MvxAsyncCommand(TakePhotoFromGalleryExecute);
            DeletePhotoCommand = new MvxAsyncCommand(DeletePhotoExecute);

            navigationService.AfterClose += Reload;
        }
        #region Labels Bindables

        /// <summary>
        /// Each label getter looks up its resource key through GetLabel on every read.
        /// </summary>
        public string LblTitleView
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblTitleView"); }
        }

        public string LblTemporaryCode
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblTemporaryCode.temp.code"); }
        }

        public string LblCustomerName
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblCustomerName.customer.name"); }
        }

        public string LblAuditType
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblAuditType"); }
        }

        public string LblContactName
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblContactName.contact.name"); }
        }

        public string LblStreet
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblStreet"); }
        }

        public string LblZipCode
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblZipCode"); }
        }

        public string LblCity
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblCity"); }
        }

        public string LblStateProvince
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblStateProvince"); }
        }

        public string LblCountry
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblCountry"); }
        }

        public string LblContactPhone
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblContactPhone.contact.phone"); }
        }

        public string LblContactEmail
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblContactEmail.contact.mail"); }
        }

        public string LblWorkorderContactName
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblWorkorderContactName.workorder.name"); }
        }

        public string LblShowArbo
        {
            get { return GetLabel("mobile.view.SiteDetailViewModel.LblShowArbo"); }
        }

        public string LblAdressFromGPS
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblAdressFromGPS"); }
        }

        public string LblDone
        {
            get { return GetLabel("mobile.view.SiteDetailView.LblDone"); }
        }

        #endregion

        #region Commands

        public IMvxCommand SetAddressFromLocationCommand { get; }
        public IMvxAsyncCommand ShowTreeviewCommand { get; }
        public IMvxCommand TakePhotoCommand { get; }
        public IMvxCommand TakePhotoFromGalleryCommand { get; }
        public IMvxAsyncCommand DeletePhotoCommand { get; }

        #endregion

        /// <summary>
        /// Order matters: site is loaded first because the photo priority update uses site.Id, and
        /// diagnostic must be loaded before SetAuditTypes, which reads and writes
        /// diagnostic.AuditType.
        /// </summary>
        public override async Task Initialize()
        {
            await base.Initialize();

            isCreation = parameter.isCreation;
            site = sitesService.GetById(parameter.siteId);
            photoSyncService.UpdatePriorityBySiteId(site.Id, SyncPriority.High);

            diagnostic = diagnosticsService.GetBySite(parameter.siteId);
            SetAuditTypes();

            // An already uploaded site with status Synchronized is put back to Default and saved
            // as soon as the view opens, before any edit.
            if (site.AlreadyUploaded && site.SiteStatus == (int)SiteStatus.Synchronized)
            {
                site.SiteStatus = (int)SiteStatus.Default;
                sitesService.Update(site);
            }

            // A site with a null name gets the new-site label as title.
            this.PageTitle = site.Name ?? GetLabel("mobile.view.sitedetail.newsite");
        }

        /// <summary>
        /// Returns false without acting when another guarded operation is running.
        /// imageHelper.DeletePicture gets whether an image exists, its name, a confirmation
        /// callback and the deletion callback. Only when it reports true is the pending photo sync
        /// for the diagnostic dropped and the image bindings refreshed.
        /// </summary>
        public async Task<bool> DeletePhoto()
        {
            if (isProcessing)
            {
                return false;
            }

            isProcessing = true;
            bool deleteResult = await imageHelper.DeletePicture(
                SiteHasImage, diagnostic.LocalImageName,
                () => AskForPhotoDeletion(),
                () => diagnostic.DeleteImage());

            if (deleteResult)
            {
                photoSyncService.Delete(diagnostic, useGivenDiagnostic: false);

                RaisePropertyChanged(() => SiteImagePath);
                RaisePropertyChanged(() => SiteHasImage);
            }

            isProcessing = false;

            return deleteResult;
        }

        /// <summary>
        /// Rebuilds AuditTypes from the logged-in user's codes, narrowed by the expertise's codes
        /// when that list is non-null and non-empty. Example: user {3,1,2}, expertise {2,3,5} gives
        /// Intersect {2,3}, sorted to 2,3, labelled by keys "mobile.AuditType.2" and
        /// "mobile.AuditType.3".
        /// </summary>
        private void SetAuditTypes()
        {
            AuditTypes.Clear();

            IEnumerable<int> auditTypeAvailables = settingsService.GetCurrentLoguedUser().AuditTypes.Select(audit => audit.AuditTypeCode);
            // Intersect also drops duplicate codes; with a null or empty expertise list, the
            // user's codes are used as they are.
            if (this.expertiseService.Expertise.AuditTypes!=null && this.expertiseService.Expertise.AuditTypes.Any()) auditTypeAvailables = this.expertiseService.Expertise.AuditTypes.Select(audit => audit.AuditTypeCode).Intersect(auditTypeAvailables);
            var auditTypeAvailablesOrder = auditTypeAvailables.OrderBy(a => a);
            var auditTypes = auditTypeAvailablesOrder.Select(
                (auditCode) => new SiteDetail.AuditTypeModel()
                {
                    AuditTypeCode = auditCode,
                    AuditTypeValue = GetLabel($"mobile.AuditType.{auditCode}")
                });

            
            AuditTypes.ReplaceWith(auditTypes);

            // A diagnostic with no audit type (0) takes the user's default before selection.
            if (diagnostic.AuditType == 0)
                diagnostic.AuditType = settingsService.GetCurrentLoguedUser().DefaultAuditType();

            // If the stored code is not in the list, FirstOrDefault yields null and the
            // SelectedAuditType setter writes 0 back to the diagnostic. For example, a default of
            // 4 against the list {2,3} ends as 0.
            SelectedAuditType = AuditTypes.FirstOrDefault(a => a.AuditTypeCode == diagnostic.AuditType);
        }

        /// <summary>
        /// Runs for every view model closed through the navigation service, but refetches only
        /// after SiteArborescenceViewModel closes, so changes made there replace the in-memory site
        /// and diagnostic.
        /// </summary>
        private void Reload(object sender, IMvxNavigateEventArgs e)
        {
            if (e.ViewModel is SiteArborescenceViewModel)
            {
                site = sitesService.GetById(site.Id);
                diagnostic = diagnosticsService.GetBySite(site.Id);
            }
        }

        /// <summary>
        /// Saves before scope selection and clears isCreation, so the site is no longer offered for
        /// deletion. isProcessing stays true through the awaited navigation, so other guarded
        /// commands are ignored until it returns.
        /// </summary>
        private async Task ShowTreeviewExecute()
        {
            if(isProcessing) return;
            isProcessing = true;
            
            if (ValidateMandatoryFields())
            {
                Save();
                isCreation = false;
                
                if (await ManageScopeSelection())
                {
                    Logger.Info($"Navigate to {nameof(SiteArborescenceViewModel)} Site : {site.Id}");
                    await navigationService.Navigate<SiteArborescenceViewModel, int>(site.Id);
                }
            }
            else
            {
                await NotifyMissingMandatoryFields();
            }
            
            isProcessing = false;
        }

        /// <summary>
        /// Returns false only when the user opts for a specific scope and the chooser returns
        /// false. In that case nothing is inserted and no navigation follows. Otherwise returns
        /// true, after inserting the whole site as root item if the diagnostic had none and no
        /// scope was chosen.
        /// </summary>
        private async Task<bool> ManageScopeSelection()
        {
            var hasDiagnosticRootitems = await diagnosticRootItemsService.HasDiagnosticRootitems(diagnostic.Id);
            var createDefaultSiteRoot = true;

            // The prompt is offered only for a non-temporary site with no root items, when the
            // expertise allows root selection and the device count reaches RestrictScopeLimit.
            // Example: limit 50 and 120 devices asks; 30 devices does not. The device count is
            // queried only after the earlier checks pass.
            if(!site.IsTemporarySite() && !hasDiagnosticRootitems && expertiseService.Expertise.IsRootItemSelectionAvailable()
                                       && await devicesService.CountByDiagnosticId(diagnostic.Id) >= settingsService.GetWebAppSettings().RestrictScopeLimit)
            {
                var selectSpecificScope = await ShowConfirm(GetLabel("mobile.SiteDetail.SelectSpecificScopeQuestion"),
                    GetLabel("mobile.SiteDetail.SelectSpecificScopeTitle"),
                    GetLabel("mobile.SiteDetail.SelectSpecificScope.Yes"),
                    GetLabel("mobile.SiteDetail.SelectSpecificScope.ManageAll"));
                
                if (selectSpecificScope)
                {
                    // A true chooser result means roots were chosen there, so the default site
                    // root must not be added.
                    var chooserResult = await navigationService.Navigate<SiteRootChooserViewModel, int, bool>(diagnostic.Id);
                    if (!chooserResult) return false;
                    createDefaultSiteRoot = false;
                }
            }
            
            if (createDefaultSiteRoot && !hasDiagnosticRootitems)
            {
                diagnosticRootItemsService.InsertAsSite(diagnostic.Id);
            }
            
            return true;
        }

        /// <summary>
        /// The progress message is hidden before any alert or toast is shown.
        /// </summary>
        private async Task SetAddressFromLocationExecute()
        {
            TranslateShowProgressMessage("mobile.view.SiteDetailView.loadinglocation");

            var placemarksResult = await geocodingService.GetPlacemarksAsync();

            HideProgressMessage();

            switch (placemarksResult.Status)
            {
                // Ok with an empty placemark list falls to default and shows the address-not-found
                // toast.
                case GeocodingStatus.Ok when placemarksResult.Placemarks.Any():
                    FillSiteAddress(placemarksResult.Placemarks.First());
                    break;

                case GeocodingStatus.FeatureNotSupported:
                    await ShowAlert(
                        GetLabel("mobile.view.SiteDetailView.gpsnotsupported"),
                        GetLabel("mobile.view.SiteDetailView.gpsmessagetitle"),
                        GetLabel("mobile.dialog.ok"));
                    break;
                case GeocodingStatus.FeatureNotEnabled:
                    await ShowAlert(
                        GetLabel("mobile.view.SiteDetailView.gpsnotenabled"),
                        GetLabel("mobile.view.SiteDetailView.gpsmessagetitle"),
                        GetLabel("mobile.dialog.ok"));
                    break;
                case GeocodingStatus.PermissionException:
                    await ShowAlert(
                        GetLabel("mobile.view.SiteDetailView.gpspermissiondenied"),
                        GetLabel("mobile.view.SiteDetailView.gpsmessagetitle"),
                        GetLabel("mobile.dialog.ok")); 
                    break;

                case GeocodingStatus.NoInternet:
                    TranslateShowToast("mobile.view.SiteDetailView.nonetwork");
                    break;

                default:
                    TranslateShowToast("mobile.view.SiteDetailView.gpsadressnotfound");
                    break;
            }
        }

        /// <summary>
        /// Assigns through the bound properties so each field raises its change; blank placemark
        /// parts overwrite existing values.
        /// </summary>
        void FillSiteAddress(Placemark placemark)
        {
            StreetAdress = placemark.Thoroughfare;
            ZipCode = placemark.PostalCode;
            CityAdress = placemark.Locality;
            StateProvince = placemark.AdminArea;
            CountryFree = placemark.CountryName;

            if (placemark.Location != null)
            {
                // Stored as "latitude longitude" separated by a space, formatted with the current
                // culture, and only when the placemark has a location.
                site.GPS = $"{placemark.Location.Latitude} {placemark.Location.Longitude}";
            }
        }

        /// <summary>
        /// Guarded like the camera command; ManageImage handles the picked result.
        /// </summary>
        private async Task TakePhotoFromGalleryExecute()
        {
            if (isProcessing)
            {
                return;
            }

            isProcessing = true;
            ManageImage(await imageHelper.ChoosePicture(site));
            isProcessing = false;
        }

        private async Task TakePhotoExecute()
        {
            if (isProcessing)
            {
                return;
            }

            isProcessing = true;
            ManageImage(await imageHelper.TakePicture(site));
            isProcessing = false;
        }

        /// <summary>
        /// A failed or cancelled pick leaves the current photo untouched.
        /// </summary>
        private void ManageImage(ImageResult imageResult)
        {
            if (!imageResult.Success)
            {
                return;
            }

            // The old photo's pending sync is dropped and its file deleted before the diagnostic
            // points at the new path.
            if (SiteHasImage)
            {
                photoSyncService.Delete(diagnostic, useGivenDiagnostic: false);
                imageHelper.DeletePicture(diagnostic.LocalImageName);
            }

            diagnostic.SetImageFilePath(imageResult.Path);

            // Persists only the photo properties, so other unsaved edits on the diagnostic stay
            // unsaved, then queues the upload.
            diagnosticsService.UpdateOnly(diagnostic, Diagnostic.SyncPhotoProperties());
            photoSyncService.Upload(diagnostic);

            this.RaisePropertyChanged(() => SiteImagePath);
            this.RaisePropertyChanged(() => SiteHasImage);
        }

        /// <summary>
        /// The bool from DeletePhoto is not used here.
        /// </summary>
        private async Task DeletePhotoExecute()
        {
           await DeletePhoto();
        }

        /// <summary>
        /// State/province and all contact fields are optional; an audit type must be selected with
        /// a non-zero code.
        /// </summary>
        private bool ValidateMandatoryFields()
        {
            return !string.IsNullOrWhiteSpace(CustomerName)
                   && !string.IsNullOrWhiteSpace(StreetAdress)
                   && !string.IsNullOrWhiteSpace(ZipCode)
                   && !string.IsNullOrWhiteSpace(CityAdress)
                   && !string.IsNullOrWhiteSpace(CountryFree)
                   && selectedAuditType != null && selectedAuditType.AuditTypeCode != 0;
        }

        /// <summary>
        /// A stored photo alone makes the form non-empty. Country and audit type are not checked,
        /// so a creation with only a country still counts as empty.
        /// </summary>
        private bool AreAllFieldsEmpty()
        {
            if (SiteHasImage)
            {
                return false;
            }

            return string.IsNullOrWhiteSpace(ContactPhone)
                   && string.IsNullOrWhiteSpace(ContactEmail)
                   && string.IsNullOrWhiteSpace(WorkorderContactName)
                   && string.IsNullOrWhiteSpace(CustomerName)
                   && string.IsNullOrWhiteSpace(ContactName)
                   && string.IsNullOrWhiteSpace(StreetAdress)
                   && string.IsNullOrWhiteSpace(ZipCode)
                   && string.IsNullOrWhiteSpace(StateProvince)
                   && string.IsNullOrWhiteSpace(CityAdress);
        }

        private async Task NotifyMissingMandatoryFields()
        {
            await ShowAlert(GetLabel("mobile.view.sitedetail.redstar.mandatory"),
                GetLabel("mobile.view.sitedetail.missingfield"),
                GetLabel("mobile.dialog.ok"));
        }

        /// <summary>
        /// With valid fields, saves and closes. With invalid fields on a creation, deletes the site
        /// when it is empty or the user confirms; if declined, it stays open with no alert. With
        /// invalid fields on an existing site, it shows the mandatory-field alert and stays open.
        /// </summary>
        protected override async Task CloseExecute()
        {
            if (isProcessing)
            {
                return;
            }

            isProcessing = true;

            if (ValidateMandatoryFields())
            {
                await Close();
            }
            else
            {
                if (isCreation && await ShouldDeleteSite())
                {
                    await Close(true);
                }
                else if (!isCreation)
                {
                    await NotifyMissingMandatoryFields();
                }
            }

            isProcessing = false;
        }

        /// <summary>
        /// Skips the confirmation when nothing was entered.
        /// </summary>
        private async Task<bool> ShouldDeleteSite()
        {
            if (AreAllFieldsEmpty())
            {
                return true;
            }

            return await ShowConfirm(GetLabel("mobile.view.SiteDetailView.alertview.message"),
                GetLabel("mobile.view.SiteDetailView.alertview.title"),
                GetLabel("mobile.view.SiteDetailView.alertview.delete"),
                GetLabel("mobile.view.SiteDetailView.alertview.cancel"));
        }

        /// <summary>
        /// Photo properties are excluded because ManageImage stores them separately through
        /// UpdateOnly.
        /// </summary>
        private void Save()
        {
            sitesService.Update(site);
            diagnosticsService.UpdateExcept(diagnostic, Diagnostic.SyncPhotoProperties());
        }

        private async Task Close()
        {
            await Close(false);
        }

        /// <summary>
        /// Either deletes the site through sitesHelper or saves and marks its photos for
        /// SyncAndDelete. In both cases it unsubscribes Reload before closing, so this instance no
        /// longer reacts to later navigation.
        /// </summary>
        private async Task Close(bool deleteSite)
        {
            if (deleteSite)
            {
                await sitesHelper.DeleteSite(site);
            }
            else
            {
                Save();
                photoSyncService.UpdatePriorityBySiteId(site.Id, action: SyncAction.SyncAndDelete);
            }

            this.navigationService.AfterClose -= Reload;
            await this.navigationService.Close(this);
        }
    }
}
