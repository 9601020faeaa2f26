/*
 * Site detail activity, opened below SitesListView, that shows the site photo and an options menu
 * for the tree view and for setting the address from GPS. The image view is looked up and painted
 * in OnResume and released in OnPause. Tapping the photo previews it or starts a capture, and the
 * delete button repaints the placeholder after a successful delete.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using dorvefen.android.client.Controls;
using MvvmCross.Commands;
using System;

namespace dorvefen.android.client.Views
{
    [Activity(Label = "IB2Diag", Theme = "@style/AppCompatTheme", ParentActivity = typeof(SitesListView), ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class SiteDetailView : BaseActivity<dorvefen.viewmodels.Sites.SiteDetailViewModel>
    {
        /// <summary>
        /// Assigned in OnResume and disposed in OnPause.
        /// </summary>
        private EOImageView siteImage;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            this.SetContentView(Resource.Layout.SiteDetailView);
       
            var btnDel = FindViewById<ImageButton>(Resource.Id.btnDelImg);
            // After a successful delete the view falls back to FitCenter and is repainted: the
            // placeholder first, then the current SiteImagePath at 250 by 250.
            btnDel.Click += async (bs, bargs) => {
                bool deleted = await ViewModel.DeletePhoto();
                if (deleted)
                {
                    siteImage.SetScaleType(ImageView.ScaleType.FitCenter);
                    siteImage.DecodeSampledBitmapFromResource(Resources, Resource.Drawable.landscape_device, 10, 10);
                    siteImage.DecodeSampledBitmapFromFile(ViewModel.SiteImagePath, 250, 250);
                }
            };
        }

        /// <summary>
        /// The two menu titles come from the view model's labels rather than from the menu
        /// resource.
        /// </summary>
        public override bool OnCreateOptionsMenu(Android.Views.IMenu menu)
        {
            base.OnCreateOptionsMenu(menu);
            this.MenuInflater.Inflate(Resource.Menu.SiteDetail_options, menu);

            menu.FindItem(Resource.Id.options_menu_showArborescence).SetTitle(this.ViewModel.LblShowArbo);
            menu.FindItem(Resource.Id.options_menu_setPositionFromGPS).SetTitle(this.ViewModel.LblAdressFromGPS);
            return true;
        }

        protected override void OnResume()
        {
            base.OnResume();

            siteImage = this.FindViewById<EOImageView>(Resource.Id.imgSite);
            siteImage.Click += SiteImageClick;

            // CenterCrop is used for a real photo and FitCenter for the placeholder.
            if (this.ViewModel.SiteHasImage)
            {
                siteImage.SetScaleType(ImageView.ScaleType.CenterCrop);
            }
            else
            {
                siteImage.SetScaleType(ImageView.ScaleType.FitCenter);
            }

            siteImage.DecodeSampledBitmapFromResource(this.Resources, Resource.Drawable.landscape_device, 10, 10);
            siteImage.DecodeSampledBitmapFromFile(this.ViewModel.SiteImagePath, 250, 250);
        }

        protected override void OnPause()
        {
            base.OnPause();

            // Delete handler for memory leak
            siteImage.Click -= SiteImageClick;
            siteImage.Dispose();
        }

        /// <summary>
        /// Up and any other unlisted id run CloseCommand; every case returns true.
        /// </summary>
        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.options_menu_setPositionFromGPS:
                    this.ViewModel.SetAddressFromLocationCommand.Execute();
                    break;
                case Resource.Id.options_menu_showArborescence:
                    this.ViewModel.ShowTreeviewCommand.Execute();
                    break;
                default:
                    this.ViewModel.CloseCommand.Execute();
                    break;
            }

            return true;
        }

        /// <summary>
        /// Shows an existing photo full screen under the deviceImage extra key, the same key the
        /// nameplate fragment uses. Without a photo, it runs TakePhotoCommand instead.
        /// </summary>
        private void SiteImageClick(object sender, System.EventArgs e)
        {
            if (this.ViewModel.SiteHasImage)
            {
                Intent zoomIntent = new Intent(this, typeof(ImagePreviewView));
                zoomIntent.PutExtra("deviceImage", this.ViewModel.SiteImagePath);
                this.StartActivity(zoomIntent);
            }
            else
            {
                this.ViewModel.TakePhotoCommand.Execute();
            }
        }
    }
}
