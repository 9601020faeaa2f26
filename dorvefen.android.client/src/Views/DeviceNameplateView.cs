/*
 * Shows a device's nameplate as a tab inside the device detail activity, with two bound property
 * lists, a device photo and a technical photo. OnCreateView inflates the bound layout, builds both
 * lists with fixed heights and wires the two delete buttons. OnResume then looks up the two image
 * views, subscribes to view-model events and paints both images. OnPause removes those
 * subscriptions and disposes the image views, so each resume starts from new view references.
 * Tapping a photo opens a full-screen preview or starts the matching capture command, and a
 * download-complete event repaints only the image it names.
 */
using Acr.UserDialogs;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using dorvefen.android.client.Adapters;
using dorvefen.android.client.Controls;
using dorvefen.crossplatform.core.Synchronization.Photo;
using dorvefen.viewmodels.Devices.Nameplate;
using MvvmCross.Platforms.Android.Binding;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.Views;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using MvvmCross.Platforms.Android.Views.Fragments;
using MvvmCross.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Essentials;

namespace dorvefen.android.client.Views
{
    /// <summary>
    /// The attribute places this fragment in the view pager and bottom tab layout of the device
    /// detail activity.
    /// </summary>
    [MvxTabLayoutPresentation(ActivityHostViewModelType = typeof(dorvefen.crossplatform.viewmodels.Devices.DeviceDetailViewModel), ViewPagerResourceId = Resource.Id.deviceDetailMainViewPager, TabLayoutResourceId = Resource.Id.device_detail_bottom_tabs)]
    [Register("DeviceNameplateView")]
    public class DeviceNameplateView : MvxFragment<DeviceNameplateViewModel>
    {
        /// <summary>
        /// These are assigned in OnResume and disposed in OnPause, so they are only valid between
        /// the two calls.
        /// </summary>
        private EOImageView deviceImage;
        private EOImageView deviceTechnicalImage;

        // For resizes management
        private ScrollView scrollView;
        /// <summary>
        /// Its bottom edge is the scroll target when the secondary properties are shown.
        /// </summary>
        private RelativeLayout showMore;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
         
            // The base result is discarded; the view returned is the one inflated just below
            // through the MvvmCross binding inflater.
            base.OnCreateView(inflater, container, savedInstanceState);
            var view = this.BindingInflate(Resource.Layout.activity_devicenameplate, null);

            showMore = view.FindViewById<RelativeLayout>(Resource.Id.showMore);
            scrollView = view.FindViewById<ScrollView>(Resource.Id.svNameplate);


            // Nameplate list
            LoadNameplateList(view, ViewModel.PrimaryDeviceProperties, Resource.Id.nplNameplate);

            // Extended nameplate list
            LoadNameplateList(view, ViewModel.SecondaryDeviceProperties, Resource.Id.nplSecondary);


            // Below Lollipop the switch thumb gets a state list: white when checked, and light
            // gray for the empty state set, which matches any state. The empty set is added second
            // because a state list uses the first entry that matches; added first, it would hide
            // the checked color.
            if (Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.Lollipop)
            {
                var switchButton = view.FindViewById<Switch>(Resource.Id.swtShowExtended);

                var states = new StateListDrawable();
                states.AddState(new[] { Android.Resource.Attribute.StateChecked }, new ColorDrawable(Android.Graphics.Color.White));
                states.AddState(new int[] { }, new ColorDrawable(Android.Graphics.Color.LightGray));
                switchButton.ThumbDrawable = states;
            }

            var btnDelImg = view.FindViewById<ImageButton>(Resource.Id.btnDelImg);
            var btnDelTechnicalImg = view.FindViewById<ImageButton>(Resource.Id.btnDelTechnicalImg);
            // After a successful delete the image falls back to FitCenter and is repainted: the
            // placeholder drawable at a small sample size first, then the current view-model path
            // at 250 by 250. When DeletePhoto returns false the image is left as it is.
            btnDelImg.Click += async (bs, bargs) => {
                bool deleted = await ViewModel.DeletePhoto();
                if (deleted)
                {
                    deviceImage.SetScaleType(ImageView.ScaleType.FitCenter);
                    deviceImage.DecodeSampledBitmapFromResource(Resources, Resource.Drawable.landscape_device, 10, 10);
                    deviceImage.DecodeSampledBitmapFromFile(ViewModel.DeviceImagePath, 250, 250);
                }
            };

