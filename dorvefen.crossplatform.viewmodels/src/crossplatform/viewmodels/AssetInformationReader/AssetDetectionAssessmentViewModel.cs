/*
 * Runs the asset detection flow for one parent device, starting a scan as soon as the view is
 * first created and listing each detected item as a row with an editable quantity. ScanMoreCommand
 * navigates to the detection screen and adds the returned item, or closes this screen when nothing
 * was ever detected. ValidateCommand turns every row with a positive quantity into that many new
 * child devices under the parent. It saves their properties, updates status and obsolescence, and
 * closes with true. Closing by cancel returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.AssetInformationReader;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.viewmodels;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;

namespace dorvefen.crossplatform.viewmodels.AssetInformationReader
{
    public class AssetDetectionAssessmentViewModel : ExtendViewModel<AssetDetectionParameters, bool>
    {
        private readonly IImageHelper imageHelper;
        private readonly IDevicesService devicesService;
        private readonly ISitesHelper sitesHelper;
        private readonly IDevicesHelper devicesHelper;

        /// <summary>
        /// Ensures the automatic first scan in ViewCreated happens only once, even if the view is
        /// created again.
        /// </summary>
        private bool initialLaunch = true;

        public string Title => GetLabel("mobile.view.AssetDetectionAssesmentView.Title");
        public string LblCancel => GetLabel("mobile.dialog.cancel");
        public string LblOk => GetLabel("mobile.dialog.ok");
        public string LblNoDeviceAddedToast => GetLabel("mobile.view.SiteDevicesBulkInsertView.NoDeviceAddedToast");

        public MvxObservableCollection<AssetDetectionAssessmentItemViewModel> DetectedItems { get; } =
            new MvxObservableCollection<AssetDetectionAssessmentItemViewModel>();

        public IMvxAsyncCommand ValidateCommand { get; }

        public IMvxAsyncCommand ScanMoreCommand { get; }

        public AssetDetectionAssessmentViewModel(IDevicesService devicesService, ISitesHelper sitesHelper, IDevicesHelper devicesHelper, IImageHelper imageHelper)
        {
            this.devicesService = devicesService;
            this.sitesHelper = sitesHelper;
            this.devicesHelper = devicesHelper;
            this.imageHelper = imageHelper;

            ValidateCommand = new MvxAsyncCommand(ValidateCommandExecute);
            ScanMoreCommand = new MvxAsyncCommand(ScanMoreCommandExecute);
        }

        public override async Task Initialize()
        {
            // The progress indicator shown here stays up until ViewCreated hides it just before
            // the first scan.
            ShowProgressMessage("");

            await base.Initialize();

            this.TrackEvent("A user is starting using AIR tools");
        }

        public override void ViewCreated()
        {
            if (initialLaunch)
            {
                initialLaunch = false;
                HideProgressMessage();
                ScanMoreCommand.Execute();
            }
        }

        private async Task ValidateCommandExecute()
        {
            // A deferred query, evaluated again by Any, by TrackCreationEvent and by the loop,
            // each time reading the current quantities.
            var devices = DetectedItems
                .Where(item => item.Quantity > 0)
                .Select(item => item.GetAssetDetectionItem());

            if (!devices.Any())
            {
                ShowToast(LblNoDeviceAddedToast);
                return;
            }

            TranslateShowProgressMessage("mobile.view.SiteDevicesBulkInsertView.AddingDevice");

            // New devices are ranked after the parent's existing children. For example, with a max
            // rank of 3 and one item of quantity 2, the new devices get ranks 4 and 5.
            var maxRank = devicesService.GetChildrenMaxRank(parameter.ParentDevice.Id);

            var serialNumberCode = expertiseService.Expertise.GetPropertyDefCodeByType(ExpPropertyDefType.SerialNumber);

            var devicesToCreate = new List<Device>();

            TrackCreationEvent(devices);
            foreach (var device in devices)
            {
                // Each unit of quantity creates a separate device carrying the same properties.
                for (var i = 0; i < device.Quantity; i++)
                {
                    var newDevice = await sitesHelper.CreateDevice(parameter.ParentDevice, device.DeviceType,
                        expertiseLabelsService.GetString(device.DeviceType), maxRank + 1, false);

                    var deviceProperties = device.Properties
                        .Select(p => ConstructDeviceProperty(p.PropertyDefcode, p.Value, newDevice.Id)).ToList();

                    // The serial number property is added to every created device using the item's
                    // SerialNumber value, whether or not that value is set.
                    deviceProperties.Add(ConstructDeviceProperty(serialNumberCode, device.SerialNumber, newDevice.Id));

                    devicesHelper.SavePropertiesByDevice(newDevice.Id, deviceProperties, true);

                    // TXR status is computed only for devices that are not substation, sub-site or
                    // site types.
                    if (!expertiseService.Expertise.IsSubstationDeviceTypeCode(newDevice.DeviceTypeCode) &&
                        !expertiseService.Expertise.IsSubSiteDeviceTypeCode(newDevice.DeviceTypeCode) &&
                        !expertiseService.Expertise.IsSiteDeviceTypeCode(newDevice.DeviceTypeCode))
                    {
                        newDevice.TXRStatus = devicesHelper.ComputeDeviceTXRStatus(newDevice);
                    }

                    devicesToCreate.Add(newDevice);
                    // Increments the rank so that the next device, including those from later
                    // items, follows this one.
                    maxRank++;
                }
                // devicesToCreate is not cleared between items, so these calls receive every
                // device created so far in this validation.
                await devicesHelper.UpdateObsolescence(devicesToCreate);
                await devicesService.UpdateOnlyAsync(devicesToCreate, nameof(Device.TXRStatus));

                // Worst TXR status is recomputed on the parent itself when it is a substation,
                // sub-site or site. Otherwise it is recomputed on its PosteId, and skipped when
                // PosteId is null.
                if (expertiseService.Expertise.IsSubstationDeviceTypeCode(parameter.ParentDevice.DeviceTypeCode) ||
                    expertiseService.Expertise.IsSubSiteDeviceTypeCode(parameter.ParentDevice.DeviceTypeCode) ||
                    expertiseService.Expertise.IsSiteDeviceTypeCode(parameter.ParentDevice.DeviceTypeCode))
                {
                    devicesService.SetWorstTXRChildren(parameter.ParentDevice.Id);
                }
                else if (parameter.ParentDevice.PosteId != null)
                {
                    devicesService.SetWorstTXRChildren((int) parameter.ParentDevice.PosteId);
                }
            }

            HideProgressMessage();
            // Returning true tells the caller that devices were added.
            await navigationService.Close(this, true);
        }

        private static DevicePropertyValue ConstructDeviceProperty(string code, string value, int deviceId)
        {
            return new DevicePropertyValue
            {
                DeviceId = deviceId,
                PropertyDefCode = code,
                Value = value
            };
        }

        private void TrackCreationEvent(IEnumerable<AssetDetectionItem> devices)
        {
            var properties = new Dictionary<string, string>
            {
                {"Devices types added", string.Join("; ",
                    devices.Select(d => d.DeviceType + " quantity: " + d.Quantity))}
            };

            this.TrackEvent("A user used AIR and add devices", properties);
        }

        /// <summary>
        /// Closing this way returns false, and the detected items are discarded without creating
        /// devices.
        /// </summary>
        protected override async Task CloseExecute()
        {
            this.TrackEvent("A user have closed AIR without adding any devices");
            await navigationService.Close(this, false);
        }

        private async Task ScanMoreCommandExecute()
        {
            // If camera permission is refused and nothing has been detected yet, the screen has no
            // purpose and closes. When earlier items exist, it stays open.
            if (!await imageHelper.VerifyAndAskPermissions())
            {
                if (!DetectedItems.Any())
                {
                    await navigationService.Close(this, false);
                }
                
                return;
            }

            
            // Passes this screen's own parameters on and waits for one detected item, which is
            // null when detection ends without a result.
            var result = await navigationService.Navigate<AssetDetectionViewModel, AssetDetectionParameters, AssetDetectionItem>(parameter);

            if (result == null)
            {
                // adding the first item was cancelled (by user or the operation app), so we close
                if (!DetectedItems.Any())
                {
                    // When the view is not visible, the close is deferred until it appears.
                    if (ViewVisible)
                    {
                        await navigationService.Close(this, false);
                    }
                    else
                    {
                        CloseOnViewAppearing(false);
                    }
                }

                return;
            }

            CreateDetectedItemViewModel(result);
        }

        private void CreateDetectedItemViewModel(AssetDetectionItem item)
        {
            // Built through the IoC container so its settings service dependency is supplied; each
            // successful scan adds exactly one new row.
            var detectedItemViewModel = Mvx.IoCProvider.IoCConstruct<AssetDetectionAssessmentItemViewModel>();
            detectedItemViewModel.SetAssetDetectionItem(item);
            DetectedItems.Add(detectedItemViewModel);

            // Raised in addition to the collection's own change notification, so bindings on the
            // DetectedItems property itself are refreshed too.
            RaisePropertyChanged(nameof(DetectedItems));
        }
    }
}
