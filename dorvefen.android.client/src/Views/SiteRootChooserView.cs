/*
 * Popup activity with a hidden action bar that lists the site items to choose a root item from.
 * The list adapter is created after ShowAsPopup because the list view exists only once that layout
 * is shown. The adapter shares the activity's binding context.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using Android.Widget;
using Android.OS;
using MvvmCross.Commands;
using dorvefen.crossplatform.viewmodels.Identification;
using Android;
using dorvefen.viewmodels.Identification;
using dorvefen.viewmodels;
using dorvefen.crossplatform.viewmodels;
using MvvmCross.Platforms.Android.Binding.Views;
using dorvefen.android.client.Adapters;
using dorvefen.crossplatform.viewmodels.Sites;

namespace dorvefen.android.client.Views
{
    [Activity(Label = "SiteRootChooserView", Theme = "@style/AppCompatTheme", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class SiteRootChooserView : BaseActivity<SiteRootChooserViewModel>
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            ShowAsPopup(Resource.Layout.SiteRootChooserView);

            if (this.SupportActionBar != null)
            {
                this.SupportActionBar.Hide();
            }

            var rootItemsList = FindViewById<MvxListView>(Resource.Id.listView);
            rootItemsList.Adapter = new SiteRootChooserAdapter(this, this.BindingContext);
        }
    }
}
