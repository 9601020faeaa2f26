/*
 * Photo manager activity opened below SiteDetailView, with its layout bound to the view model. If
 * a download is running at creation, it subscribes to the completion event only so it can detach
 * again, and the back button goes through the view model's close command.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using dorvefen.viewmodels.Photo;
using MvvmCross.Commands;
using System;

namespace dorvefen.android.client.Views
{
    [Activity(Label = "IB2Diag", Theme = "@style/AppCompatTheme", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize, ParentActivity= typeof(SiteDetailView) )]
    public class PhotoManagerView : BaseActivity<PhotoManagerViewModel>
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_photomanager);
            
            if (this.ViewModel.DownloadInProgress)
            {
                this.ViewModel.DownloadComplete += ViewModel_DownloadComplete;
            }
        }

        /// <summary>
        /// Events from any other sender are ignored; the first completion from its own view model
        /// unsubscribes the handler.
        /// </summary>
        private void ViewModel_DownloadComplete(object sender, EventArgs e)
        {
            if (sender != this.ViewModel)
                return;

            this.ViewModel.DownloadComplete -= ViewModel_DownloadComplete;
        }

        /// <summary>
        /// Back runs CloseCommand instead of the default finish.
        /// </summary>
        public override void OnBackPressed()
        {
            this.ViewModel.CloseCommand.Execute();
        }

    }
}
