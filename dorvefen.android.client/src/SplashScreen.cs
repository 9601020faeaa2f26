/*
 * Splash activity that shows a layout while MvvmCross starts, hides the action bar and installs
 * the app-wide dialog provider. On configuration changes, phones are held in portrait and tablets
 * inflate the splash layout again.
 */
using Acr.UserDialogs;
using Android.App;
using Android.Content.PM;
using Android.OS;
using MvvmCross;
using MvvmCross.Platforms.Android;
using MvvmCross.Platforms.Android.Views;

namespace dorvefen.android.client
{
    [Activity(Icon = "@drawable/icon", Theme = "@style/Theme.Splash", MainLauncher = true, NoHistory = true, ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class SplashScreen : MvxSplashScreenActivity
    {
        public SplashScreen()
            : base(Resource.Layout.SplashScreen)
        {
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            if (SupportActionBar != null)
            {
                SupportActionBar.Hide();
            }

            // The lambda resolves the top activity on each call. Dialogs therefore attach to
            // whichever screen is shown at that moment, not to this splash, which NoHistory drops
            // once it is left.
            UserDialogs.Instance = new ApplicationDialogs(() => Mvx.IoCProvider.Resolve<IMvxAndroidCurrentTopActivity>().Activity);
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            if (!Resources.GetBoolean(Resource.Boolean.IsTablet))
            {
                RequestedOrientation = ScreenOrientation.Portrait;
            }
            else
            {
                SetContentView(Resource.Layout.SplashScreen);
            }
        }
    }
}
