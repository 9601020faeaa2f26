/*
 * PIN code entry screen with a hidden action bar. NoHistory keeps it off the back stack once the
 * user leaves it. Rotation is handled in place by setting the layout again, unless the view model
 * is busy.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using MvvmCross.Commands;
using dorvefen.crossplatform.viewmodels.Identification;
using Android;
using dorvefen.viewmodels.Identification;
using dorvefen.viewmodels;
using dorvefen.crossplatform.viewmodels;

namespace dorvefen.android.client.Views
{
    [Activity(Label = "PinCodeView", Theme = "@style/AppCompatTheme", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, NoHistory = true)]
    public class PinCodeView : BaseActivity<PinCodeViewModel>
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            if (this.SupportActionBar != null)
            {
                this.SupportActionBar.Hide();
            }

            this.SetContentView(Resource.Layout.PinCodeView);
        }

        /// <summary>
        /// This is called instead of recreating the activity because orientation and screen size
        /// are declared in ConfigurationChanges. While IsWorking is true, the current layout and
        /// its input are kept.
        /// </summary>
        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);

            if (!ViewModel.IsWorking)
            {
                this.SetContentView(Resource.Layout.PinCodeView);
            }
        }
    }
}
