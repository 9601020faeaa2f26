/*
 * Shows the catalog search screen without an action bar and gives focus to the search field as
 * soon as the layout is set.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using dorvefen.crossplatform.viewmodels.Selection.SearchCatalog;

namespace dorvefen.android.client.Views.Selection
{
    [Activity(Label = "SearchCatalogView", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class SearchCatalogView : BaseActivity<SearchCatalogViewModel>
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            if (SupportActionBar != null)
            {
                SupportActionBar.Hide();
            }

            SetContentView(Resource.Layout.SearchCatalogView);

            // Focus goes to the search field right away so typing can start at once.
            FindViewById(Resource.Id.textSearch).RequestFocus();
        }
    }
}
