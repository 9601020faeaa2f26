/*
 * Screen for the asset detection assessment view model; it hides the action bar and inflates its
 * layout once on creation, relying on the base activity for everything else.
 */
using Android.App;
using Android.OS;
using Android.Views;
using dorvefen.crossplatform.viewmodels.AssetInformationReader;
using dorvefen.viewmodels;

namespace dorvefen.android.client.Views
{
    [Activity(Theme = "@style/AppCompatTheme", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class AssetDetectionAssessmentView : BaseActivity<AssetDetectionAssessmentViewModel>
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            if (SupportActionBar != null)
            {
                SupportActionBar.Hide();
            }

            SetContentView(Resource.Layout.AssetDetectionAssessmentView);
        }
    }
}