            // This repeats the device-photo sequence for the technical photo and its path.
            btnDelTechnicalImg.Click += async (bs, bargs) => {
                bool deleted = await ViewModel.DeleteTechnicalPhoto();
                if (deleted)
                {
                    deviceTechnicalImage.SetScaleType(ImageView.ScaleType.FitCenter);
                    deviceTechnicalImage.DecodeSampledBitmapFromResource(Resources, Resource.Drawable.landscape_device, 10, 10);
                    deviceTechnicalImage.DecodeSampledBitmapFromFile(ViewModel.DeviceTechnicalImagePath, 250, 250);
                }
            };

            return view;
        }

        /// <summary>
        /// Only a ShowSecondaryProperties change is handled. It scrolls the scroll view so that the
        /// show-more row's bottom edge becomes the top of the visible area.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ShowSecondaryProperties")
            {
               scrollView.ScrollTo(0, showMore.Bottom);
            }
        }

        /// <summary>
        /// Binds one property collection to the list with the given id. ItemsCanFocus lets views
        /// inside rows take focus, and the height is fixed afterwards because it depends on the
        /// adapter's row count.
        /// </summary>
        private void LoadNameplateList(View view, ObservableCollection<DevicePropertyValueViewModel> deviceProperties, int listResourceId)
        {
            var listView = view.FindViewById<MvxListView>(listResourceId);
            listView.ItemsCanFocus = true;
            listView.Adapter = new DeviceNameplateAdapter(this, deviceProperties, BindingContext);
            SetListViewHeight(listView, Resource.Dimension.device_textview_height);
        }

        /// <summary>
        /// Sets the list's height to that of all its rows together, so every row is laid out at
        /// once: the row count times the row height plus one pixel. For example, 6 rows at 48 px
        /// give 6 * 49 = 294 px, and an empty adapter gives a height of 0.
        /// </summary>
        private void SetListViewHeight(AbsListView listView, int dimensionId)
        {
            var listAdapter = listView.Adapter;
            int rowHeight = (int)Resources.GetDimension(dimensionId);
            ViewGroup.LayoutParams listLayoutParams = listView.LayoutParameters;
            int totalHeight = listAdapter.Count * (rowHeight + 1);
            listLayoutParams.Height = totalHeight;
            listView.LayoutParameters = listLayoutParams;
            listView.RequestLayout();
        }

        /// <summary>
        /// Centers the row of visual-state icons by splitting the unused screen width into equal
        /// left and right margins. For example, a 1080 px screen, a 100 px icon margin, a 20 px
        /// status margin and 4 states give 1080 - 120 * 4 = 600, so 300 px on each side. A negative
        /// result is clamped to 0. The method reads this.View, so it can only run after
        /// OnCreateView has returned a view.
        /// </summary>
        private void SetVisualStateMargin()
        {
            int iconSideMargin = (int)this.Resources.GetDimension(Resource.Dimension.visualStateIconMargin);
            int marginTopBottom = (int)this.Resources.GetDimension(Resource.Dimension.statusIconMargin);
            DisplayMetrics displayMetrics = new DisplayMetrics();
            Activity.WindowManager.DefaultDisplay.GetMetrics(displayMetrics);
            int allMarginsWidth = displayMetrics.WidthPixels - ((iconSideMargin + marginTopBottom) * ViewModel.VisualStates.Count);
            allMarginsWidth = allMarginsWidth >= 0 ? allMarginsWidth : 0;
            RelativeLayout visualStatesLayout = this.View.FindViewById<RelativeLayout>(Resource.Id.lytVisualStates);
            LinearLayout.LayoutParams visualStatesLayoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
            visualStatesLayoutParams.SetMargins(allMarginsWidth / 2, marginTopBottom, allMarginsWidth / 2, marginTopBottom);
            visualStatesLayout.LayoutParameters = visualStatesLayoutParams;
        }

        /// <summary>
        /// The screen width changes on rotation, so the side margins are worked out again.
        /// </summary>
        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);

            SetVisualStateMargin();
        }

        public override void OnResume()
        {
            base.OnResume();

            // The download handler is attached only when a download is running at resume time.
            // OnPause removes it either way, which has no effect if it was never added.
            if (ViewModel.HasDownloadTechnicalImageInProgress || ViewModel.HasDownloadImageInProgress)
            {
                ViewModel.DownloadComplete += this.ViewModel_DownloadComplete;
            }

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            SetVisualStateMargin();

            // These views are looked up again on each resume because OnPause disposed the previous
            // wrappers.
            deviceImage = this.View.FindViewById<EOImageView>(Resource.Id.imvDevice);
            deviceTechnicalImage = this.View.FindViewById<EOImageView>(Resource.Id.imvTechnicalDevice);

            deviceImage.Click += DeviceImageClick;
            deviceTechnicalImage.Click += DeviceTechnicalImageClick;

            // A real photo fills the frame with CenterCrop; the placeholder is shown whole with
            // FitCenter.
            if (this.ViewModel.DeviceHasImage)
            {
                deviceImage.SetScaleType(ImageView.ScaleType.CenterCrop);
            }
            else
            {
                deviceImage.SetScaleType(ImageView.ScaleType.FitCenter);
            }

            if (this.ViewModel.DeviceHasTechnicalImage)
            {
                deviceTechnicalImage.SetScaleType(ImageView.ScaleType.CenterCrop);
            }
            else
            {
                deviceTechnicalImage.SetScaleType(ImageView.ScaleType.FitCenter);
            }

            // Each image is painted with the placeholder first and then the file at the view-model
            // path.
            deviceImage.DecodeSampledBitmapFromResource(this.Resources, Resource.Drawable.landscape_device, 10, 10);
            deviceImage.DecodeSampledBitmapFromFile(this.ViewModel.DeviceImagePath, 250, 250);

            deviceTechnicalImage.DecodeSampledBitmapFromResource(this.Resources, Resource.Drawable.landscape_device, 10, 10);
            deviceTechnicalImage.DecodeSampledBitmapFromFile(this.ViewModel.DeviceTechnicalImagePath, 250, 250);
        }

        /// <summary>
        /// Events raised by any other view model are ignored. The enum names which photo finished,
        /// and only that image is repainted. Any exception thrown while repainting is swallowed.
        /// </summary>
        private void ViewModel_DownloadComplete(object sender, SyncPhotoType e)
        {
            if (sender != this.ViewModel)
                return;

            try
            {
                switch (e)
                {
                    case SyncPhotoType.Device:
                        deviceImage.SetScaleType(this.ViewModel.DeviceHasImage ? ImageView.ScaleType.CenterCrop : ImageView.ScaleType.FitCenter);
                        deviceImage.DecodeSampledBitmapFromResource(this.Resources, Resource.Drawable.landscape_device, 10, 10);
                        deviceImage.DecodeSampledBitmapFromFile(this.ViewModel.DeviceImagePath, 250, 250);
                        break;
                    case SyncPhotoType.Technical:
                        deviceTechnicalImage.SetScaleType(this.ViewModel.DeviceHasTechnicalImage ? ImageView.ScaleType.CenterCrop : ImageView.ScaleType.FitCenter);
                        deviceTechnicalImage.DecodeSampledBitmapFromResource(this.Resources, Resource.Drawable.landscape_device, 10, 10);
                        deviceTechnicalImage.DecodeSampledBitmapFromFile(this.ViewModel.DeviceTechnicalImagePath, 250, 250);
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Undoes every subscription made in OnResume, including the download handler whether or
        /// not it was added, and then disposes both image views.
        /// </summary>
        public override void OnPause()
        {
            base.OnPause();
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;

            deviceImage.Click -= DeviceImageClick;
            deviceTechnicalImage.Click -= DeviceTechnicalImageClick;
            ViewModel.DownloadComplete -= this.ViewModel_DownloadComplete;

            deviceImage.Dispose();
            deviceTechnicalImage.Dispose();
        }

        /// <summary>
        /// Clears the MvvmCross bindings when the Java peer is finalized, if a binding context
        /// exists.
        /// </summary>
        protected override void JavaFinalize()
        {
            if (this.BindingContext != null)
                this.BindingContext.ClearAllBindings();
            base.JavaFinalize();
        }

        /// <summary>
        /// With a technical photo, this opens it full screen; without one, it runs the
        /// take-technical-photo command.
        /// </summary>
        private void DeviceTechnicalImageClick(object sender, System.EventArgs e)
        {
            if (this.ViewModel.DeviceHasTechnicalImage)
            {
                this.ShowImageFullScreen(this.ViewModel.DeviceTechnicalImagePath);
            }
            else
            {
                this.ViewModel.TakeTechnicalPhotoCommand.Execute();
            }

        }

        /// <summary>
        /// Makes the same choice for the device photo and TakePhotoCommand.
        /// </summary>
        private void DeviceImageClick(object sender, System.EventArgs e)
        {
            if (this.ViewModel.DeviceHasImage)
            {
                this.ShowImageFullScreen(this.ViewModel.DeviceImagePath);
            }
            else
            {
                this.ViewModel.TakePhotoCommand.Execute();
            }
        }

        /// <summary>
        /// Starts the preview activity with the path stored under the deviceImage extra, the same
        /// key SiteDetailView uses.
        /// </summary>
        private void ShowImageFullScreen(string imagePath)
        {
            Intent zoomIntent = new Intent(this.Context, typeof(ImagePreviewView));
            zoomIntent.PutExtra("deviceImage", imagePath);
            this.StartActivity(zoomIntent);
        }
    }
}
