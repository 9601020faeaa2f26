/*
 * Custom finding screen that inflates its layout on creation and sends back navigation to the view
 * model's cancel command. Because the base up-navigation calls OnBackPressed, the up arrow cancels
 * too.
 */
using Android.App;
using Android.OS;
using dorvefen.crossplatform.viewmodels.Devices.Findings;
using dorvefen.viewmodels;

namespace dorvefen.android.client.Views
{
    [Activity(Theme = "@style/AppCompatTheme", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class CustomFindingView : BaseActivity<CustomFindingViewModel>
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.CustomFindingView);
        }

        public override void OnBackPressed()
        {
            ViewModel.CancelCommand.Execute();
        }
    }
}
