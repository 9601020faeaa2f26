/*
 * Popup activity for adding devices to a site in bulk, where tapping the filter header toggles the
 * filter through the view model. The base class shows the popup layout, which is shown again on
 * rotation when the view model is idle, and the header handler is then attached to the new header.
 * The soft keyboard starts hidden, and back cancels.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;
using dorvefen.viewmodels.Sites;
using MvvmCross.Commands;

namespace dorvefen.android.client.Views
{
    [Activity(Label = "SiteDevicesBulkInsertView", Theme = "@style/AppCompatTheme", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class SiteDevicesBulkInsertView : BaseActivity<SiteDevicesBulkInsertViewModel>
    {

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // The base activity's ShowAsPopup sets the layout, so the header lookup below must
            // come after it.
            ShowAsPopup(Resource.Layout.SiteDevicesBulkInsert);

            if (this.SupportActionBar != null)
            {
                this.SupportActionBar.Hide();
            }

            var header = this.FindViewById<TableLayout>(Resource.Id.lytFilterHeader);
            // The handler is attached only when the header is found in the layout.
            if (header != null)
            {
                header.Click += OnHeaderClick;
            }

            // Keeps the soft keyboard hidden when the window opens.
            this.Window?.SetSoftInputMode(SoftInput.StateAlwaysHidden);
        }

        private void OnHeaderClick(object sender, System.EventArgs e)
        {
            this.ViewModel.ToggleFilterCommand.Execute();
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);

            if (!ViewModel.IsWorking)
            {
                this.ShowAsPopup(Resource.Layout.SiteDevicesBulkInsert);
                // The layout is inflated again, so its new header takes the click handler.
                this.FindViewById<TableLayout>(Resource.Id.lytFilterHeader).Click += OnHeaderClick;
            }
        }

        /// <summary>
        /// Back runs CancelCommand instead of the default finish.
        /// </summary>
        public override void OnBackPressed()
        {
            this.ViewModel.CancelCommand.Execute();
        }
    }
}
