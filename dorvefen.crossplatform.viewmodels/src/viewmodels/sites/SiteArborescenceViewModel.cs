/*
 * Shows the device tree of one site's diagnostic as a flat, indented list where devices can be
 * expanded, added, copied, pasted, dragged and deleted. Initialize loads the site and diagnostic
 * from the int parameter; RefreshDevices then rebuilds the cache of item view models from the
 * service tree, filtered by the diagnostic's root items, and flattens it into Devices. Expand
 * events insert or remove rows without a rebuild, while paste and drop go through
 * ManageDevicesReorder, which asks for an allowed action, applies it, refreshes substation
 * statuses and rebuilds. Commands read the site and diagnostic, so Initialize must finish first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Constants;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.extensions.Customers;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.viewmodels;
using dorvefen.crossplatform.viewmodels.Devices;
using dorvefen.crossplatform.viewmodels.Devices.Parameters;
using dorvefen.crossplatform.viewmodels.Sites;
using dorvefen.crossplatform.viewmodels.Sites.Events;
using Microsoft.AppCenter.Analytics;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation.EventArguments;
using MvvmCross.ViewModels;
using dorvefen.viewmodels.Helpers;

namespace dorvefen.viewmodels.Sites
{
    /// <summary>
    /// The int navigation parameter is a site id; it selects both the site and, through GetBySite,
    /// the diagnostic whose devices are shown.
    /// </summary>
    public class SiteArborescenceViewModel : ExtendViewModel<int>
    {
        private readonly IDevicesService devicesService;
        private readonly IDevicesHelper devicesHelper;
        private readonly IDiagnosticsService diagnosticsService;
        private readonly ISitesService sitesService;
        private readonly ISitesHelper sitesHelper;
        private readonly IDiagnosticRootItemsService diagnosticRootItemsService;

        // Current Site
        private Site site;
        // Current diagnostic
        private Diagnostic diagnostic;
        // For launching actions 
        private bool clicked;

        /// <summary>
        /// Items at levels 0 and 1 open by default, so a fresh tree shows three levels: a root (0)
        /// and its child (1) are open, and the grandchild (2) is visible but closed unless it lies
        /// on the path to a target device.
        /// </summary>
        private const int DefaultLevelCount = 2;

        public int DraggedId { get; set; }
        /// <summary>
        /// Both report menu entries depend on rights of the logged-in user, checked on each read.
        /// </summary>
        public bool CanAccessGeneratePdfReportDiagnostic =>
            LoguedUser.HasRight("mobile.site.prereport.pdf.diagnostic");
        public bool CanAccessGeneratePdfReportReleve =>
            LoguedUser.HasRight("mobile.site.prereport.pdf.releve");

        /// <summary>
        /// Reads and writes the int state stored on the loaded diagnostic, so it throws before
        /// Initialize has set it. The setter changes memory only; ChangeDiagnosticStateExecute
        /// saves it.
        /// </summary>
        public DiagnosticState DiagnosticState
        {
            get => (DiagnosticState)diagnostic.DiagnosticState;
            set
            {
                diagnostic.DiagnosticState = (int)value;
                RaisePropertyChanged(() => DiagnosticState);
            }
        }

        public bool IsTemporary => site.IsTemporarySite();

        // final tree view
        public MvxObservableCollection<SiteArborescenceItemViewModel> Devices { get; } = new MvxObservableCollection<SiteArborescenceItemViewModel>();

        /// <summary>
        /// Copied from the device detail screen when it closes; stays 0 until then.
        /// </summary>
        public int NextErrorDeviceID { get; set; } = 0;

        /// <summary>
        /// Starts true so the view shows loading until the first RefreshDevices has filled Devices;
        /// each later refresh sets it to false again.
        /// </summary>
        private bool treeviewLoading = true;
        public bool TreeviewLoading
        {
            get => treeviewLoading;
            set => SetProperty(ref treeviewLoading, value);
        }
        public bool IsRootItemSelectionAvailable => expertiseService.Expertise.IsRootItemSelectionAvailable();

        // dictionnaires
        private readonly Dictionary<string, byte[]> deviceTypesCodesImagesContents = new Dictionary<string, byte[]>();
        /// <summary>
        /// Memo tables keyed by device type code, or by parent and child codes concatenated, so
        /// each expertise rule is computed once per view model; they are never cleared.
        /// </summary>
        private readonly Dictionary<string, bool> canAddchildren = new Dictionary<string, bool>();
        private readonly Dictionary<string, bool> deviceTypesCodesInheritanceProperty = new Dictionary<string, bool>();
        private readonly Dictionary<string, bool> deviceTypesCodesInheritanceVisualState = new Dictionary<string, bool>();
        private readonly Dictionary<string, bool> deviceTypesCodesInheritanceMaintenance = new Dictionary<string, bool>();

        // For closing action
        private bool isClosing = false;
        /// <summary>
        /// Raised when a drop or paste ends with no change, either because no action is allowed or
        /// the choice dialog was dismissed, so the view can put the dragged row back.
        /// </summary>
        public event EventHandler CancelChangeEvent;
        /// <summary>
        /// Holds every item built from the filtered tree by device id, shown or not; expanding and
        /// collapsing reuse these instances, and each rebuild replaces them.
        /// </summary>
        private readonly IDictionary<int, SiteArborescenceItemViewModel> cache = new Dictionary<int, SiteArborescenceItemViewModel>();
        /// <summary>
        /// Ids of the top-level items in Rank order; ShowDevices starts its walk from these.
        /// </summary>
        private readonly List<int> rootDeviceIds = new List<int>();
        /// <summary>
        /// Index in Devices of the item last updated by Refresh; IndexOf gives -1 when that item is
        /// not currently shown.
        /// </summary>
        public int SelectedPosition { get; set; }

        /// <summary>
        /// Labels are looked up by key on every read rather than stored.
        /// </summary>
        public string LblGenerateDiagnosticRapport => GetLabel("mobile.view.SiteArborescenceViewModel.LblGenerateDiagnosticRapport.menu.title");
        public string LblGenerateReleveRapport => GetLabel("mobile.view.SiteArborescenceViewModel.LblGenerateReleveRapport.menu.title");
        public string LblCopyButton => GetLabel("mobile.view.SiteArborescenceViewModel.LblCopyButton");
        public string LblPasteButton => GetLabel("mobile.view.SiteArborescenceViewModel.LblPasteButton");
        public string LblDeleteButton => GetLabel("mobile.view.SiteArborescenceViewModel.LblDeleteButton");
        public string LblMenu => GetLabel("mobile.view.LblMenu.menu.title");
        public string LblEditMode => GetLabel("mobile.view.SiteArborescenceViewModel.LblEditMode.menu.title");
        public string LblCloseEditMode => GetLabel("mobile.view.SiteArborescenceViewModel.LblCloseEditMode.menu.title");

        #region Constructors

        public SiteArborescenceViewModel(
            ISitesService sitesService,
            IDiagnosticsService diagnosticsService,
            IDevicesHelper devicesHelper,
            IDevicesService devicesService,
            ISitesHelper sitesHelper,
            IDiagnosticRootItemsService diagnosticRootItemsService
            )
        {
            this.sitesService = sitesService;
            this.devicesService = devicesService;
            this.diagnosticsService = diagnosticsService;
            this.devicesHelper = devicesHelper;
            this.sitesHelper = sitesHelper;
            this.diagnosticRootItemsService = diagnosticRootItemsService;

            // Each command wraps a private method below. Several of them share the clicked flag,
            // which makes a second tap return at once while a navigation or deletion started by
            // the first is still running.
            ShowAddDeviceCommand = new MvxAsyncCommand<SiteArborescenceItemViewModel>(ShowAddDeviceExecute);
            ShowDeviceDetailCommand = new MvxAsyncCommand<SiteArborescenceItemViewModel>(ShowDeviceDetailExecute);
            DeleteDeviceCommand = new MvxAsyncCommand<SiteArborescenceItemViewModel>(DeleteDeviceExecute);
            CopyDeviceCommand = new MvxCommand<SiteArborescenceItemViewModel>(CopyDeviceExecute);
            PasteDeviceCommand = new MvxAsyncCommand<SiteArborescenceItemViewModel>(PasteDeviceExecute);
            ClosingRequestedCommand = new MvxCommand(DoClosingRequested);
            DropCommand = new MvxAsyncCommand<DragDropHelper>(DropExecute);
            NavigateToExportPdfPageCommand = new MvxAsyncCommand(NavigateToExportPdfPageExecute);
            ChangeDiagnosticStateCommand = new MvxAsyncCommand(ChangeDiagnosticStateExecute);
            OpenRootChoserCommand = new MvxAsyncCommand(OpenRootChooserCommandExecute);

            // Refresh runs after any view model is closed and filters for device detail screens
            // itself; the handler is detached only in DoClosingRequested.
            navigationService.AfterClose += Refresh;
        }

        #endregion
        
        #region Commands

        public IMvxAsyncCommand<SiteArborescenceItemViewModel> ShowAddDeviceCommand { get; }
        public IMvxAsyncCommand<SiteArborescenceItemViewModel> ShowDeviceDetailCommand { get; }
        public IMvxAsyncCommand<SiteArborescenceItemViewModel> DeleteDeviceCommand { get; }
        public IMvxCommand<SiteArborescenceItemViewModel> CopyDeviceCommand { get; }
        public IMvxAsyncCommand<SiteArborescenceItemViewModel> PasteDeviceCommand { get; }
        public IMvxCommand ClosingRequestedCommand { get; }
        public IMvxAsyncCommand<DragDropHelper> DropCommand { get; }
        public IMvxAsyncCommand NavigateToExportPdfPageCommand { get; }
        public IMvxAsyncCommand ChangeDiagnosticStateCommand { get; }
        public IMvxAsyncCommand OpenRootChoserCommand { get; }

        #endregion

        /// <summary>
        /// Site and diagnostic are both looked up with the same site id; the rest of the class
        /// reads them, so this has to run before any command.
        /// </summary>
        public override async Task Initialize()
        {
            // Current site
            site = sitesService.GetById(parameter);
            diagnostic = diagnosticsService.GetBySite(parameter);

            // Title
            PageTitle = site.Name;

            // A TXRStatus of Error marks a faulty item here and in the detail navigation. The tree
            // opens down to every faulty item at start.
            var errorDevices =
                devicesService.GetByDiagnostic(diagnostic.Id).Where(d => d.TXRStatus == (int)DeviceTXRStatus.Error)
                    .Select(d => (int?)d.Id).ToArray();
            // Passing the faulty ids makes ShowDevices open each of them and their ancestors, so
            // all errors are visible without manual expanding.
            await RefreshDevices(errorDevices);
        }

        /// <summary>
        /// When a device detail screen closes, reloads that device and patches its cached item
        /// instead of rebuilding the tree: its name and TXR status, the statuses of descendants
        /// that inherit from it, the statuses of its substation and the ancestors above, and the
        /// selected position.
        /// </summary>
        private void Refresh(object sender, IMvxNavigateEventArgs e)
        {
            // update viewmodel data
            if (e.ViewModel is DeviceDetailViewModel deviceDetail)
            {
                var device = devicesService.GetById(deviceDetail.Id);
                if (device == null)
                {
                    // A device deleted from the detail screen has no record; NextErrorDeviceID is
                    // then not updated either.
                    return;
                }
                // Devices outside the root-item filter are not cached; for them only
                // NextErrorDeviceID changes.
                if (cache.TryGetValue(device.Id, out var item))
                {
                    item.Name = device.Name;
                    item.TXRStatus = device.TXRStatus;
                    Inherits(item);
                    UpdateSubstationTxr(item.PosteId);
                    SelectedPosition = Devices.IndexOf(item);
                }
                NextErrorDeviceID = deviceDetail.IdNextErrorDevice;
            }
        }

        public bool CheckPasteAvailable(int deviceId)
        {
            var copiedDeviceId = settingsService.GetCopiedDeviceId();

            // A stored id of 0 or less means nothing is copied; PasteDeviceExecute resets it to 0
            // when the copied device has gone.
            if (copiedDeviceId > 0)
            {
                var sourceDevice = devicesService.GetById(copiedDeviceId);
                if (sourceDevice == null)
                {
                    return false;
                }
                var targetDevice = devicesService.GetById(deviceId);
                // isCopy true leaves out ADD_AS_PARENT, so paste is offered only if the copy could
                // go under the target or next to it. An unknown target id gives a null device and
                // so an empty list.
                var listChoices = GetAvailableAction(sourceDevice, targetDevice, true, out _);
                return listChoices.Any();
            }

            return false;
        }

        /// <summary>
        /// Toggles the diagnostic: New asks for confirmation before becoming Completed, while any
        /// other state returns to New without asking.
        /// </summary>
        private async Task ChangeDiagnosticStateExecute()
        {
            if (DiagnosticState == DiagnosticState.New)
            {
                var confirmed = await ShowConfirm(
                    GetLabel("mobile.view.SiteArborescenceViewModel.ConfirmDiagnosticCompleted"),
                    GetLabel("mobile.view.SiteArborescenceViewModel.ConfirmDiagnosticCompletedTitle"),
                    GetLabel("mobile.dialog.yes"),
                    GetLabel("mobile.dialog.no"));

                if (confirmed)
                {
                    DiagnosticState = DiagnosticState.Completed;
                }
            }
            else
            {
                DiagnosticState = DiagnosticState.New;
            }

            // Saved on every path, including a declined confirmation where the state did not
            // change; the site status is then brought in line.
            diagnosticsService.UpdateExcept(diagnostic, Diagnostic.SyncPhotoProperties());
            UpdateSiteStatus();
        }

        private async Task NavigateToExportPdfPageExecute()
        {
            // Navigation needs storage permission; when it is refused, nothing happens and clicked
            // stays false.
            if (clicked || !await EnsureStoragePermissionGranted())
            {
                return;
            }
            clicked = true;
            Logger.Info($"Navigate to {nameof(ExportPdfViewModel)}, Site : {site.Id}");
            // clicked is reset once Navigate returns, allowing the next export.
            await navigationService.Navigate<ExportPdfViewModel, int>(site.Id);
            clicked = false;
        }

        private async Task DropExecute(DragDropHelper dragDrop)
        {
            // A drop is a move, not a copy, so making the dragged device the parent of the target
            // can be among the choices.
            await ManageDevicesReorder(dragDrop.DragId, dragDrop.DropId);
        }

        private async Task PasteDeviceExecute(SiteArborescenceItemViewModel device)
        {
            // The copied id stays stored after a successful paste, so the same device can be
            // pasted again elsewhere.
            var copiedDevice = devicesService.GetById(settingsService.GetCopiedDeviceId());

            if (copiedDevice != null)
            {
                this.TrackEvent("Paste device");
                await ManageDevicesReorder(copiedDevice.Id, device.Id, true);
            }
            else
            {
                // Clearing the stored id makes CheckPasteAvailable return false until something
                // new is copied.
                settingsService.SetCopiedDeviceId(0);

                TranslateShowToast("mobile.view.SiteArborescenceViewModel.copiedDeviceDeleted");
            }
        }

        /// <summary>
        /// Copy only records the device id in settings; the device itself is duplicated at paste
        /// time through sitesHelper.CopyDevice.
        /// </summary>
        private void CopyDeviceExecute(SiteArborescenceItemViewModel device)
        {
            settingsService.SetCopiedDeviceId(device.Id);
            this.TrackEvent("Copy device");

            TranslateShowToast("mobile.view.SiteArborescenceViewModel.deviceCopied");
        }

        private async Task DeleteDeviceExecute(SiteArborescenceItemViewModel device)
        {
            // The flag covers both the confirmation dialog and the deletion, so a second delete
            // cannot start meanwhile.
            if (clicked)
                return;
            clicked = true;

            var goDelete = await ShowConfirm(
                GetLabel("mobile.view.SiteArborescenceViewModel.deleteDevice"),
                GetLabel("mobile.view.SiteArborescenceViewModel.deleteDeviceTitle"),
                GetLabel("mobile.dialog.delete"),
                GetLabel("mobile.dialog.cancel"));

            if (!goDelete)
            {
                clicked = false;
                return;
            }

            TranslateShowProgressMessage("mobile.siteArborescence.deleteDevice.inprogress");

            // The substation id is read from the item before deletion, since the item leaves the
            // tree afterwards.
            var substationId = device.PosteId;
            var result = await sitesHelper.DeleteDevice(device.Id);

            HideProgressMessage();

            if (result)
            {
                // Substation statuses are reloaded from the service before the item is removed
                // from the tree and cache.
                UpdateSubstationTxr(substationId);
                RemoveDevice(device);
                TranslateShowToast("mobile.view.SiteArborescenceViewModel.deleteDevice.ok");
            }
            else
            {
                await ShowAlert(
                    GetLabel("mobile.view.SiteArborescenceViewModel.deleteDevice.error"),
                    GetLabel("mobile.view.SiteArborescenceViewModel.deleteDeviceTitle.error"),
                    GetLabel("mobile.dialog.ok"));
            }

            clicked = false;
        }

        private async Task ShowDeviceDetailExecute(SiteArborescenceItemViewModel device)
        {
            if (clicked) return;
            clicked = true;

            // Empty unless the device is faulty; the detail screen receives the list of faulty
            // devices to step through, starting with this one.
            IList<int> errorDevices = new List<int>();

            if (device.TXRStatus == (int)DeviceTXRStatus.Error)
            {
                errorDevices = GetErrorDeviceList(device.Id);
            }

            Logger.Info($"Navigate to {nameof(DeviceDetailViewModel)} Device : {device.Id}");
            await navigationService.Navigate<DeviceDetailViewModel, DeviceDetailParameter>(
                new DeviceDetailParameter(device.SiteId, device.Id, diagnostic.AuditType, errorDevices));
            clicked = false;
        }

        private async Task ShowAddDeviceExecute(SiteArborescenceItemViewModel device)
        {
            // Types with no allowed child types cannot open the add screen.
            if (clicked || !device.CanAddChildren) return;
            clicked = true;

            Logger.Info($"Navigate to {nameof(SiteDevicesBulkInsertViewModel)} Device : {device.Id}");
            var devicesAdded = await navigationService.Navigate<SiteDevicesBulkInsertViewModel, int, bool>(device.Id);
            if (devicesAdded)
            {
                // Rebuilding with this device as target keeps it and its ancestors open, so the
                // new children are visible.
                await RefreshDevices(device.Id);
            }

            clicked = false;
        }

        private async Task OpenRootChooserCommandExecute()
        {
            var result = await navigationService.Navigate<SiteRootChooserViewModel, int, bool>(diagnostic.Id);
            if (result)
            {
                // No targets are passed, so only the default levels are open after the root
                // change.
                await RefreshDevices();
            }
        }

        /// <summary>
        /// Each call rebuilds the cache from the service before flattening, so earlier item
        /// instances and their open state are discarded; null target ids are allowed and skipped.
        /// </summary>
        private async Task RefreshDevices(params int?[] targetDeviceIds)
        {
            await BuildCache();
            ShowDevices(targetDeviceIds);
            TreeviewLoading = false;
        }

        private void ShowDevices(params int?[] targetDeviceIds)
        {
            // The returned list is fresh and AddChildren consumes it, so each call works on its
            // own copy.
            IList<int> parentsToInclude = GetDevicesParents(targetDeviceIds);

            var treeDevices = new List<SiteArborescenceItemViewModel>();

            foreach (var rootId in rootDeviceIds)
            {
                AddChildren(rootId, 0, parentsToInclude, treeDevices);
            }

            // Devices is replaced in one operation after the whole list is built.
            Devices.ReplaceWith(treeDevices);
        }

        /// <summary>
        /// Depth-first, pre-order walk: the item is added before its children, which follow
        /// ChildrenIds order. Example for R&gt;A&gt;B&gt;T with target T, giving [T, B, A, R]: R
        /// (level 0) and A (1) open by default, B (2) opens because it is listed, and T (3) is
        /// listed, so its children are added at level 4, closed.
        /// </summary>
        private void AddChildren(
            int childId,
            int level,
            IList<int> parentsToInclude,
            List<SiteArborescenceItemViewModel> treeDevices)
        {
            var child = cache[childId];
            child.Level = level;

            level += 1;
            var subTreeOpen = child.Level < DefaultLevelCount;
            var isParentToInclude = parentsToInclude.Contains(child.Id);
            child.SubTreeOpen = subTreeOpen || isParentToInclude;

            treeDevices.Add(child);

            // A listed id is removed once matched, so the list shrinks as the walk proceeds.
            if (isParentToInclude)
            {
                parentsToInclude.Remove(child.Id);
            }

            // Closed items keep their descendants out of the list; ShowChildren inserts them when
            // the item is expanded.
            if (child.HasChildren && child.SubTreeOpen)
            {
                foreach (var grandChildId in child.ChildrenIds)
                {
                    AddChildren(grandChildId, level, parentsToInclude, treeDevices);
                }
            }
        }

        /// <summary>
        /// Inserts only the direct children of an expanded item right after it, each one level
        /// deeper; their own children are not inserted here.
        /// </summary>
        private void ShowChildren(SiteArborescenceItemViewModel parent)
        {
            var indexParent = Devices.IndexOf(parent);
            var children = new List<SiteArborescenceItemViewModel>();
            foreach (var childId in parent.ChildrenIds)
            {
                var child = cache[childId];
                child.Level = parent.Level + 1;
                children.Add(child);
            }
            Devices.ReplaceRange(children, indexParent + 1, 0);
        }

        /// <summary>
        /// Collects each non-null target and its ancestors. A target already collected as an
        /// ancestor of an earlier one is skipped, and Distinct removes shared ancestors: T1 under A
        /// under R and T2 under R give [T1, A, R, T2, R], then [T1, A, R, T2].
        /// </summary>
        private IList<int> GetDevicesParents(params int?[] targetDeviceIds)
        {
            var parents = new List<int>();
            foreach (var targetDeviceId in targetDeviceIds)
            {
                if (targetDeviceId.HasValue && !parents.Any(d => d == targetDeviceId))
                {
                    parents.AddRange(GetDeviceParents(targetDeviceId.Value));
                }
            }

            return parents.Distinct().ToList();
        }

        /// <summary>
        /// Returns the device followed by its ancestors, nearest first. The walk stops at a parent
        /// id that is null, 0 or not cached, such as one above a chosen root item; an uncached
        /// device gives an empty list.
        /// </summary>
        private IEnumerable<int> GetDeviceParents(int deviceId)
        {
            var parents = new List<int>();
            if (!cache.TryGetValue(deviceId, out var device))
            {
                return parents;
            }

            parents.Add(device.Id);
            while (device.DeviceParentId.HasValue && device.DeviceParentId.Value != 0 && cache.TryGetValue(device.DeviceParentId.Value, out device))
            {
                parents.Add(device.Id);
            }

            return parents;
        }

        /// <summary>
        /// Builds the navigation order for faulty devices: the faulty items in the cache's
        /// enumeration order, rotated so the start device comes first. Example: [E1, E2, E3, E4]
        /// starting at E3 (index 2) becomes [E3, E4] followed by [E1, E2]. Site, sub-site and
        /// substation types are then dropped.
        /// </summary>
        private IList<int> GetErrorDeviceList(int startId)
        {
            var errorDevices = cache.Values.Where(d => d.TXRStatus == (int)DeviceTXRStatus.Error).ToList();
            // The start item is looked up in Devices, so it must be currently shown; it is the
            // same instance the cache holds.
            var index = errorDevices.IndexOf(Devices.First(d => d.Id == startId));

            var errorDevicesFromStart = errorDevices.GetRange(index, errorDevices.Count - index);
            errorDevicesFromStart.AddRange(errorDevices.GetRange(0, index));

            return errorDevicesFromStart
                .Where(d =>
                    !expertiseService.Expertise.IsSiteDeviceTypeCode(d.DeviceTypeCode) &&
                    !expertiseService.Expertise.IsSubSiteDeviceTypeCode(d.DeviceTypeCode) &&
                    !expertiseService.Expertise.IsSubstationDeviceTypeCode(d.DeviceTypeCode)
                ).Select(d => d.Id).ToList();
        }

        // build cache for TreeDevices
        private async Task BuildCache()
        {
            // Both are cleared first because cache.Add throws on a key already present and roots
            // would otherwise be listed twice.
            cache.Clear();
            rootDeviceIds.Clear();

            var devices = await devicesService.GetDevicesTree(diagnostic.Id);
            await CreateCacheDeviceAsync(devices);
        }

        private async Task CreateCacheDeviceAsync(IDictionary<int, TreeViewDevice> devices)
        {
            // The root items chosen for the diagnostic decide which part of the tree is shown.
            var rootItems = await diagnosticRootItemsService.GetByDiagnosticId(diagnostic.Id);
            IDictionary<int, TreeViewDevice> filteredDevices;
            // Filtering applies only when root items exist and none has ManageAll; then only
            // chosen roots and their descendants are kept. For R with children A and B, where A
            // has child C, the kept ids are [A, B, C] plus [R].
            if (rootItems.Any() && !rootItems.Any(item => item.ManageAll))
            {
                var rootItemsChilds = GetAllChildren(devices,
                    rootItems.Select(item => item.DeviceId)
                );
                rootItemsChilds.AddRange(rootItems.Select(r => r.DeviceId));
                filteredDevices = devices.Where(d => rootItemsChilds.Contains(d.Key)).ToDictionary(d => d.Key, d => d.Value);
            } else
            {
                filteredDevices = devices;
            }

            var rootDevices = new List<SiteArborescenceItemViewModel>();
            foreach (var device in filteredDevices)
            {
                var newDevice = CreateTreeDevice(device.Value);
                // A parent id of 0 counts as no parent, the same rule GetDeviceParents uses.
                var hasNoParent = !newDevice.DeviceParentId.HasValue || newDevice.DeviceParentId.Value == 0;
                // An item is a root when it is a chosen root item, or, when there are no root
                // items or any ManageAll entry exists, when it has no parent.
                if (rootItems.Any(r => r.DeviceId == device.Key && !r.ManageAll) || ((!rootItems.Any() || rootItems.Any(r => r.ManageAll)) && hasNoParent))
                {
                    rootDevices.Add(newDevice);
                }
                // Every kept device is cached, not only roots, so children can be looked up by id
                // during the walk.
                cache.Add(device.Key, newDevice);
            }
            // OrderBy is stable, so roots with equal Rank keep the order in which the devices were
            // enumerated.
            rootDeviceIds.AddRange(rootDevices.OrderBy(r => r.Rank).Select(r => r.Id));
        }

        /// <summary>
        /// Order matters: descendants are hidden and removed from the cache while the device's own
        /// entry still exists, since both steps read it by id; the parent loses the child id, and
        /// its HasChildren flag when it was the last child.
        /// </summary>
        private void RemoveDevice(SiteArborescenceItemViewModel deviceToRemove)
        {
            HideChildren(deviceToRemove.Id);

            if (deviceToRemove.DeviceParentId.HasValue && cache.TryGetValue(deviceToRemove.DeviceParentId.Value, out var parentDevice))
            {
                parentDevice.ChildrenIds.Remove(deviceToRemove.Id);
                if (!parentDevice.ChildrenIds.Any())
                {
                    parentDevice.HasChildren = false;
                }
            }

            RemoveCacheChildren(deviceToRemove.Id);
            cache.Remove(deviceToRemove.Id);
            Devices.Remove(deviceToRemove);
        }

        /// <summary>
        /// Closes and removes all descendants, not only direct children, so a later expand starts
        /// again from one level.
        /// </summary>
        private void HideChildren(int parentDeviceId)
        {
            var devices = new List<SiteArborescenceItemViewModel>();
            foreach (var child in GetAllChildren(parentDeviceId))
            {
                child.SubTreeOpen = false;
                devices.Add(child);
            }
            Devices.RemoveItems(devices);
        }

        /// <summary>
        /// Deletes the cache entries of all descendants, going down only through items flagged
        /// HasChildren; each child's subtree goes before the child's own entry, which the recursion
        /// still needs to read.
        /// </summary>
        private void RemoveCacheChildren(int parentDeviceId)
        {
            foreach (var childId in cache[parentDeviceId].ChildrenIds)
            {
                if (cache[childId].HasChildren)
                {
                    RemoveCacheChildren(childId);
                }

                cache.Remove(childId);
            }
        }

        /// <summary>
        /// Returns every cached descendant in pre-order, without the device itself: R&gt;A&gt;C and
        /// R&gt;B give [A, C, B].
        /// </summary>
        private List<SiteArborescenceItemViewModel> GetAllChildren(int deviceId)
        {
            var children = new List<SiteArborescenceItemViewModel>();
            foreach (var childId in cache[deviceId].ChildrenIds)
            {
                children.Add(cache[childId]);
                children.AddRange(GetAllChildren(childId));
            }

            return children;
        }

        /// <summary>
        /// Same walk over the raw service tree, returning the descendant ids of all given roots. A
        /// chosen root nested under another yields its subtree twice; the caller only uses the list
        /// for membership.
        /// </summary>
        private static List<int> GetAllChildren(IDictionary<int, TreeViewDevice> devices, IEnumerable<int> rootIds)
        {
            var found = new List<int>();

            foreach (var id in rootIds)
            {
                // Finds the root by scanning the dictionary; a device without children gives an
                // empty sequence, which ends the recursion.
                var children = devices.Where(device => device.Key == id && device.Value.HasChildren).SelectMany(device => device.Value.Children.Select(child => child.Id));
                found.AddRange(children);
                found.AddRange(GetAllChildren(devices, children));
            }

            return found;
        }

        /// <summary>
        /// Reloads the TXR status of the given item and then of each cached ancestor from the
        /// service, stopping at a null parent id or one not in the cache; a null or uncached start
        /// does nothing.
        /// </summary>
        private void UpdateSubstationTxr(int? substationId)
        {
            if (substationId.HasValue && cache.TryGetValue(substationId.Value, out var substation))
            {
                var substationDevice = devicesService.GetById(substationId.Value);
                substation.TXRStatus = substationDevice.TXRStatus;
                UpdateSubstationTxr(substation.DeviceParentId);
            }
        }

        /// <summary>
        /// Walks the subtree from the given item and reloads a child's TXR status only when its
        /// type pair allows property or visual state inheritance or the child type has mandatory
        /// maintenance; a child failing all three, with its whole subtree, is left as it was.
        /// </summary>
        private void Inherits(SiteArborescenceItemViewModel parent)
        {
            foreach (var deviceChildId in parent.ChildrenIds)
            {
                var childTreeDevice = cache[deviceChildId];
                var canInheritProperties = CanInheritProperties(parent.DeviceTypeCode, childTreeDevice.DeviceTypeCode);
                var canInheritVisualState = CanInheritVisualState(parent.DeviceTypeCode, childTreeDevice.DeviceTypeCode);
                var canInheritMaintenance = CanInheritMaintenance(childTreeDevice.DeviceTypeCode);

                if (canInheritProperties || canInheritVisualState || canInheritMaintenance)
                {
                    var childDevice = devicesService.GetById(childTreeDevice.Id);
                    childTreeDevice.TXRStatus = childDevice.TXRStatus;
                    Inherits(childTreeDevice);
                }
            }
        }

        private void UpdateSiteStatus()
        {
            // A locked site keeps its status whatever the diagnostic state.
            if (site.IsLocked) return;

            // Completed maps to Completed; every other diagnostic state maps to Incomplete.
            site.SiteStatus = DiagnosticState == DiagnosticState.Completed
                ? (int)SiteStatus.Completed
                : (int)SiteStatus.Incomplete;

            sitesService.Update(site);
        }

        private SiteArborescenceItemViewModel CreateTreeDevice(TreeViewDevice device)
        {
            // Each item is a new container-built instance wired to this view model's add and
            // expand handlers.
            var treeDevice = Mvx.IoCProvider.IoCConstruct<SiteArborescenceItemViewModel>();
            treeDevice.OnDeviceAdded += OnDeviceAdded;
            treeDevice.OnExpandResquest += OnExpandRequest;

            treeDevice.Initialize(
                site.Id,
                device,
                expertiseService.GetDeviceTypeCodeImage(device.DeviceTypeCode),
                CanAddChildren(device.DeviceTypeCode)
                );

            return treeDevice;
        }

        #region EventHandlers

        private async Task OnDeviceAdded(object sender, DeviceAddedEventArgs e)
        {
            // rafraichissement du dossier parent
            await RefreshDevices(e.ParentId);
        }

        /// <summary>
        /// Permet d'ouvrir ou de fermer l'arborescence
        /// </summary>
        private void OnExpandRequest(object sender, ExpandRequestEventArgs arg)
        {
            // Ids no longer cached, such as a device just deleted, are ignored.
            if (!cache.TryGetValue(arg.DeviceId, out SiteArborescenceItemViewModel item))
            {
                return;
            }

            if (arg.Open)
            {
                ShowChildren(item);
            }
            else
            {
                HideChildren(item.Id);
            }
        }

        #endregion

        #region Validation

        // Does the device accept a child
        private bool CanAddChildren(string deviceTypeCode)
        {
            // True when the expertise lists at least one allowed child type for this code;
            // computed once per type code.
            if (!canAddchildren.TryGetValue(deviceTypeCode, out var result))
            {
                result = expertiseService.Expertise.GetAvailableChildren(deviceTypeCode).Any();
                canAddchildren.Add(deviceTypeCode, result);
            }

            return result;
        }

        /// <summary>
        /// Mobile Device settings 
        /// </summary>
        /// <returns><c>true</c>, if mandatory maintenance was caned, <c>false</c> otherwise.</returns>
        /// <param name="deviceTypeCodeChild">Device type code child.</param>
        private bool CanInheritMaintenance(string deviceTypeCodeChild)
        {
            // Depends on the child type only: true when that type has mandatory maintenance.
            if (!deviceTypesCodesInheritanceMaintenance.TryGetValue(deviceTypeCodeChild, out var result))
            {
                result = expertiseService.Expertise.HasMandatoryMaintenance(deviceTypeCodeChild);
                deviceTypesCodesInheritanceMaintenance.Add(deviceTypeCodeChild, result);
            }

            return result;
        }

        private bool CanInheritProperties(string deviceTypeCodeParent, string deviceTypeCodeChild)
        {
            // The key is the plain concatenation of the two codes, e.g. parent "A" and child "B"
            // give "AB".
            var key = deviceTypeCodeParent + deviceTypeCodeChild;
            if (!deviceTypesCodesInheritanceProperty.TryGetValue(key, out var result))
            {
                result = expertiseService.Expertise.CanInheritsProperties(deviceTypeCodeParent, deviceTypeCodeChild);
                deviceTypesCodesInheritanceProperty.Add(key, result);
            }

            return result;
        }

        private bool CanInheritVisualState(string deviceTypeCodeParent, string deviceTypeCodeChild)
        {
            var key = deviceTypeCodeParent + deviceTypeCodeChild;
            if (!deviceTypesCodesInheritanceVisualState.TryGetValue(key, out var result))
            {
                result = expertiseService.Expertise.CanInheritsVisualState(deviceTypeCodeParent, deviceTypeCodeChild);
                deviceTypesCodesInheritanceVisualState.Add(key, result);
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Applies a paste (copy true) or a drop onto the target: loads both devices, offers the
        /// allowed actions, applies the chosen one to the source or its new copy, recomputes
        /// substation statuses, then rebuilds the tree.
        /// </summary>
        private async Task ManageDevicesReorder(int sourceDeviceId, int targetDeviceId, bool copy = false)
        {
            var sourceDevice = devicesService.GetById(sourceDeviceId);
            var targetDevice = devicesService.GetById(targetDeviceId);
            // Substation ids are taken before the change, because the action may put the source
            // and the target under other substations; when the target is itself a substation, its
            // own id is used.
            var posteIdOfTheSourceBeforeUpdate = sourceDevice.PosteId;
            var posteIdOfTheTargetBeforeUpdate = expertiseService.Expertise.IsSubstationDeviceTypeCode(targetDevice.DeviceTypeCode)
                ? targetDevice.Id
                : targetDevice.PosteId;

            var listChoices = GetAvailableAction(sourceDevice, targetDevice, copy, out var choicesDictionary);

            if (!listChoices.Any())
            {
                await ShowAlert(
                    GetLabel("mobile.view.SiteArborescenceViewModel.NoActionPossible"),
                    GetLabel("mobile.view.SiteArborescenceViewModel.NoActionPossibleTitle"),
                    GetLabel("mobile.dialog.ok"));
                // With no action possible, the user is told and the view is asked to undo the
                // visual move.
                CancelChangeEvent?.Invoke(this, EventArgs.Empty);
                return;
            }

            // The returned value is looked up as a choice index; cancel, or any value missing from
            // the map, ends the operation.
            var result = await ShowMultipleChoicesDialog(
                GetLabel("mobile.view.SiteArborescenceViewModel.LblDropDeviceTitle"),
                listChoices,
                GetLabel("mobile.dialog.cancel"));

            // Annule reorder
            if (!choicesDictionary.TryGetValue(result, out var reorderAction))
            {
                CancelChangeEvent?.Invoke(this, EventArgs.Empty);
                return;
            }

            TranslateShowProgressMessage("mobile.siteArborescence.copyDevice.inprogress");
            // For a paste, the copy is created first and the chosen action is then applied to that
            // copy.
            if (copy)
            {
                sourceDevice = await sitesHelper.CopyDevice(site, sourceDevice, diagnostic.Id);
            }

            // Captured before the switch, so the rebuild opens the parent the source had before
            // the action.
            var sourceToRefreshId = sourceDevice.DeviceParentId;
            int? targetToRefreshId;
            switch (reorderAction)
            {
                // Arguments are swapped relative to ADD_AS_CHILD so the target goes under the
                // source, which is then the item to open.
                case ReorderActions.ADD_AS_PARENT:
                    await devicesHelper.SetNewParentDeviceId(targetDeviceId, sourceDevice.Id);
                    targetToRefreshId = sourceDevice.Id;
                    break;
                case ReorderActions.ADD_AS_CHILD:
                    await devicesHelper.SetNewParentDeviceId(sourceDevice.Id, targetDeviceId);
                    targetToRefreshId = targetDevice.Id;
                    break;
                // Before and after differ only in the last argument; the target's parent is opened
                // so the reordered siblings are visible.
                case ReorderActions.MOVE_BEFORE:
                    await devicesHelper.MoveDevice(sourceDevice.Id, targetDeviceId, false);
                    targetToRefreshId = targetDevice.DeviceParentId;
                    break;
                case ReorderActions.MOVE_AFTER:
                    await devicesHelper.MoveDevice(sourceDevice.Id, targetDeviceId, true);
                    targetToRefreshId = targetDevice.DeviceParentId;
                    break;
                default:
                    targetToRefreshId = null;
                    break;
            }

            if (posteIdOfTheSourceBeforeUpdate.HasValue)
            {
                // Recomputes the substation's status from its children in the store, then copies
                // the new statuses into the cached chain above it.
                devicesService.SetWorstTXRChildren(posteIdOfTheSourceBeforeUpdate.Value);
                UpdateSubstationTxr(posteIdOfTheSourceBeforeUpdate.Value);
            }

            if (posteIdOfTheTargetBeforeUpdate.HasValue)
            {
                devicesService.SetWorstTXRChildren(posteIdOfTheTargetBeforeUpdate.Value);
                UpdateSubstationTxr(posteIdOfTheTargetBeforeUpdate.Value);
            }

            // Either id may be null, such as for a device without a parent; GetDevicesParents
            // skips nulls.
            await RefreshDevices(sourceToRefreshId, targetToRefreshId);
            HideProgressMessage();
        }

        /// <summary>
        /// Builds the labels to show and a map from list position to action, with keys 0..n-1 in
        /// the same order as the labels. A null device gives an empty list and map. Example: two
        /// siblings whose types do not accept each other give {0: MOVE_BEFORE, 1: MOVE_AFTER}.
        /// </summary>
        private List<string> GetAvailableAction(
            Device sourceDevice,
            Device targetDevice,
            bool isCopy,
            out Dictionary<int, ReorderActions> choicesDictionary)
        {
            var listChoices = new List<string>();
            choicesDictionary =
                new Dictionary<int, ReorderActions>();
            var index = 0;

            if (sourceDevice != null && targetDevice != null)
            {
                //adding a child
                if (expertiseService.Expertise.GetAvailableChildren(targetDevice.DeviceTypeCode)
                    .Any(o => o.Equals(sourceDevice.DeviceTypeCode)))
                {
                    // Offered when the target's type accepts the source's type as a child.
                    choicesDictionary.Add(index, ReorderActions.ADD_AS_CHILD);
                    listChoices.Add(GetLabel("mobile.view.SiteArborescenceViewModel.LblAddChild"));
                    index++;
                }

                //adding a parent
                if (!isCopy && expertiseService.Expertise.GetAvailableChildren(sourceDevice.DeviceTypeCode)
                    .Any(o => o.Equals(targetDevice.DeviceTypeCode)))
                {
                    // Not offered for a paste, and only when the source type accepts the target
                    // type as a child.
                    choicesDictionary.Add(index, ReorderActions.ADD_AS_PARENT);
                    listChoices.Add(GetLabel("mobile.view.SiteArborescenceViewModel.LblAddParent"));
                    index++;
                }

                //same parent reorder
                if (targetDevice.DeviceParentId != null &&
                    sourceDevice.DeviceParentId != null &&
                    sourceDevice.DeviceParentId.Value == targetDevice.DeviceParentId.Value)
                {
                    // Siblings under the same parent get both move choices with no type check.
                    choicesDictionary.Add(index, ReorderActions.MOVE_BEFORE);
                    listChoices.Add(GetLabel("mobile.view.SiteArborescenceViewModel.LblAddPreviousDevice"));
                    index++;
                    choicesDictionary.Add(index, ReorderActions.MOVE_AFTER);
                    listChoices.Add(GetLabel("mobile.view.SiteArborescenceViewModel.LblAddNextDevice"));
                }
                //reorder in the new parent
                else if (targetDevice.DeviceParentId != null)
                {
                    // When the parents differ, moving next to the target is allowed only if the
                    // target's parent accepts the source type; a parent missing from the store
                    // offers no move.
                    var targetParent = devicesService.GetById(targetDevice.DeviceParentId.Value);
                    if (targetParent != null)
                    {
                        if (expertiseService.Expertise.GetAvailableChildren(targetParent.DeviceTypeCode)
                            .Any(o => o.Equals(sourceDevice.DeviceTypeCode)))
                        {
                            choicesDictionary.Add(index, ReorderActions.MOVE_BEFORE);
                            listChoices.Add(GetLabel("mobile.view.SiteArborescenceViewModel.LblAddPreviousDevice"));
                            index++;
                            choicesDictionary.Add(index, ReorderActions.MOVE_AFTER);
                            listChoices.Add(GetLabel("mobile.view.SiteArborescenceViewModel.LblAddNextDevice"));
                        }
                    }
                }
            }

            return listChoices;
        }

        /// <summary>
        /// isClosing makes repeated close requests do nothing; Refresh is detached before closing,
        /// and the tree and cache are emptied afterwards.
        /// </summary>
        private void DoClosingRequested()
        {
            if (isClosing)
            {
                return;
            }

            isClosing = true;
            navigationService.AfterClose -= Refresh;
            navigationService.Close(this);

            Devices.Clear();
            cache.Clear();
        }
    }
}
