/*
 * Shows the user selection screen with its action bar hidden. Orientation and screen-size changes
 * reach the running activity instead of recreating it, so the layout is inflated again by hand.
 */
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using dorvefen.crossplatform.viewmodels.Identification;

namespace dorvefen.android.client.Views
{
    /// <summary>
    /// NoHistory keeps this screen off the back stack once the user leaves it.
    /// </summary>
    [Activity(Label = "UserSelectionView", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, NoHistory = true, Theme = "@style/AppCompatTheme")]
    public class UserSelectionView : BaseActivity<UserSelectionViewModel>
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.UserSelectionView);

            if (SupportActionBar != null)
            {
                SupportActionBar.Hide();
            }
        }


        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);

            // While the view model is working, the current layout is kept and the new
            // configuration's layout is not inflated.
            if (!ViewModel.IsWorking)
            {
                SetContentView(Resource.Layout.UserSelectionView);
            }
        }
    }
}
