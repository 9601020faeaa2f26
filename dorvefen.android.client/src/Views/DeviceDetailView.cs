using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using dorvefen.crossplatform.viewmodels.Devices;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using Android.Views;

namespace dorvefen.android.client.Views
{
    /// <summary>
    /// Orientation and screen-size changes are handled by the activity instead of recreating it;
    /// the up button leads to the site tree view.
    /// </summary>
    [Activity(ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, Theme = "@style/AppCompatTheme", ParentActivity = typeof(SiteArborescenceView))]
    [MvxActivityPresentation]
    public class DeviceDetailView : BaseActivity<DeviceDetailViewModel>
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.DeviceDetailView);


            // Data is loaded only on a fresh start; a null bundle means there is no saved state.
            if (bundle == null)
            {
                ViewModel.LoadViewModelsCommand.Execute();
            }
        }

        public override void OnBackPressed()
        {
            ViewModel.CloseCommand.Execute();
        }


        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            var showMenu = base.OnCreateOptionsMenu(menu);

            MenuInflater.Inflate(Resource.Menu.DeviceDetail, menu);
            var nextDeviceInErrorOption = menu.FindItem(Resource.Id.nextDeviceInError);
            // Visibility and title are read once, when the menu is built, and reflect the view
            // model at that moment.
            nextDeviceInErrorOption.SetVisible(ViewModel.CanLoadNextErrorDevice);
            nextDeviceInErrorOption.SetTitle(ViewModel.LblLoadNextError);
            return showMenu;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.nextDeviceInError)
            {
                ViewModel.LoadNextErrorDeviceCommand.Execute();
                return true;
            }
            // Any other menu item, including the up button, closes the screen the same way the
            // back button does.
            ViewModel.CloseCommand.Execute();
            return true;
        }
    }
}
