/*
 * View model for one device node in a site's device tree. Initialize copies a TreeViewDevice into
 * the backing fields, and each property setter raises its own change notification afterwards.
 * ShowAddDeviceCommand opens the bulk insert screen for child devices and raises OnDeviceAdded
 * when devices were added. ExpandCommand toggles the node and raises OnExpandResquest so the owner
 * can show or hide its children. FillLevelColor maps the fill status to a colour taken from the
 * web app settings.
 */
using dorvefen.crossplatform.core.extensions;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.viewmodels.Sites.Events;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.core.extensions.Expertise;

namespace dorvefen.viewmodels.Sites
{
    public class SiteArborescenceItemViewModel : MvxNotifyPropertyChanged
    {
        private readonly ISettingsService settingsService;
        private readonly IExpertiseService expertiseService;
        private readonly IMvxNavigationService navigationService;
        private readonly IMvxLog logger;

        private string name;
        private int txrStatus;
        private int level;
        private bool canAddChildren;
        private bool hasChildren;
        private bool subTreeOpen;

        public string Name
        {
            get => name;
            set
            {
                name = value;
                RaisePropertyChanged(() => Name);
            }
        }

        public int TXRStatus
        {
            get => txrStatus;
            set
            {
                txrStatus = value;
                // Only FillLevelColor is notified, because the displayed value is the colour
                // derived from the status.
                RaisePropertyChanged(() => FillLevelColor);
            }
        }

        public Color FillLevelColor => GetTxrColor();

        internal int? DeviceParentId { get; set; }
        internal int Rank { get; set; }
        internal string DeviceTypeCode { get; set; }

        public int Level
        {
            get => level;
            set
            {
                level = value;
                RaisePropertyChanged(() => Level);
            }
        }

        public bool CanAddChildren
        {
            get => canAddChildren;
            set
            {
                canAddChildren = value;
                RaisePropertyChanged(() => CanAddChildren);
            }
        }

        /// <summary>
        /// Level 0 is the top of the tree, and a node at that level cannot be dragged.
        /// </summary>
        public bool CanDrag => Level != 0;

        public byte[] DeviceTypeCodeImageContent { get; set; }

        /// <summary>
        /// Child ids are stored in their Ordre order, set by Initialize.
        /// </summary>
        internal IList<int> ChildrenIds { get; private set; }

        public bool HasChildren
        {
            get => hasChildren;
            set
            {
                hasChildren = value;
                RaisePropertyChanged(() => HasChildren);
            }
        }

        public bool SubTreeOpen
        {
            get => subTreeOpen;
            set
            {
                subTreeOpen = value;
                RaisePropertyChanged(() => SubTreeOpen);
            }
        }

        internal int SiteId { get; set; }
        internal int? PosteId { get; set; }

        public int Id { get; set; }

        /// <summary>
        /// Handlers return a Task so the add command can await them; when no handler is attached
        /// the command awaits a completed task.
        /// </summary>
        public event System.Func<SiteArborescenceItemViewModel, DeviceAddedEventArgs, Task> OnDeviceAdded;
        public event System.EventHandler<ExpandRequestEventArgs> OnExpandResquest;

        public SiteArborescenceItemViewModel(IExpertiseService expertiseService,
                                             ISettingsService settingsService,
                                             IMvxNavigationService navigationService,
                                             IMvxLog logger)
        {
            this.settingsService = settingsService;
            this.expertiseService = expertiseService;
            this.navigationService = navigationService;
            this.logger = logger;
        }

        internal void Initialize(int siteId, TreeViewDevice device, byte[] icon, bool canAddChildren)
        {
            Id = device.Id;
            SiteId = siteId;
            // Backing fields are set directly, so no change notifications are raised while the
            // node is being set up.
            name = device.Name;
            DeviceParentId = device.DeviceParentId;
            DeviceTypeCode = device.DeviceTypeCode;
            hasChildren = device.HasChildren;
            ChildrenIds = device.Children.OrderBy(c => c.Ordre).Select(c => c.Id).ToList();
            DeviceTypeCodeImageContent = icon;
            this.canAddChildren = canAddChildren;
            txrStatus = device.TXRStatus;
            PosteId = device.PosteId;
            Rank = device.Ordre;
        }

        /// <summary>
        /// The getter builds a new command instance every time it is read.
        /// </summary>
        public IMvxAsyncCommand ShowAddDeviceCommand => new MvxAsyncCommand(async () =>
        {
            // The command does nothing when the expertise lists no child types for this device's
            // type.
            if (expertiseService.Expertise.GetAvailableChildren(DeviceTypeCode).Any())
            {
                logger.Info($"Navigate to {nameof(SiteDevicesBulkInsertViewModel)}, Parent device : {Id}");

                // The bulk insert screen gets this device's id as the parent and returns true when
                // devices were added.
                var devicesAdded = await navigationService.Navigate<SiteDevicesBulkInsertViewModel, int, bool>(Id);
                if (devicesAdded)
                {
                    await (OnDeviceAdded?.Invoke(this, new DeviceAddedEventArgs(Id)) ?? Task.CompletedTask);
                }
            }
        });

        public IMvxCommand ExpandCommand => new MvxCommand(() =>
        {
            if (HasChildren)
            {
                // Nodes without children ignore the command; the event carries the new open state,
                // e.g. true after opening a closed node.
                SubTreeOpen = !SubTreeOpen;
                OnExpandResquest?.Invoke(this, new ExpandRequestEventArgs(Id, SubTreeOpen));
            }
        });

        private Color GetTxrColor()
        {
            // Settings are read again on every evaluation, so changed colours show after the next
            // notification.
            var settings = settingsService.GetWebAppSettings();
            // The stored int is cast to the status enum; any value that matches no listed status
            // uses the default colour.
            return (DeviceTXRStatus)TXRStatus switch
            {
                DeviceTXRStatus.FullyFilled => GetColor(settings.TXRColorFullyFilled),
                DeviceTXRStatus.MediumFilled => GetColor(settings.TXRColorMediumFilled),
                DeviceTXRStatus.LowFilled => GetColor(settings.TXRColorLowFilled),
                DeviceTXRStatus.Error => GetColor(settings.TXRColorError),
                _ => GetColor(settings.TXRColorLevelDefault),
            };
        }

        /// <summary>
        /// A blank colour setting gives a grey of (161, 161, 161); any other value goes through
        /// HexaColorToArgbColor to an ARGB integer.
        /// </summary>
        private static Color GetColor(string txrColor) =>
            string.IsNullOrWhiteSpace(txrColor)
            ? Color.FromArgb(161, 161, 161)
            : Color.FromArgb(txrColor.HexaColorToArgbColor());
    }
}
