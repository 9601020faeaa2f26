/*
 * Lets the user choose which devices of a site tree become the root items of a diagnostic, whose
 * id is the int navigation parameter. Initialize loads the device tree and the stored root items,
 * keeps devices whose type is eligible as root plus any ancestors they need, and flattens them
 * depth-first into Devices with a nesting level. Tapping an item toggles it and clears the
 * selection of all its ancestors and descendants, so no selected item sits inside another.
 * Validate replaces the stored root items, requeues photo downloads for the devices in scope, and
 * closes with true; Cancel closes with false.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using dorvefen.viewmodels.Sites.SiteRootChooser;
using dorvefen.crossplatform.core.Devices;
using Device = dorvefen.crossplatform.core.Devices.Device;
using MvvmCross.ViewModels;
using MvvmCross.Commands;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using MvvmCross;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Synchronization.Photo;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core;

namespace dorvefen.crossplatform.viewmodels.Sites
{
    public class SiteRootChooserViewModel : ExtendViewModel<int, bool>
    {
        private readonly IDevicesService devicesService;
        private readonly IDiagnosticRootItemsService diagnosticRootItemsService;
        private readonly IPhotoSyncService photoSyncService;
        private readonly IDeviceFindingService findingService;
        private readonly IDiagnosticsService diagnosticsService;
        /// <summary>
        /// Whole device tree keyed by device id, filled in Initialize and read again by
        /// ComputeChildren during validation.
        /// </summary>
        private IDictionary<int, TreeViewDevice> devices;

        public bool TreeviewLoading
        {
            get => treeviewLoading;
            set => SetProperty(ref treeviewLoading, value);
        }

        /// <summary>
        /// Starts true and is cleared only once Initialize has built the list.
        /// </summary>
        private bool treeviewLoading = true;

        public string LblCancel => GetLabel("mobile.dialog.cancel");
        public string LblOk => GetLabel("mobile.dialog.ok");

        public MvxObservableCollection<SiteRootChooserItemViewModel> Devices { get; } = new MvxObservableCollection<SiteRootChooserItemViewModel>();

        /// <summary>
        /// Caches native image paths per device type code, so items of the same type resolve the
        /// path once.
        /// </summary>
        private readonly Dictionary<string, string> deviceTypesCodesImagePaths = new Dictionary<string, string>();

        public SiteRootChooserViewModel(IDevicesService devicesService,
                                        IDiagnosticRootItemsService diagnosticRootItemsService,
                                        IPhotoSyncService photoSyncService,
                                        IDiagnosticsService diagnosticsService,
                                        IDeviceFindingService findingService)
        {
            this.devicesService = devicesService;
            this.diagnosticRootItemsService = diagnosticRootItemsService;
            this.photoSyncService = photoSyncService;
            this.diagnosticsService = diagnosticsService;
            this.findingService = findingService;
            PageTitle = GetLabel("mobile.RootLocationChooser.Title");
            ValidateCommand = new MvxAsyncCommand(ValidateExecute);
            CancelCommand = new MvxAsyncCommand(CancelExecute);
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            devices = await devicesService.GetDevicesTree(parameter);

            var rootItems = await diagnosticRootItemsService.GetByDiagnosticId(parameter);

            // Device type codes whose expertise entry is marked eligible as root.
            var rootDevicesTypes = expertiseService.Expertise.DeviceTypeCodes.Where(d => d.EligibleAsRoot).Select(d => d.DeviceTypeCode);

            var fullListToDisplay = GenerateListToDisplay(devices, rootDevicesTypes);

            Devices.Clear();

            // Starts the walk from entries with no parent in the display list; AddDevice then
            // appends each subtree below its top entry.
            foreach (var device in fullListToDisplay.Where(d => !d.Key.DeviceParentId.HasValue || !fullListToDisplay.Any(x => x.Key.Id == d.Key.DeviceParentId)))
            {
                AddDevice(device, fullListToDisplay, 0, rootItems);
            }

            TreeviewLoading = false;
        }

        public IMvxAsyncCommand CancelCommand { get; }

        public IMvxAsyncCommand ValidateCommand { get; }

        /// <summary>
        /// Appends the item, then recurses into its children, so Devices ends up in depth-first
        /// order with Level as depth: root 0, child 1, grandchild 2. The item is selected when a
        /// stored root item names the device, and the dictionary value becomes isEnabled, false for
        /// ancestors kept only for structure.
        /// </summary>
        private void AddDevice(KeyValuePair<TreeViewDevice, bool> displayDevice, IDictionary<TreeViewDevice, bool> fullListToDisplay, int level, IEnumerable<DiagnosticRootItem> rootItems)
        {
            var treeviewDevice = CreateTreeDevice(displayDevice.Key, rootItems.Any(item => item.DeviceId == displayDevice.Key.Id), displayDevice.Value);

            treeviewDevice.Level = level;
            level = level + 1;

            Devices.Add(treeviewDevice);

            if (!displayDevice.Key.HasChildren)
                return;

            // Children missing from the display list are skipped together with their whole
            // subtrees.
            foreach (var device in
                fullListToDisplay.Where(d => displayDevice.Key.Children.Any(c => c.Id == d.Key.Id)))
            {
                AddDevice(device, fullListToDisplay, level, rootItems);
            }
        }

        /// <summary>
        /// Maps every device to show onto whether it may be picked: eligible types get true, and
        /// ancestors added only to connect them to the tree get false.
        /// </summary>
        private IDictionary<TreeViewDevice, bool> GenerateListToDisplay(IDictionary<int, TreeViewDevice> fullDeviceList, IEnumerable<string> rootDevicesTypes)
        {

            var deviceToDisplay = fullDeviceList
                    .Where(d => rootDevicesTypes.Contains(d.Value.DeviceTypeCode))
                    .ToDictionary(d => d.Value, d => true);

            var fullListToDisplay = new Dictionary<TreeViewDevice, bool>(deviceToDisplay);

            // The key list is taken again for each device, so an ancestor shared by two eligible
            // devices is found already present and added only once; adding it twice would make
            // Dictionary.Add throw.
            foreach (var device in deviceToDisplay)
            {
                List<TreeViewDevice> parentsToAdd = GetMissingParents(fullListToDisplay.Keys.ToList(), fullDeviceList, device.Key.Id);

                foreach (var parent in parentsToAdd)
                {
                    fullListToDisplay.Add(parent, false);
                }
            }

            // Rebuilt sorted by Ordre, the order in which Initialize and AddDevice enumerate it.
            return fullListToDisplay
                .OrderBy(d => d.Key.Ordre)
                .ToDictionary(d => d.Key, d => d.Value);
        }

        /// <summary>
        /// Climbs from the device while its parent is absent from baseList and returns the missing
        /// ancestors topmost first. Example: chain A &gt; B &gt; C with only C listed: C finds B
        /// missing, B finds A missing, A has no parent and returns an empty list, which becomes [A]
        /// and then [A, B]. A parent id absent from fullDeviceList makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        public List<TreeViewDevice> GetMissingParents(List<TreeViewDevice> baseList, IDictionary<int, TreeViewDevice> fullDeviceList, int id)
        {
            var device = fullDeviceList[id];

            if (device.DeviceParentId.HasValue && !baseList.Any(d => d.Id == device.DeviceParentId))
            {
                var parents = GetMissingParents(baseList, fullDeviceList, device.DeviceParentId.Value);
                parents.Add(fullDeviceList[device.DeviceParentId.Value]);
                return parents;
            }
            else
            {
                return new List<TreeViewDevice>();
            }
        }

        /// <summary>
        /// Given to every item as its selection callback. Disabled items, the ancestors kept only
        /// for structure, cannot be toggled; a toast is shown instead.
        /// </summary>
        private void ItemSelectedExecute(SiteRootChooserItemViewModel selectedItem)
        {
            if (selectedItem.IsEnabled)
            {
                selectedItem.IsSelected = !selectedItem.IsSelected;
                DisableParent(selectedItem);
                DisableChildren(selectedItem);
            }
            else
            {
                ShowToast((GetLabel("mobile.SiteRootChooser.CannotBeAuditedAlone")));
            }
        }

        /// <summary>
        /// Clears selection up the ancestor chain, looking each parent up in Devices; it stops at a
        /// device with no parent or whose parent is not listed.
        /// </summary>
        private void DisableParent(SiteRootChooserItemViewModel selectedItem)
        {
            if (!selectedItem.ParentId.HasValue)
                return;

            var parent = Devices.FirstOrDefault(device => device.Id == selectedItem.ParentId.Value);
            if (parent != null)
            {
                parent.IsSelected = false;
                DisableParent(parent);
            }
        }

        /// <summary>
        /// Clears selection through the whole subtree below the item.
        /// </summary>
        private void DisableChildren(SiteRootChooserItemViewModel selectedItem)
        {
            var children = Devices.Where(device => device.ParentId.HasValue && device.ParentId.Value == selectedItem.Id);
            foreach (var child in children)
            {
                child.IsSelected = false;
                DisableChildren(child);
            }
        }

        private Task CancelExecute()
        {
            return navigationService.Close(this, false);
        }

        private async Task ValidateExecute()
        {
            var selectedDevices = Devices.Where(d => d.IsSelected).ToList();
            // With nothing selected the view stays open and nothing is stored.
            if (!selectedDevices.Any())
            {
                ShowToast(GetLabel("mobile.SiteRootChoser.NoSelectedDevices"));
                return;
            }

            // Stored root items are deleted first, so the new set replaces the old one instead of
            // merging with it.
            await diagnosticRootItemsService.DeleteByDiagnosticId(parameter);

            // True when every top-level item is selected; since selecting an item clears its
            // descendants, this means entire top-level trees were chosen. Every stored row carries
            // the same flag.
            var manageAll = Devices.Where(d => !d.ParentId.HasValue).All(d => d.IsSelected);

            var rootItems = new List<DiagnosticRootItem>(
                selectedDevices.Select(d => new DiagnosticRootItem()
                {
                    DeviceId = d.Id,
                    DiagnosticId = parameter,
                    ManageAll = manageAll
                }));

            diagnosticRootItemsService.InsertAll(rootItems);

            ManageScopePhotoQueue(manageAll, rootItems);

            await navigationService.Close(this, true);
        }

        /// <summary>
        /// Drops the site's pending downloads, then queues downloads for devices in scope for which
        /// HasAnyPhotoBeingDownloaded returns true, and for their findings that have a photo id but
        /// no local image name.
        /// </summary>
        private void ManageScopePhotoQueue(bool manageAll, IEnumerable<DiagnosticRootItem> rootItems)
        {
            var treeDevicesInScope = ComputeChildren(manageAll, rootItems.Select(r => r.DeviceId));
            var devicesInScope = devicesService.GetByIds(treeDevicesInScope.Select(d => d.Id));

            var findings = findingService.GetByDeviceIds(devicesInScope.Select(d => d.Id).ToList());

            var diagnostic = diagnosticsService.GetById(parameter);

            photoSyncService.DequeueForSiteId(diagnostic.SiteId, SyncAction.Download);

            photoSyncService.Download(diagnostic.SiteId, devicesInScope.Where(d => d.HasAnyPhotoBeingDownloaded()).ToList());

            photoSyncService.Download(diagnostic.SiteId, findings.Where(f => f.PhotoId.HasValue && string.IsNullOrWhiteSpace(f.LocalImageName)).ToList());
        }

        /// <summary>
        /// With manageAll every device of the loaded tree is in scope; otherwise each chosen device
        /// plus all its descendants, taken from the full tree and not just the displayed list.
        /// Example: choosing B with children C and D yields B, C, D. The recursion passes false, so
        /// it never falls back to the whole tree.
        /// </summary>
        private IEnumerable<TreeViewDevice> ComputeChildren(bool manageAll, IEnumerable<int> deviceIds)
        {
            if (manageAll)
            {
                return devices.Values;
            }

            var result = new List<TreeViewDevice>();

            foreach (var deviceId in deviceIds)
            {
                var treeviewDevice = devices[deviceId];
                result.Add(treeviewDevice);
                result.AddRange(ComputeChildren(manageAll, treeviewDevice.Children.Select(d => d.Id)));
            }
            return result;
        }

        /// <summary>
        /// Built through the IoC container so the item's own dependencies are injected, then given
        /// the cached image path and the selection callback.
        /// </summary>
        private SiteRootChooserItemViewModel CreateTreeDevice(TreeViewDevice device, bool isSelected, bool isEnabled)
        {
            var model = Mvx.IoCProvider.IoCConstruct<SiteRootChooserItemViewModel>();
            model.Initialize(device, GetDeviceTypeCodeImagePath(device.DeviceTypeCode), isSelected, isEnabled, ItemSelectedExecute);
            return model;
        }

        /// <summary>
        /// First request for a type code resolves the native path and caches it; later requests
        /// return the cached value.
        /// </summary>
        private string GetDeviceTypeCodeImagePath(string deviceTypeCode)
        {
            if (!deviceTypesCodesImagePaths.TryGetValue(deviceTypeCode, out string path))
            {
                path = storageService.NativePath(expertiseService.Expertise.GetLocalImagePath(deviceTypeCode, LoguedUser.CountryId));
                deviceTypesCodesImagePaths.Add(deviceTypeCode, path);
            }
            return path;
        }
    }
}
