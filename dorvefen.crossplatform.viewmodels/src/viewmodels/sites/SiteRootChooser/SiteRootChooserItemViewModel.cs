/*
 * Node of a selectable device tree, built by Initialize from a tree device, an icon path and
 * starting selection and enabled flags. The item does not decide selection itself: its command
 * passes the item to a delegate supplied by the owner. Changing IsSelected refreshes the
 * background colour and a state snapshot for the view, and IsRefreshing is true only while those
 * notifications are raised. Level and IsEnabled also trigger a colour refresh.
 */
using System.Drawing;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.viewmodels.Sites.SiteRootChooser;
using MvvmCross.Commands;
using MvvmCross.ViewModels;

namespace dorvefen.viewmodels.Sites.SiteRootChooser
{
    public class SiteRootChooserItemViewModel : MvxNotifyPropertyChanged
    {
        private string name;
        private int level;
        private bool isSelected;
        private bool isEnabled;
        /// <summary>
        /// Supplied through Initialize, which must run before SelectedCommand because the command
        /// invokes this delegate.
        /// </summary>
        private SelectExecute selectExecute;
        /// <summary>
        /// True only inside the IsSelected setter, so a snapshot read during its notifications is
        /// marked as refreshing.
        /// </summary>
        private bool isRefreshing;
        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // An equal value returns early, so no notification fires and the refresh flag is
                // not set.
                if (isSelected == value) { return; }

                isRefreshing = true;
                SetProperty(ref isSelected, value);
                RaisePropertyChanged(() => BackgroundColor);
                RaisePropertyChanged(() => SiteRootChooserItemState);
                isRefreshing = false;
            }
        }

        public Color BackgroundColor
        {
            get
            {
                // Disabled takes precedence over selected, and selected over the depth grey.
                if (!isEnabled)
                    return Color.FromArgb(159, 160, 164);

                if (isSelected)
                    return Color.FromArgb(175, 61, 205, 88);

                // Each level takes 13 off every channel, so level 0 gives 255 and level 3 gives
                // 216. Levels above 19 go below 0, which FromArgb rejects.
                return Color.FromArgb(255 - (Level * 13), 255 - (Level * 13), 255 - (Level * 13));
            }
        }

        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                SetProperty(ref isEnabled, value);
                RaisePropertyChanged(() => BackgroundColor);
            }
        }

        public int Level
        {
            get => level;
            set
            {
                SetProperty(ref level, value);
                RaisePropertyChanged(() => BackgroundColor);
            }
        }

        public IMvxCommand SelectedCommand { get; }

        public string DeviceTypeCodeImagePath { get; set; }

        public SiteRootChooserItemState SiteRootChooserItemState
        {
            // Builds a new snapshot on every read, so the view always receives current values.
            get => new SiteRootChooserItemState
            {
                DeviceTypeCodeImagePath = DeviceTypeCodeImagePath,
                IsSelected = isSelected,
                IsRefreshing = isRefreshing,
            };
        }

        internal int Id { get; set; }
        internal int? ParentId { get; private set; }

        public SiteRootChooserItemViewModel()
        {
            SelectedCommand = new MvxCommand(this.SelectedExecute);
        }

        /// <summary>
        /// Writes the backing fields directly, so no change notifications fire during setup.
        /// </summary>
        internal void Initialize(TreeViewDevice device, string imagePath, bool isSelected, bool isEnabled, SelectExecute selectExecute)
        {
            Id = device.Id;
            ParentId = device.DeviceParentId;
            this.name = device.Name;
            this.DeviceTypeCodeImagePath = imagePath;
            this.isEnabled = isEnabled;
            this.isSelected = isSelected;
            this.selectExecute = selectExecute;
        }

        private void SelectedExecute()
        {
            selectExecute.Invoke(this);
        }

        internal delegate void SelectExecute(SiteRootChooserItemViewModel selectedRootItem);
    }
}
