/*
 * Backs the nameplate tab of a device detail screen. It loads a device and its site, builds
 * editable property view models from the expertise definitions, and exposes the photos, visual
 * state, imminent danger and obsolescence of that device to the view. Initialize must follow
 * SetParameter, because it reads the device id, site id and audit type from the stored parameter.
 * Edits to product identifiers, catalog searches and QR code scans all end in RefreshNameplate,
 * which looks for a single catalog reference and copies its values into the other properties.
 * Photo display state lives in two status fields that photo sync events update, and Save writes
 * changed values back through the services.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.extensions.Customers;
using dorvefen.crossplatform.viewmodels.Devices.Parameters;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.Image;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Synchronization;
using dorvefen.crossplatform.core.Synchronization.Photo;
using dorvefen.viewmodels.Photo;
using dorvefen.crossplatform.core.WorkModel.Nameplate;
using dorvefen.crossplatform.viewmodels.Helpers.Photos;
using dorvefen.crossplatform.viewmodels.Photo.Parameters;
using dorvefen.crossplatform.viewmodels;
using dorvefen.crossplatform.viewmodels.Devices;
using dorvefen.crossplatform.viewmodels.Devices.Nameplate;
using dorvefen.crossplatform.core.Sites;
using MvvmCross.Logging;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using dorvefen.crossplatform.viewmodels.Selection.SearchCatalog;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using MvvmCross.Plugin.QrCode;
using System.IO;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.extension.Expertise;
using MvvmCross;
using System.Windows.Input;
using dorvefen.crossplatform.core.extensions;

namespace dorvefen.viewmodels.Devices.Nameplate
{
    /// <summary>
    /// The public Save, Clean, DeletePhoto and DeleteTechnicalPhoto methods let an owner of this
    /// view model drive persistence and cleanup directly. The commands below serve the bound view.
    /// </summary>
    public class DeviceNameplateViewModel : ExtendViewModel<DeviceDetailParameter, bool>, IDeviceViewModel
    {
        /// <summary>
        /// Holds the product-identifier view models taken from both property groups, in the order
        /// GetDevicePropertyValues yields them. That order matters:
        /// ClearProductIdentifierPropertyAndTheFollowingOnes and GetPropertiesToSet treat the list
        /// as a sequence. InitializeProductIdentifiers fills it and Clean empties it.
        /// </summary>
        private readonly List<ProductIdentifierPropertyValueViewModel> productIdentifiers = new List<ProductIdentifierPropertyValueViewModel>();
        /// <summary>
        /// Read once from the expertise in the constructor. It may be null, and
        /// SubscriptionToUpdateMandatoryProperties returns early in that case.
        /// </summary>
        private readonly IList<ExpMandatoryRule> mandatoryRules;
        private Device device;
        private Site site;
        /// <summary>
        /// Set by every visual state tap, including one that unchecks the current state, and never
        /// reset in this class. Save reads it to decide whether to call InheritVisualState.
        /// </summary>
        private bool hasVisualStateToSave;
        /// <summary>
        /// Raised before navigating to the photo manager and lowered when the result is handled. A
        /// result that arrives while it is false is ignored.
        /// </summary>
        private bool waitForImminentDangerImage;
        private bool showSecondaryProperties;
        /// <summary>
        /// Guards CloseExecute against running twice. Once true, it stays true for the life of the
        /// instance.
        /// </summary>
        private bool closeInProgress = false;
        /// <summary>
        /// Blocks a second QR scan while one is still running. It is reset in a finally block, so a
        /// failed scan does not leave the button dead.
        /// </summary>
        private bool isQrCodeTaskRunning;
        /// <summary>
        /// These two statuses choose between the real image and a placeholder in GetImagePath.
        /// ManagePhotoSynchronization and the sync event handlers are the only places that change
        /// them.
        /// </summary>
        private PhotoStatus devicePhotoStatus;
        private PhotoStatus technicalPhotoStatus;

        /// <summary>
        /// White and Red swap roles between the danger background and text colours. Grey99 is the
        /// fallback obsolescence colour.
        /// </summary>
        private static readonly System.Drawing.Color White = System.Drawing.Color.FromArgb(255, 255, 255);
        private static readonly System.Drawing.Color Red = System.Drawing.Color.FromArgb(255, 0, 0);
        private static readonly System.Drawing.Color DarkGrey = System.Drawing.Color.FromArgb(98, 100, 105);
        private static readonly System.Drawing.Color Grey99 = System.Drawing.Color.FromArgb("#999999".HexaColorToArgbColor());

        /// <summary>
        /// Assigned in the constructor. The null initialisers only hold until then.
        /// </summary>
        private readonly IImageHelper imageHelper = null;
        private readonly IDevicesHelper devicesHelper = null;
        private readonly ICatalogService catalogService = null;
        private readonly IDevicePropertyValuesService devicePropertyValuesService = null;
        private readonly IMvxQrCode mvxQrCode = null;
        private readonly IDevicesService devicesService = null;
        private readonly ISitesService sitesService = null;
        private readonly IPhotoSyncService photoSyncService = null;
        private readonly IExpertiseMandatoryRulesService expertiseMandatoryRulesService = null;

        public bool ShowObsolescence { get; private set; }
        public bool ShowVisualState { get; private set; }
        public bool ShowImminentDanger { get; private set; }
        public bool ShowTechnicalPhoto { get; private set; }
        public ObservableCollection<VisualStateItemViewModel> VisualStates { get; } = new ObservableCollection<VisualStateItemViewModel>();
        /// <summary>
        /// When IsImminentDanger is true, the background is Red and the text White. Otherwise the
        /// background is White and the text DarkGrey. Both colours are computed, so the
        /// IsImminentDanger setter raises change notifications for them.
        /// </summary>
        public Color DangerBackgroundColor { get { return IsImminentDanger ? Red : White; } }
        public Color DangerTextColor { get { return IsImminentDanger ? White : DarkGrey; } }

        /// <summary>
        /// Goes through GetImagePath, which returns the stored file only when the status is Done
        /// and the file exists. In every other case it returns a placeholder image.
        /// </summary>
        public string DeviceImagePath { get { return GetImagePath(device.LocalImageName, devicePhotoStatus); } }
        /// <summary>
        /// True only when the name is not blank and storage reports the file exists. A photo that
        /// is known on the server but not yet downloaded gives false here.
        /// </summary>
        public bool DeviceHasImage { get { return ImageExists(device.LocalImageName); } }

        public string DeviceTechnicalImagePath { get { return GetImagePath(device.TechnicalImageName, technicalPhotoStatus); } }
        public bool DeviceHasTechnicalImage { get { return ImageExists(device.TechnicalImageName); } }

        public bool IsImminentDanger
        {
            // Reads false whenever ShowImminentDanger is false, even if the device flag is set.
            // The setter below still writes the device flag directly.
            get { return ShowImminentDanger && device.IsImminentDanger; }
            set
            {
                // Only the in-memory device changes here. The value reaches storage when Save
                // calls UpdateExcept.
                device.IsImminentDanger = value;
                RaisePropertyChanged(() => IsImminentDanger);
                RaisePropertyChanged(() => DangerBackgroundColor);
                RaisePropertyChanged(() => DangerTextColor);
            }
        }
        public string ImminentDangerObservation
        {
            get { return device.ImminentDangerObservation; }
            set
            {
                device.ImminentDangerObservation = value;
                RaisePropertyChanged(() => ImminentDangerObservation);
            }
        }
        public string ImminentDangerRisk
        {
            get { return device.ImminentDangerRisk; }
            set
            {
                device.ImminentDangerRisk = value;
                RaisePropertyChanged(() => ImminentDangerRisk);
            }
        }
        public string ImminentDangerReco
        {
            get { return device.ImminentDangerReco; }
            set
            {
                device.ImminentDangerReco = value;
                RaisePropertyChanged(() => ImminentDangerReco);
            }
        }
        public bool ImminentDangerHasImage
        {
            get
            {
                // A server photo id counts as having an image even when no local file exists yet.
                // A local file without an id also counts.
                return device.ImminentDangerPhotoId.HasValue || ImageExists(device.ImminentDangerImageName);
            }
        }
        public Color ObsolescenceColor
        {
            get
            {
                // A blank obsolescence code gives Grey99. A code for which the expertise returns
                // no colour also gives Grey99. Otherwise the returned hexadecimal colour is
                // converted. The value is recomputed on each read, and OnObsolescenceChange raises
                // its change notification.
                if (string.IsNullOrWhiteSpace(device.ObsolescenceCode))
                {
                    return Grey99;
                }
                else
                {
                    var hexaColor = expertiseService.Expertise.GetObsoColor(device.DeviceTypeCode, device.ObsolescenceCode);
                    if (string.IsNullOrWhiteSpace(hexaColor))
                    {
                        return Grey99;
                    }
                    else
                    {
                        return Color.FromArgb(hexaColor.HexaColorToArgbColor());
                    }
                }
            }
        }

        public bool ShowSecondaryProperties
        {
            get { return showSecondaryProperties; }
            set
            {
                // The separator and the button label both depend on this flag, so their change
                // notifications are raised by name after it is set.
                SetProperty(ref showSecondaryProperties, value);
                RaisePropertyChanged("ShowSecondaryPropertiesSeparator");
                RaisePropertyChanged("LblShowSecondaryProperties");
            }
        }
        /// <summary>
        /// The separator shows only while secondary properties exist and are collapsed.
        /// </summary>
        public bool ShowSecondaryPropertiesSeparator { get { return CanShowSecondaryProperties && !ShowSecondaryProperties; } }
        /// <summary>
        /// Both of these enumerate the collections on each read. Before Initialize loads the
        /// properties, and after Clean, they are false.
        /// </summary>
        public bool CanShowSecondaryProperties { get { return SecondaryDeviceProperties.Any(); } }
        public bool CanDisplayQRCodeButton { get { return GetDevicePropertyValues().Any(); } }

        public ObservableCollection<DevicePropertyValueViewModel> PrimaryDeviceProperties { get; }
        public ObservableCollection<DevicePropertyValueViewModel> SecondaryDeviceProperties { get; }
        /// <summary>
        /// Both are fixed per instance: a translated label key and an icon file name.
        /// </summary>
        public string TabTitle { get => GetLabel("mobile.DeviceDetailView.Tabs.Nameplate.Title"); }
        public string IconName { get => "detail_icon.png"; }

        /// <summary>
        /// Raised with the photo type when a download of the device or technical photo completes or
        /// fails. On success it fires before the property change notifications; on error it fires
        /// after them.
        /// </summary>
        public event EventHandler<SyncPhotoType> DownloadComplete;

        public bool HasDownloadImageInProgress
        {
            get
            {
                // Asks the device entity on every read. PhotoBeingDownloading instead reads the
                // cached devicePhotoStatus, which only changes in ManagePhotoSynchronization and
                // the sync handlers.
                return device.HasAPhotoBeingDownloaded(SyncPhotoType.Device);
            }
        }
        public bool HasDownloadTechnicalImageInProgress
        {
            get
            {
                return device.HasAPhotoBeingDownloaded(SyncPhotoType.Technical);
            }
        }
        public bool PhotoBeingDownloading
        {
            get
            {
                return devicePhotoStatus == PhotoStatus.Download;
            }
        }
        public bool TechnicalBeingDownloading
        {
            get
            {
                return technicalPhotoStatus == PhotoStatus.Download;
            }
        }

        /// <summary>
        /// The expertiseService argument is only used to read the mandatory rules, so the expertise
        /// must already be loaded when this view model is constructed. Elsewhere the class uses an
        /// expertiseService member that is not declared in this class.
        /// </summary>
        public DeviceNameplateViewModel(IDevicePropertyValuesService devicePropertyValuesService,
                                        IDevicesHelper devicesHelper,
                                        IImageHelper imageHelper,
                                        ICatalogService catalogService,
                                        IMvxQrCode mvxQrCode,
                                        IDevicesService devicesService,
                                        ISitesService sitesService,
                                        IPhotoSyncService photoSyncService,
                                        IExpertiseService expertiseService,
                                        IExpertiseMandatoryRulesService expertiseMandatoryRulesService)
        {
            this.catalogService = catalogService;
            this.devicePropertyValuesService = devicePropertyValuesService;
            this.devicesHelper = devicesHelper;
            this.imageHelper = imageHelper;
            this.mvxQrCode = mvxQrCode;
            this.devicesService = devicesService;
            this.sitesService = sitesService;
            this.photoSyncService = photoSyncService;
            this.expertiseMandatoryRulesService = expertiseMandatoryRulesService;
            // Only the list reference is kept. If the expertise later replaces its list with
            // another, this view model keeps the old one.
            mandatoryRules = expertiseService.Expertise.MandatoryRules;

            PrimaryDeviceProperties = new ObservableCollection<DevicePropertyValueViewModel>();
            SecondaryDeviceProperties = new ObservableCollection<DevicePropertyValueViewModel>();

            // Every command is created once, here, and bound for the life of the view model. The
            // async ones await their Execute methods.
            AddImminentDangerPhotoCommand = new MvxAsyncCommand(AddImminentDangerPhotoCommandExecute);
            CaptureQRCodeCommand = new MvxAsyncCommand(CaptureQRCodeCommandExecute);
            DeletePhotoCommand = new MvxAsyncCommand(DeletePhotoCommandExecute);
            DeleteTechnicalPhotoCommand = new MvxAsyncCommand(DeleteTechnicalPhotoCommandExecute);
            SelectVisualStateCommand = new MvxCommand<VisualStateItemViewModel>(SelectVisualStateCommandExecute);
            ShowSecondaryPropertiesCommand = new MvxCommand(ShowSecondaryPropertiesCommandExecute);
            TakePhotoCommand = new MvxAsyncCommand(TakePhotoCommandExecute);
            TakePhotoFromGalleryCommand = new MvxAsyncCommand(TakePhotoFromGalleryCommandExecute);
            TakeTechnicalPhotoCommand = new MvxAsyncCommand(TakeTechnicalPhotoCommandExecute);
            TakeTechnicalPhotoFromGalleryCommand = new MvxAsyncCommand(TakeTechnicalPhotoFromGalleryCommandExecute);
        }

        public void SetParameter(DeviceDetailParameter parameter)
        {
            // Initialize reads this field, so this method must run first.
            this.parameter = parameter;
        }

        public override async Task Initialize()
        {
            // The step order is fixed. Every later step reads device or site, and SetVisualStates
            // depends on SetViewRights. Product identifiers and mandatory rules both scan the
            // properties loaded just before them.
            TranslateShowProgressMessage("mobile.view.DeviceDetailView.InitNameplate");
            // Every later member reads device and site, so these two lookups come first.
            device = devicesService.GetById(parameter.DeviceId);
            site = sitesService.GetById(parameter.SiteId);

            ManagePhotoSynchronization(SyncPhotoType.Device);
            ManagePhotoSynchronization(SyncPhotoType.Technical);
            // SyncPhotoType.Danger hits the default branch of ManagePhotoSynchronization. It
            // returns there without subscribing or computing a status.
            ManagePhotoSynchronization(SyncPhotoType.Danger);
            SetViewRights();

            // One fetch of the saved values is shared by both property groups.
            var devicePropertyValues = devicePropertyValuesService.Get(device.Id);
            LoadProperties(PrimaryDeviceProperties, false, devicePropertyValues);
            LoadProperties(SecondaryDeviceProperties, true, devicePropertyValues);
            SetVisualStates();
            InitializeProductIdentifiers();
            // Sets the initial IsMandatory flags before any handler is attached, so they reflect
            // the loaded values.
            await RefreshMandatoryProperties();
            SubscriptionToUpdateMandatoryProperties();
            // Reached only when every step above completes. An exception leaves the progress
            // message shown.
            HideProgressMessage();
        }

        public string LblObsolescence { get { return GetLabel("mobile.view.DeviceDetailView.LblObsolescence"); } }
        public string LblEtatVisuel { get { return GetLabel("mobile.view.DeviceDetailView.LblEtatVisuel"); } }
        public string LblTechnicalPhoto { get { return GetLabel("mobile.view.DeviceDetailView.LblTechnicalPhoto"); } }
        public string LblIsImminentDanger { get { return GetLabel("mobile.view.DeviceDetailView.LblIsImminentDanger.name"); } }
        public string LblIsImminentDangerObservation { get { return GetLabel("mobile.view.DeviceDetailView.LblIsImminentDanger.observation"); } }
        public string LblIsImminentDangerRisk { get { return GetLabel("mobile.view.DeviceDetailView.LblIsImminentDanger.risk"); } }
        public string LblIsImminentDangerReco { get { return GetLabel("mobile.view.DeviceDetailView.LblIsImminentDanger.reco"); } }
        public string LblShowSecondaryProperties
        {
            get
            {
                // The label reads "less" while the secondary group is expanded and "more" while it
                // is collapsed.
                return ShowSecondaryProperties
                    ? GetLabel("mobile.view.DeviceDetailView.LblShowLess")
                    : GetLabel("mobile.view.DeviceDetailView.LblShowMore");
            }
        }

        private IEnumerable<DevicePropertyValueViewModel> GetDevicePropertyValues()
        {
            // Concat is lazy, so each call sees the current contents of both collections, primary
            // group first. Lookups by code with FirstOrDefault therefore prefer a primary
            // property.
            return PrimaryDeviceProperties.Concat(SecondaryDeviceProperties);
        }

        private void LoadProperties(ObservableCollection<DevicePropertyValueViewModel> properties, bool isSecondaryGroup, IList<DevicePropertyValue> devicePropertyValues)
        {
            // Creates one view model per property definition code that the expertise returns for
            // the device type, group and audit type, in the order the expertise returns them.
            foreach (var propertyDefCode in expertiseService.Expertise.GetDevicePropertyDefs(device.DeviceTypeCode, isSecondaryGroup, parameter.AuditType))
            {
                var deviceProperty = CreateProperty(propertyDefCode, devicePropertyValues);
                properties.Add(deviceProperty);
            }
        }

        private DevicePropertyValueViewModel CreateProperty(string propertyDefCode, IList<DevicePropertyValue> devicePropertyValues)
        {
            // Takes the first saved value with a matching code. A definition with no saved row
            // gets an empty value and id 0.
            var devicePropertyValue = devicePropertyValues.FirstOrDefault(e => e.PropertyDefCode == propertyDefCode);
            var value = devicePropertyValue is object ? devicePropertyValue.Value : string.Empty;
            var id = devicePropertyValue is object ? devicePropertyValue.Id : 0;
            var propertyDef = expertiseService.Expertise.GetPropertyDef(propertyDefCode);
            var deviceProperty = CreateProperty(propertyDef);
            // The handler is attached before Init runs, so any PropertyUpdated event that Init
            // raises already reaches OnPropertyUpdated.
            deviceProperty.PropertyUpdated += OnPropertyUpdated;
            deviceProperty.Init(device.DeviceTypeCode, propertyDef, value, id);
            return deviceProperty;
        }

        private DevicePropertyValueViewModel CreateProperty(ExpPropertyDef propertyDef)
        {
            // Type is checked before format. A product-identifier type always gets
            // ProductIdentifierPropertyValueViewModel, whatever its format. Other types fall back
            // to the Text, Year or Number format. Any other format throws NotSupportedException,
            // which stops Initialize.
            var deviceProperty = CreateProperty((ExpPropertyDefType)propertyDef.ExpPropertyDefType);
            if (deviceProperty == null)
            {
                deviceProperty = CreateProperty((ExpPropertyDefFormat)propertyDef.ExpPropertyDefFormat);
            }
            if (deviceProperty == null)
            {
                throw new NotSupportedException("Unknown device property");
            }
            return deviceProperty;
        }

        private DevicePropertyValueViewModel CreateProperty(ExpPropertyDefType propertyType)
        {
            DevicePropertyValueViewModel deviceProperty = null;

            if (propertyType.IsProductIdentifier())
            {
                // Builds a new instance through the MvvmCross container, with its constructor
                // dependencies resolved. Each property therefore gets its own view model.
                deviceProperty = Mvx.IoCProvider.IoCConstruct<ProductIdentifierPropertyValueViewModel>();
            }
            
            return deviceProperty;
        }

        private DevicePropertyValueViewModel CreateProperty(ExpPropertyDefFormat propertyFormat)
        {
            DevicePropertyValueViewModel deviceProperty = null;

            switch (propertyFormat)
            {
                case ExpPropertyDefFormat.Text:
                    deviceProperty = Mvx.IoCProvider.IoCConstruct<StringPropertyValueViewModel>();
                    break;
                case ExpPropertyDefFormat.Year:
                    deviceProperty = Mvx.IoCProvider.IoCConstruct<YearPropertyValueViewModel>();
                    break;
                case ExpPropertyDefFormat.Number:
                    deviceProperty = Mvx.IoCProvider.IoCConstruct<NumberPropertyValueViewModel>();
                    break;
            }

            return deviceProperty;
        }

        public IMvxAsyncCommand CaptureQRCodeCommand { get; }
        public IMvxAsyncCommand TakePhotoCommand { get; }
        public IMvxAsyncCommand TakePhotoFromGalleryCommand { get; }
        public IMvxAsyncCommand TakeTechnicalPhotoCommand { get; }
        public IMvxAsyncCommand TakeTechnicalPhotoFromGalleryCommand { get; }
        public IMvxAsyncCommand DeleteTechnicalPhotoCommand { get; }
        public IMvxAsyncCommand DeletePhotoCommand { get; }
        public ICommand AddImminentDangerPhotoCommand { get; }
        public ICommand SelectVisualStateCommand { get; }
        public IMvxCommand ShowSecondaryPropertiesCommand { get; }

        private async Task CaptureQRCodeCommandExecute()
        {
            // A tap during a running scan returns at once, without showing a progress message.
            if (isQrCodeTaskRunning)
            {
                return;
            }

            TranslateShowProgressMessage("mobile.view.DeviceNameplateViewModel.LoadingQrCodeScanner");
            isQrCodeTaskRunning = true;
            var scanResult = default(ScanResult);

            try
            {
                scanResult = await mvxQrCode.Scan(GetLabel("mobile.view.DeviceNameplateViewModel.QRCodeCapture"), string.Empty, GetLabel("mobile.view.DeviceNameplateViewModel.CameraNotSupported"));
                await Task.Delay(250);

                // A success with blank text matches neither branch, and neither does a cancelled
                // scan or any other status. Those cases end with no toast and no change to the
                // nameplate.
                if (scanResult.ScanStatus == ScanStatus.Success && !string.IsNullOrWhiteSpace(scanResult.Result?.Text))
                {
                    // Only non-blank text from a successful scan reaches this point.
                    await ManageQrCodeResult(scanResult.Result.Text);
                }
                else if (scanResult.ScanStatus == ScanStatus.Error)
                {
                    TranslateShowToast("mobile.view.DeviceNameplateViewModel.ErrorWhileQrCodeReading");
                }
            }
            catch (Exception exception)
            {
                // The exception is logged, shown to the user as a toast and tracked with the
                // device and parent identifiers, so the command itself completes normally.
                Logger.Error(exception, $"Error while scanning a qr code on device {device.Id} (device type {device.DeviceTypeCode}");
                TranslateShowToast("mobile.view.DeviceNameplateViewModel.ErrorWhileQrCodeReading");
                Error.Track(Error.Create(exception)
                                 .WithParameter("Device type code", device?.DeviceTypeCode)
                                 .WithParameter("Device Id", device?.Id)
                                 .WithParameter("Device SyncId", device?.SyncDeviceId)
                                 .WithParameter("Parent device Id", device?.DeviceParentId)
                                 .WithParameter("Parent device SyncId", device?.SyncParentDeviceId)
                                 .WithAttachment("QRContent.txt", scanResult.Result?.Text));
            }
            finally
            {
                HideProgressMessage();
                isQrCodeTaskRunning = false;
            }
        }

        private async Task TakePhotoCommandExecute()
        {
            // The camera and gallery commands differ only in how the picture is obtained. Both
            // device-photo commands end in ManageNewDeviceImage, and both technical-photo commands
            // end in ManageNewTechnicalImage.
            var imageResult = await imageHelper.TakePicture(site);
            ManageNewDeviceImage(imageResult);
        }
        private async Task TakePhotoFromGalleryCommandExecute()
        {
            var imageResult = await imageHelper.ChoosePicture(site);
            ManageNewDeviceImage(imageResult);
        }
        private async Task TakeTechnicalPhotoCommandExecute()
        {
            var imageResult = await imageHelper.TakePicture(site);
            ManageNewTechnicalImage(imageResult);
        }
        private async Task TakeTechnicalPhotoFromGalleryCommandExecute()
        {
            var imageResult = await imageHelper.ChoosePicture(site);
            ManageNewTechnicalImage(imageResult);
        }
        private async Task DeleteTechnicalPhotoCommandExecute()
        {
            await DeleteTechnicalPhoto();
        }
        private async Task DeletePhotoCommandExecute()
        {
            await DeletePhoto();
        }
        private void ManageNewDeviceImage(ImageResult imageResult)
        {
            // A cancelled or failed picker leaves the existing photo untouched.
            if (!imageResult.Success)
            {
                return;
            }
            // The old photo is removed from sync and from disk before the new path is set, because
            // DeletePicture uses the name still on the device.
            if (DeviceHasImage)
            {
                photoSyncService.Delete(site.Id, device, SyncPhotoType.Device);
                imageHelper.DeletePicture(device.LocalImageName);
            }
            device.SetImageFilePath(imageResult.Path);
            // Queues the upload of the new file. ManagePhotoSynchronization then recomputes the
            // status from the new path and attaches the handlers again.
            photoSyncService.Upload(device, site, SyncPhotoType.Device);
            ManagePhotoSynchronization(SyncPhotoType.Device);
            RaisePropertyChanged(() => DeviceImagePath);
            RaisePropertyChanged(() => DeviceHasImage);
        }
        private void ManageNewTechnicalImage(ImageResult imageResult)
        {
            if (!imageResult.Success)
            {
                return;
            }
            if (DeviceHasTechnicalImage)
            {
                // Same order as for the device photo: the old technical file goes while
                // TechnicalImageName still names it.
                photoSyncService.Delete(site.Id, device, SyncPhotoType.Technical);
                imageHelper.DeletePicture(device.TechnicalImageName);
            }
            device.SetTechnicalImageFilePath(imageResult.Path);
            photoSyncService.Upload(device, site, SyncPhotoType.Technical);
            ManagePhotoSynchronization(SyncPhotoType.Technical);
            RaisePropertyChanged(() => DeviceTechnicalImagePath);
            RaisePropertyChanged(() => DeviceHasTechnicalImage);
        }

        private async Task AddImminentDangerPhotoCommandExecute()
        {
            // Set before the navigation, because ManageImminentDangerPhotoResult acts only while
            // it is true.
            waitForImminentDangerImage = true;

            Logger.Info($"Navigate to {nameof(PhotoManagerViewModel)} for device {device.Id}");
            // Passes the current danger photo id and image name, plus a fresh file path from the
            // site for a new capture.
            var parameter = new PhotoManagerParameter(device.Id, device.ImminentDangerPhotoId, device.ImminentDangerImageName, SyncPhotoType.Danger, site.GetNewImageFilePath(), site.Id);
            var result = await navigationService.Navigate<PhotoManagerViewModel, PhotoManagerParameter, PhotoManagerResult>(parameter);
            ManageImminentDangerPhotoResult(result);
        }

        private string GetImagePath(string imageName, PhotoStatus photoStatus)
        {
            string path;
            switch (photoStatus)
            {
                case PhotoStatus.Done:
                    // Example: status Done with the file missing gives the camera placeholder.
                    // Download gives photo_waiting, Error gives photo_broken, and None or any
                    // other status gives the camera. Real and placeholder paths both go through
                    // NativePath.
                    if (ImageExists(imageName))
                    {
                        path = imageName;
                    }
                    else
                    {
                        path = "Ressources/images/camera.png";
                    }
                    break;
                case PhotoStatus.Download:
                    path = "Ressources/images/photo_waiting.png";
                    break;
                case PhotoStatus.Error:
                    path = "Ressources/images/photo_broken.png";
                    break;
                case PhotoStatus.None:
                default:
                    path = "Ressources/images/camera.png";
                    break;
            }
            return storageService.NativePath(path);
        }

        private bool ImageExists(string imageName)
        {
            // The blank check comes first, so storage is never asked about a blank name.
            return !string.IsNullOrWhiteSpace(imageName) && storageService.Exists(imageName);
        }

        private void ManageImminentDangerPhotoResult(PhotoManagerResult photoResult)
        {
            if (!waitForImminentDangerImage)
            {
                return;
            }

            waitForImminentDangerImage = false;

            // A removal is checked before a change. When the photo manager reports neither, only
            // the ImminentDangerHasImage notification is raised.
            if (photoResult.PhotoRemoved)
            {
                photoSyncService.Delete(site.Id, device, SyncPhotoType.Danger);
                // The callback clears the danger image on the device. The sync delete runs before
                // the file is deleted.
                imageHelper.DeletePicture(photoResult.Path, () => device.DeleteImminentDangerImage());
            }
            else if (photoResult.PhotoHasChanged)
            {
                // The path is set before the upload is queued, because the upload reads the
                // device.
                device.SetImminentDangerImageFilePath(photoResult.Path);
                photoSyncService.Upload(device, site, SyncPhotoType.Danger);
            }
            RaisePropertyChanged(() => ImminentDangerHasImage);
        }

        private void SelectVisualStateCommandExecute(VisualStateItemViewModel item)
        {
            // Works as a single choice that can also be unchecked. Example: states A and B, with A
            // checked. Tapping B checks B, sets the code to B and unchecks A. Tapping B again
            // unchecks it and sets an empty code.
            item.StateChecked = !item.StateChecked;
            if (item.StateChecked)
            {
                device.VisualStateCode = item.Code;
            }
            else
            {
                device.VisualStateCode = string.Empty;
            }
            // Unchecks every other state, so at most one stays checked whichever item was tapped.
            foreach (var state in VisualStates)
            {
                if (state.Code != item.Code)
                {
                    state.StateChecked = false;
                }
            }

            hasVisualStateToSave = true;
        }

        private void ShowSecondaryPropertiesCommandExecute()
        {
            // The property setter raises the notifications for the separator and the label.
            ShowSecondaryProperties = !ShowSecondaryProperties;
        }

        protected override async Task CloseExecute()
        {
            if (closeInProgress)
            {
                return;
            }
            closeInProgress = true;
            // Removes the photo sync handlers before the close, so the service stops calling into
            // this instance. A second call returns at the guard above.
            ReleasePhotoSyncServiceEvents();
            await navigationService.Close(this);
        }

        private void SetViewRights()
        {
            // Example: a substation device whose user holds the imminent-danger right shows only
            // imminent danger. Site and sub-site devices show none of the four sections. The
            // technical photo depends only on the device type, not on any right.
            var isSiteDevice = expertiseService.Expertise.IsSiteDeviceTypeCode(device.DeviceTypeCode);
            var isSubSiteDevice = expertiseService.Expertise.IsSubSiteDeviceTypeCode(device.DeviceTypeCode);
            var isSubstationDevice = expertiseService.Expertise.IsSubstationDeviceTypeCode(device.DeviceTypeCode);

            ShowObsolescence = !isSubstationDevice && !isSubSiteDevice && !isSiteDevice && LoguedUser.HasRight("mobile.site.device.obsolescence") && expertiseService.Expertise.HasObsolescence(device.DeviceTypeCode, parameter.AuditType);
            ShowVisualState = !isSubstationDevice && !isSubSiteDevice && !isSiteDevice && LoguedUser.HasRight("mobile.site.device.visualstate") && expertiseService.Expertise.HasFindings(device.DeviceTypeCode, (int)ExpConstatRecType.VisualAppreciation, parameter.AuditType);
            ShowImminentDanger = !isSubSiteDevice && !isSiteDevice && LoguedUser.HasRight("mobile.site.device.imminentdanger");
            ShowTechnicalPhoto = !isSubstationDevice && !isSubSiteDevice && !isSiteDevice;
        }

        private void SetVisualStates()
        {
            if (!ShowVisualState)
            {
                return;
            }
            // Findings are ordered by Ordre. Each item starts checked only when its code equals
            // the device's visual state code. Clearing first keeps a repeated call from adding
            // duplicates.
            var findings = expertiseService.Expertise.GetFindings(device.DeviceTypeCode, (int)ExpConstatRecType.VisualAppreciation, parameter.AuditType);
            VisualStates.Clear();

            foreach (var visualState in from u in findings orderby u.Ordre select u)
            {
                VisualStates.Add(new VisualStateItemViewModel
                {
                    Code = visualState.Code,
                    StateChecked = device.VisualStateCode == visualState.Code,
                    Ordre = visualState.Ordre,
                    CheckImage = expertiseService.GetVisualStatusImage(visualState.SelectedImageName),
                    UncheckImage = expertiseService.GetVisualStatusImage(visualState.UnSelectedImageName)
                });
            }
        }

        /// <summary>
        /// Each call adds handlers to Synchronized and Error, first removing those of the same type,
        /// so a call again after a new photo keeps one of each. A handler removes itself after its
        /// first matching event, and CloseExecute removes all of them.
        /// </summary>
        private void ManagePhotoSynchronization(SyncPhotoType photoType)
        {
            int? photoId;
            // Read once and used both for the status and for the decision to request a download.
            var isDownloadInProgress = device.HasAPhotoBeingDownloaded(photoType);
            switch (photoType)
            {
                case SyncPhotoType.Device:
                    photoId = device.PhotoId;
                    photoSyncService.Synchronized -= PhotoSyncService_SynchronizedDevicePhoto;
                    photoSyncService.Error -= PhotoSyncService_ErrorDevicePhoto;
                    photoSyncService.Synchronized += PhotoSyncService_SynchronizedDevicePhoto;
                    photoSyncService.Error += PhotoSyncService_ErrorDevicePhoto;
                    devicePhotoStatus = ComputePhotoStatus(photoId, device.LocalImageName, isDownloadInProgress);
                    break;
                case SyncPhotoType.Technical:
                    photoId = device.TechnicalPhotoId;
                    photoSyncService.Synchronized -= PhotoSyncService_SynchronizedTechnicalPhoto;
                    photoSyncService.Error -= PhotoSyncService_ErrorTechnicalPhoto;
                    photoSyncService.Synchronized += PhotoSyncService_SynchronizedTechnicalPhoto;
                    photoSyncService.Error += PhotoSyncService_ErrorTechnicalPhoto;
                    technicalPhotoStatus = ComputePhotoStatus(photoId, device.TechnicalImageName, isDownloadInProgress);
                    break;
                // Any other photo type, such as Danger, leaves before the download request.
                default:
                    return;
            }

            // With no pending download, the status just computed stands. Otherwise a high-priority
            // download is requested unless the photo id is already queued, which avoids a
            // duplicate queue entry.
            if (!isDownloadInProgress)
            {
                return;
            }

            if (!photoSyncService.IsPhotoInQueue(photoId.Value))
            {
                photoSyncService.Download(site.Id, device, photoType, SyncPriority.High);
            }
        }

        private PhotoStatus ComputePhotoStatus(int? photoId, string photoPath, bool photoBeingDownloaded)
        {
            PhotoStatus photoStatus;
            // The order of checks sets priority: downloading, then nothing known (no id and a
            // blank path), then Done. Example: id 42 with a blank path and no download gives Done,
            // and GetImagePath then shows the camera placeholder because no file exists.
            if (photoBeingDownloaded)
            {
                photoStatus = PhotoStatus.Download;
            }
            else if (!photoId.HasValue && string.IsNullOrWhiteSpace(photoPath))
            {
                photoStatus = PhotoStatus.None;
            }
            else
            {
                photoStatus = PhotoStatus.Done;
            }
            return photoStatus;
        }

        private void OnObsolescenceChange()
        {
            // When obsolescence is hidden, the code is not recalculated at all.
            if (!ShowObsolescence)
            {
                return;
            }

            // Builds values from what the view models currently hold, not from storage, so unsaved
            // edits count. Only the value and the definition code are filled.
            var currentValues = GetDevicePropertyValues().Select(property => new DevicePropertyValue
            {
                Value = property.Value,
                PropertyDefCode = property.PropertyDef.PropertyDefCode
            }).ToList();
            // The result is written to the in-memory device. ObsolescenceColor then reads it.
            device.ObsolescenceCode = expertiseService.CalculateObsolescenceCode(currentValues, device);
            RaisePropertyChanged(() => ObsolescenceColor);
        }

        private void InitializeProductIdentifiers()
        {
            // Emptied first, so a repeated call does not hold the same view model twice.
            productIdentifiers.Clear();

            // Keeps the order of GetDevicePropertyValues, with the primary group first.
            productIdentifiers.AddRange(GetDevicePropertyValues().Where(p => p.IsProductIdentifier()).Select(p => p as ProductIdentifierPropertyValueViewModel));

            foreach (var productIdentifier in productIdentifiers)
            {
                // A cleared identifier triggers a clear of it and of the identifiers after it. An
                // open request starts a catalog search.
                productIdentifier.PropertyCleared += OnProductIdentifierCleared;
                productIdentifier.OpenCatalog += OpenCatalog;
            }
        }

        private async void OnPropertyUpdated(object sender, PropertyUpdatedEventArgs eventArg)
        {
            // An event marked for obsolescence only recomputes obsolescence, even if it also asks
            // for a nameplate refresh.
            if (eventArg.IsObsolescence)
            {
                OnObsolescenceChange();
            }
            else if (eventArg.NeedToRefreshNameplate)
            {
                await RefreshNameplate();
            }
        }

        private async Task RefreshNameplate()
        {
            // Only identifiers whose value came from the catalog act as search criteria. The query
            // runs when ToList is called.
            var productIdentifiersFilled = productIdentifiers.Where(p => p.HasValueFromCatalog());
            var searchProductIdentifiersProperties = productIdentifiersFilled.Select(p => new SearchProperty(p.GetPropertyCode(), p.Value));
            var references = catalogService.GetReferences(device.DeviceTypeCode, searchProductIdentifiersProperties.ToList());

            // Runs before any early return, so mandatory flags are refreshed even when no single
            // reference results.
            await RefreshMandatoryProperties();

            // No reference at all: the error is logged and every value stays as it is.
            if (!references.Any())
            {
                Logger.Error("Nameplate - Refresh nameplate error - DeviceType " + device?.DeviceTypeCode + " has no catalog items.");
                return;
            }

            // Example: the identifiers match three references. The values of the previous
            // reference are cleared while its code is still set, then ProductRefCode becomes null.
            // Obsolescence is not recomputed on this path.
            if (references.Count > 1)
            {
                ClearProperties();
                device.ProductRefCode = null;
                return;
            }

            var newReference = references.First();

            // The same reference needs no change, so the values the user may have edited stay.
            if (device.ProductRefCode == newReference)
            {
                return;
            }
            // Clears the values that belong to the old reference before the new one is applied.
            // ClearProperties reads device.ProductRefCode, so it runs while that still holds the
            // old reference.
            ClearProperties();
            device.ProductRefCode = newReference;

            // Copies each non-identifier property that the catalog defines for the new reference.
            // Properties the catalog does not list keep their current value.
            var catalogProperties = catalogService.GetDevicePropertiesByRef(device.DeviceTypeCode, newReference);

            foreach (var deviceProperty in GetDevicePropertyValues().Where(p => !p.IsProductIdentifier()))
            {
                var property = catalogProperties.FirstOrDefault(p => p.PropertyDefcode == deviceProperty.PropertyDef.PropertyDefCode);
                if (property is null)
                {
                    continue;
                }
                // Year values are set without triggering their own obsolescence computation. The
                // single OnObsolescenceChange call after the loop covers all of them.
                if (deviceProperty is YearPropertyValueViewModel yearProperty)
                {
                    yearProperty.SetValueWithoutObsoCompute(property.Value);
                }
                else
                {
                    deviceProperty.Value = property.Value;
                }
            }
            OnObsolescenceChange();
        }

        private async void OnProductIdentifierCleared(object sender, PropertyClearedEventArgs e)
        {
            TranslateShowProgressMessage("mobile.view.DeviceDetailView.RefreshNameplate");
            // The event's nullable property type is read through Value here.
            await ClearProductIdentifierPropertyAndTheFollowingOnes(e.PropertyType.Value);
            HideProgressMessage();
        }

        private async void OpenCatalog(object sender, EventArgs e)
        {
            // Any sender other than a product-identifier view model is ignored.
            var itemToSet = sender as ProductIdentifierPropertyValueViewModel;
            if (itemToSet is null)
            {
                return;
            }

            await OpenCatalog(itemToSet);
        }

        private async Task OpenCatalog(ProductIdentifierPropertyValueViewModel itemToSet)
        {
            // The search is pre-filtered by the other identifiers. Its result is applied, and
            // RefreshNameplate follows.
            var parameter = GetFilterParameter(itemToSet);
            var result = await navigationService.Navigate<SearchCatalogViewModel, SearchCatalogParameter, SearchCatalogResult>(parameter);
            await UpdateProductIdentifiersFromSearchCatalog(result);
        }

        private async Task ClearAllProductIdentifier()
        {
            // Clearing from the first identifier clears every identifier. With none, nothing is
            // cleared and no refresh runs.
            var firstProperty = productIdentifiers.FirstOrDefault();
            if (firstProperty is null)
            {
                return;
            }
            await ClearProductIdentifierPropertyAndTheFollowingOnes(firstProperty.GetPropertyType());
        }

        private async Task ClearProductIdentifierPropertyAndTheFollowingOnes(ExpPropertyDefType propertyTypeToClear)
        {
            // The flag latches once the matching type is reached. Example: list A, B, C; clearing
            // B clears B and C and keeps A. A type not in the list clears nothing, but
            // RefreshNameplate still runs.
            var toClear = false;

            foreach (var property in productIdentifiers)
            {
                toClear |= propertyTypeToClear == property.GetPropertyType();
                if (toClear)
                {
                    property.ClearValue();
                }
            }
            await RefreshNameplate();
        }

        private void ClearProperties()
        {
            // Only non-identifier properties that the catalog defines for the current
            // ProductRefCode are set to null. Values of other codes stay as entered.
            var catalogProperties = catalogService.GetDevicePropertiesByRef(device.DeviceTypeCode, device.ProductRefCode);

            foreach (var deviceProperty in GetDevicePropertyValues().Where(p => !p.IsProductIdentifier()))
            {
                if (catalogProperties.Any(p => p.PropertyDefcode == deviceProperty.PropertyDef.PropertyDefCode))
                {
                    deviceProperty.Value = null;
                }
            }
        }

        private async Task ManageQrCodeResult(string text)
        {
            QrCodeResult qrCodeResults = await devicesHelper.GetPropertiesForQRCodeValue(device.DeviceTypeCode, text);

            // A scan that yields no values only shows a toast. The nameplate is not touched.
            if (!qrCodeResults.PropertyValues.Any())
            {
                TranslateShowToast("mobile.view.DeviceNameplateViewModel.QRCodeNotMatchingToCurrentDevice");
                return;
            }

            // Clears every identifier, which also runs a RefreshNameplate, before the scanned
            // values are applied.
            await ClearAllProductIdentifier();

            foreach (var property in qrCodeResults.PropertyValues)
            {
                // Scanned codes without a matching view model are skipped.
                var propertyViewModel = GetDevicePropertyValues().FirstOrDefault(p => p.GetPropertyCode().Equals(property.PropertyDefcode));
                if (propertyViewModel is null)
                {
                    continue;
                }

                if (propertyViewModel is ProductIdentifierPropertyValueViewModel productIdentifier)
                {
                    // An identifier takes the scanned value as a catalog selection, with free
                    // input turned off. Other properties take it through UpdateValue.
                    productIdentifier.IsFreeInput = false;
                    productIdentifier.SelectedProperty = new CatalogProperty
                    {
                        Translation = property.Translation,
                        Value = property.Value
                    };
                }
                else
                {
                    propertyViewModel.UpdateValue(property);
                }
            }

            // The serial number comes from a separate field of the scan result. It is applied to
            // the property whose code the expertise maps to the SerialNumber type, if that
            // property is loaded.
            var serialNumberViewModel = GetDevicePropertyValues().FirstOrDefault(p => p.GetPropertyCode().Equals(expertiseService.Expertise.GetPropertyDefCodeByType(ExpPropertyDefType.SerialNumber)));
            if (serialNumberViewModel != null)
            {
                serialNumberViewModel.UpdateValue(qrCodeResults.SerialNumberValue);
            }
        }

        /// <summary>
        /// Arbitrary rules (no condition) are not watched. For every other rule, both the condition
        /// property and the target property are watched, and each code is subscribed once.
        /// </summary>
        private void SubscriptionToUpdateMandatoryProperties()
        {
            if (mandatoryRules is null)
            {
                return;
            }

            // This query is lazy and is enumerated twice, once for the condition codes and once
            // for the target codes.
            var sourceRules = mandatoryRules.Where(x => x.SourceType != MandatoryRuleSourceTypeFlag.Arbitrary);
            var subscribedPropertyCodes = sourceRules.Select(x => x.ConditionPropertyCode).Concat(sourceRules.Select(x => x.PropertyDefCode)).Distinct();

            foreach (var propertyCode in subscribedPropertyCodes)
            {
                SubscriptionToUpdateMandatoryProperties(GetDevicePropertyValues(), propertyCode);
            }
        }

        private void SubscriptionToUpdateMandatoryProperties(IEnumerable<DevicePropertyValueViewModel> properties, string propertyCode)
        {
            // A code not loaded on this nameplate is skipped. For a loaded one, the view model is
            // flagged as a mandatory condition and its updates trigger a refresh.
            var property = properties.FirstOrDefault(x => x.GetPropertyCode() == propertyCode);
            if (property is null)
            {
                return;
            }
            property.IsMandatoryCondition(true);
            property.MandatoryConditionUpdated += UpdateMandatoryProperties;
        }

        /// <summary>
        /// This is an async void event handler, so exceptions from RefreshMandatoryProperties are
        /// not returned to the raiser.
        /// </summary>
        private async void UpdateMandatoryProperties(object sender, MandatoryConditionUpdatedEventArgs e)
        {
            await RefreshMandatoryProperties();
        }

        private async Task RefreshMandatoryProperties()
        {
            var nameplate = GetDevicePropertyValues();
            // Sends every current code and value to the rules service.
            var mandatoryProperties = await expertiseMandatoryRulesService.GetMandatoryProperties(nameplate.Select(p => new PropertyValue { Code = p.GetPropertyCode(), Value = p.Value }).ToList(), device.DeviceTypeCode);
            foreach (var deviceProperty in nameplate)
            {
                // Sets IsMandatory for every property, including clearing it. Example: the service
                // returns {X}, so X becomes mandatory and every other property loses the flag.
                deviceProperty.IsMandatory = mandatoryProperties.Contains(deviceProperty.GetPropertyCode());
            }
        }

        public async Task<bool> DeletePhoto()
        {
            // The helper receives the existence flag, the file name, a confirmation callback and a
            // callback that clears the device image. The sync delete and the notifications happen
            // only when it reports true, and that result is returned to the caller.
            var deleteResult = await imageHelper.DeletePicture(DeviceHasImage, device.LocalImageName, () => AskForPhotoDeletion(), () => device.DeleteImage());
            if (deleteResult)
            {
                photoSyncService.Delete(site.Id, device, SyncPhotoType.Device);
                await RaisePropertyChanged(() => DeviceImagePath);
                await RaisePropertyChanged(() => DeviceHasImage);
            }
            return deleteResult;
        }
        public async Task<bool> DeleteTechnicalPhoto()
        {
            // Mirrors DeletePhoto for the technical photo fields.
            var deleteResult = await imageHelper.DeletePicture(DeviceHasTechnicalImage, device.TechnicalImageName, () => AskForPhotoDeletion(), () => device.DeleteTechnicalImage());
            if (deleteResult)
            {
                photoSyncService.Delete(site.Id, device, SyncPhotoType.Technical);
                await RaisePropertyChanged(() => DeviceTechnicalImagePath);
                await RaisePropertyChanged(() => DeviceHasTechnicalImage);
            }
            return deleteResult;
        }

        public Task Save(bool canInheritProperties)
        {
            // Only changed properties are saved, and canInheritProperties is passed through
            // unchanged.
            if (GetDevicePropertyValues().Any(property => property.HasChanged))
            {
                var propertyValues = GetDevicePropertyValues().Where(property => property.HasChanged).Select(d => d.GetSaveProperty(device.Id));
                devicesHelper.SavePropertiesByDevice(device.Id, propertyValues, canInheritProperties);
            }
            // Writes the device entity, except for the properties listed by
            // Device.SyncPhotoProperties().
            devicesService.UpdateExcept(device, Device.SyncPhotoProperties());
            if (hasVisualStateToSave)
            {
                // Visual state inheritance runs only after a visual state tap during the life of
                // this view model.
                devicesHelper.InheritVisualState(device);
            }
            // All the work above is synchronous, so a completed task is returned.
            return Task.CompletedTask;
        }

        public void Clean()
        {
            // Detaches the PropertyCleared and PropertyUpdated handlers and empties the three
            // lists. The photo sync handlers are released in CloseExecute, not here. Afterwards
            // Save writes no properties and CanDisplayQRCodeButton is false.
            foreach (var productIdentifier in productIdentifiers)
            {
                productIdentifier.PropertyCleared -= OnProductIdentifierCleared;
            }
            productIdentifiers.Clear();

            foreach (var deviceProperty in GetDevicePropertyValues())
            {
                deviceProperty.PropertyUpdated -= OnPropertyUpdated;
            }

            PrimaryDeviceProperties.Clear();
            SecondaryDeviceProperties.Clear();
        }

        private SearchCatalogParameter GetFilterParameter(ProductIdentifierPropertyValueViewModel itemToSet)
        {
            // The initial search text is the translated value when one is set. The dependencies
            // are the other filled identifiers, and PropertiesToSet says which identifiers the
            // search may fill.
            return new SearchCatalogParameter()
            {
                InitialValue = itemToSet.HasValue ? itemToSet.TranslatedValue : string.Empty,
                DependencyProperties = GenerateSearchPropertyList(itemToSet.GetPropertyType()),
                DeviceTypeCodes = new List<string> { device.DeviceTypeCode },
                PropertiesToSet = GetPropertiesToSet(itemToSet)
            };
        }

        private IList<ExpPropertyDefType> GetPropertiesToSet(DevicePropertyValueViewModel firstPropertyToSet)
        {
            var propertiesToSet = new List<ExpPropertyDefType>();
            var propertiesAfter = new List<ExpPropertyDefType>();
            var propertiesBefore = new List<ExpPropertyDefType>();

            // Example: identifiers A, B, C, D with the search started from C. A is empty, B is
            // filled and D is empty. The flag flips at C, so A is before, B is skipped and D is
            // after. The result is C, D, A. A start type not in the list leaves everything before
            // it.
            var isBefore = true;
            foreach (var property in productIdentifiers)
            {
                if (property.GetPropertyType() == firstPropertyToSet.GetPropertyType())
                {
                    isBefore = !isBefore;
                    continue;
                }
                // Filled and free-input identifiers are never offered for the search to set.
                if (property.HasValue || property.IsFreeInput)
                {
                    continue;
                }
                if (isBefore)
                {
                    propertiesBefore.Add(property.GetPropertyType());
                }
                else
                {
                    propertiesAfter.Add(property.GetPropertyType());
                }
            }

            propertiesToSet.Add(firstPropertyToSet.GetPropertyType());
            propertiesToSet.AddRange(propertiesAfter);
            propertiesToSet.AddRange(propertiesBefore);

            return propertiesToSet;
        }

        private List<SearchProperty> GenerateSearchPropertyList(ExpPropertyDefType? propertyDefTypeToAvoid)
        {
            var searchList = new List<SearchProperty>();
            // The searched item, free-input identifiers and empty ones are excluded. The search
            // code comes from the expertise mapping of each type.
            var properties = productIdentifiers.Where(p => p.HasValue && !p.IsFreeInput && p.GetPropertyType() != propertyDefTypeToAvoid);
            foreach (var property in properties)
            {
                searchList.Add(new SearchProperty(expertiseService.Expertise.GetPropertyDefCodeByType(property.GetPropertyType()), property.Value));
            }
            return searchList;
        }

        private async Task UpdateProductIdentifiersFromSearchCatalog(SearchCatalogResult result)
        {
            // A cancelled search changes nothing and skips the refresh.
            if (result.Cancelled)
            {
                return;
            }
            UpdateProductIdentifierProperties(result.Result);
            await RefreshNameplate();
        }

        private void UpdateProductIdentifierProperties(IDictionary<ExpPropertyDefType, CatalogProperty> propertiesToUpdate)
        {
            foreach (var propertyType in propertiesToUpdate.Keys)
            {
                // A returned type with no matching identifier is logged and skipped. The others
                // are applied, then RefreshNameplate runs once.
                var item = productIdentifiers.FirstOrDefault(p => p.GetPropertyType() == propertyType);
                if (item is object)
                {
                    item.SelectedProperty = propertiesToUpdate[propertyType];
                }
                else
                {
                    Logger.Error($"Update product identifier error - ExpPropertyDefType '{propertyType}' not found.");
                }
            }
        }

        #region PhotoSyncService management

        private void PhotoSyncService_SynchronizedDevicePhoto(object sender, SyncEventArgs<PhotoQueueItem> e)
        {
            // Reacts only to a download of this device's current photo. Other queue items
            // are ignored and the handler stays subscribed.
            if (device?.PhotoId is null || e.QueueItem.Action != SyncAction.Download || e.QueueItem.PhotoType != SyncPhotoType.Device || e.QueueItem.PhotoId != device.PhotoId)
            {
                return;
            }

            // Re-reads the device to get the stored local file name, which is copied onto the
            // in-memory device with the same photo id.
            var refreshedDevice = devicesService.GetById(device.Id);
            if (refreshedDevice is object)
            {
                device.SetImageFilePath(refreshedDevice.LocalImageName, device.PhotoId, false);
                devicePhotoStatus = PhotoStatus.Done;
                DownloadComplete?.Invoke(this, SyncPhotoType.Device);
                RaisePropertyChanged(() => DeviceImagePath);
                RaisePropertyChanged(() => DeviceHasImage);
                RaisePropertyChanged(() => PhotoBeingDownloading);
            }
            else
            {
                Logger.Error($"Device nameplate - Synchronized device photo - Unknown device, ID : {device.Id}");
            }

            // Detached after a matching event even when the device was not found, so this handler
            // reacts only once per subscription.
            photoSyncService.Synchronized -= PhotoSyncService_SynchronizedDevicePhoto;
            photoSyncService.Error -= PhotoSyncService_ErrorDevicePhoto;
        }

        private void PhotoSyncService_SynchronizedTechnicalPhoto(object sender, SyncEventArgs<PhotoQueueItem> e)
        {
            // Matches only a download of the current technical photo id. Any other event leaves
            // the handler attached.
            if (device?.TechnicalPhotoId is null || e.QueueItem.Action != SyncAction.Download || e.QueueItem.PhotoType != SyncPhotoType.Technical || e.QueueItem.PhotoId != device.TechnicalPhotoId)
            {
                return;
            }

            var refreshedDevice = devicesService.GetById(device.Id);
            if (refreshedDevice is object)
            {
                // Takes the technical file name from the stored device and marks the status Done
                // before the view is notified.
                device.SetTechnicalImageFilePath(refreshedDevice.TechnicalImageName, device.TechnicalPhotoId, false);
                technicalPhotoStatus = PhotoStatus.Done;
                DownloadComplete?.Invoke(this, SyncPhotoType.Technical);
                RaisePropertyChanged(() => DeviceTechnicalImagePath);
                RaisePropertyChanged(() => DeviceHasTechnicalImage);
                RaisePropertyChanged(() => TechnicalBeingDownloading);
            }
            else
            {
                Logger.Error($"Device nameplate - Synchronized technical photo - Unknown device, ID : {device.Id}");
            }

            // Detached after the first matching event, as with the device photo.
            photoSyncService.Synchronized -= PhotoSyncService_SynchronizedTechnicalPhoto;
            photoSyncService.Error -= PhotoSyncService_ErrorTechnicalPhoto;
        }

        private void PhotoSyncService_ErrorDevicePhoto(object sender, SyncEventArgs<PhotoQueueItem> e)
        {
            // Only a failed download of the current photo marks it as an error. Other failures keep
            // the current status.
            if (e.QueueItem.Action != SyncAction.Download || e.QueueItem.PhotoId != device.PhotoId)
            {
                return;
            }
            photoSyncService.Synchronized -= PhotoSyncService_SynchronizedDevicePhoto;
            photoSyncService.Error -= PhotoSyncService_ErrorDevicePhoto;
            // The Error status makes GetImagePath show the broken-photo placeholder. The handlers
            // are detached before the status changes.
            devicePhotoStatus = PhotoStatus.Error;
            RaisePropertyChanged(() => DeviceImagePath);
            RaisePropertyChanged(() => DeviceHasImage);
            RaisePropertyChanged(() => PhotoBeingDownloading);
            DownloadComplete?.Invoke(this, SyncPhotoType.Device);
        }

        private void PhotoSyncService_ErrorTechnicalPhoto(object sender, SyncEventArgs<PhotoQueueItem> e)
        {
            // Only a download for the current technical photo id counts as a failure here.
            if (e.QueueItem.Action != SyncAction.Download || e.QueueItem.PhotoId != device.TechnicalPhotoId)
            {
                return;
            }
            photoSyncService.Synchronized -= PhotoSyncService_SynchronizedTechnicalPhoto;
            photoSyncService.Error -= PhotoSyncService_ErrorTechnicalPhoto;
            // Error switches the technical image to the broken-photo placeholder until
            // ManagePhotoSynchronization runs again.
            technicalPhotoStatus = PhotoStatus.Error;
            RaisePropertyChanged(() => DeviceTechnicalImagePath);
            RaisePropertyChanged(() => DeviceHasTechnicalImage);
            RaisePropertyChanged(() => TechnicalBeingDownloading);
            DownloadComplete?.Invoke(this, SyncPhotoType.Technical);
        }

        private void ReleasePhotoSyncServiceEvents()
        {
            // Removes all four handlers, whether or not one of them already removed itself after
            // its event.
            photoSyncService.Synchronized -= PhotoSyncService_SynchronizedDevicePhoto;
            photoSyncService.Synchronized -= PhotoSyncService_SynchronizedTechnicalPhoto;
            photoSyncService.Error -= PhotoSyncService_ErrorDevicePhoto;
            photoSyncService.Error -= PhotoSyncService_ErrorTechnicalPhoto;
        }

        #endregion
    }
}
