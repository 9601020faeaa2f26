/*
 * Main sites screen. It sets up the action bar, the pull-to-refresh colours and the sites grid. It
 * also attaches two drop zones: one syncs a dragged site, the other deletes it. On every resume it
 * reloads the sites, then refreshes the title, the menu labels and the app language from the
 * logged-in user. On pause it stops the view model's timer. Back and the switch-user menu item
 * both run the view model's back command.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using AndroidX.SwipeRefreshLayout.Widget;
using dorvefen.android.client.Adapters;
using dorvefen.android.client.GesturesListener;
using dorvefen.viewmodels.sites;
using MvvmCross.DroidX;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.Views;
using Java.Util;
using System;
using System.Linq;
using Android.Views;
using Android.Widget;
using dorvefen.crossplatform.core.extensions.Tracking;
using MvvmCross;
using MvvmCross.Logging;

namespace dorvefen.android.client.Views
{
    [Activity(Label = "SitesListView", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, Theme = "@style/AppCompatTheme")]
    public class SitesListView : BaseActivity<SitesListViewModel>
    {
        /// <summary>
        /// Kept so OnResume can relabel the menu after the labels reload. It stays null until the
        /// system first builds the menu.
        /// </summary>
        private IMenu siteListMenu;
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.SitesListView);

            if (SupportActionBar != null)
            {
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayUseLogoEnabled(true);
                SupportActionBar.SetIcon(Resource.Drawable.ic_sites_processes);
                SupportActionBar.SetDisplayHomeAsUpEnabled(false);
            }

            // Only the refresh colours are set here; the refresh behaviour is left to the layout's
            // bindings.
            var swipeView = FindViewById<MvxSwipeRefreshLayout>(Resource.Id.swipeView);
            swipeView.SetColorSchemeResources(Resource.Color.secondary, Resource.Color.colorAccent);

            var sitesGrid = FindViewById<MvxGridView>(Resource.Id.sitesGridView);
            // The adapter shares the activity's binding context, so grid items bind to the same
            // view model.
            var sitesAdapter = new SitesGridAdapter(this, (IMvxAndroidBindingContext)BindingContext);
            sitesGrid.Adapter = sitesAdapter;

            // Two drop zones are attached. Each listener takes the view model so it can turn a
            // drag's clip label into a site.
            var syncView = FindViewById<RelativeLayout>(Resource.Id.layoutSynchro);
            var dragListenerSync = new SyncDragListener(ViewModel);
            syncView.SetOnDragListener(dragListenerSync);

            var deleteView = FindViewById<LinearLayout>(Resource.Id.llSyncError);
            var dragListenerDelete = new BinDragListener(ViewModel);
            deleteView.SetOnDragListener(dragListenerDelete);
        }

        protected override void OnPause()
        {
            // The timer is stopped before the base pause; it is not restarted in this class.
            ViewModel.StopTimer();

            base.OnPause();
        }

        /// <summary>
        /// async void lets the lifecycle callback await loading; an exception from LoadSites is not
        /// caught here.
        /// </summary>
        protected override async void OnResume()
        {
            base.OnResume();

            // The title and menu labels are set only after loading, since they come from the
            // reloaded view model.
            await ViewModel.LoadSites();
            Title = ViewModel.PageTitle;

            // On the first resume the menu may not exist yet; OnCreateOptionsMenu then applies the
            // same labels.
            if (siteListMenu != null)
            {
                siteListMenu.FindItem(Resource.Id.menu_site_code).SetTitle(ViewModel.LblTempSite);
                siteListMenu.FindItem(Resource.Id.action_settings).SetTitle(ViewModel.LblMenu);
                siteListMenu.FindItem(Resource.Id.action_logout).SetTitle(ViewModel.LblLogout);
                siteListMenu.FindItem(Resource.Id.action_about).SetTitle(ViewModel.LblAbout);
                siteListMenu.FindItem(Resource.Id.action_switch).SetTitle(ViewModel.LblSwitchUser);
            }

            UpdateAppCulture();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            var showMenu = base.OnCreateOptionsMenu(menu);
            siteListMenu = menu;
            MenuInflater.Inflate(Resource.Menu.SitesList, menu);
            // Temporary-site creation and profile switching are shown only when the view model
            // allows them.
            SetMenuItemVisibility(Resource.Id.menu_site_code, ViewModel.CanCreateTemporarySite);
            SetMenuItemVisibility(Resource.Id.action_switch, ViewModel.CanSwitchProfiles);

            menu.FindItem(Resource.Id.menu_site_code).SetTitle(ViewModel.LblTempSite);
            menu.FindItem(Resource.Id.action_settings).SetTitle(ViewModel.LblMenu);
            menu.FindItem(Resource.Id.action_logout).SetTitle(ViewModel.LblLogout);
            menu.FindItem(Resource.Id.action_about).SetTitle(ViewModel.LblAbout);
            menu.FindItem(Resource.Id.action_switch).SetTitle(ViewModel.LblSwitchUser);

            return showMenu;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The base result is ignored; only the four items below are handled, and anything else
            // returns false.
            base.OnOptionsItemSelected(item);
            if (item.ItemId == Resource.Id.menu_site_code)
            {
                ViewModel.CreateTemporarySite.Execute();
                return true;
            }
            if (item.ItemId == Resource.Id.action_logout)
            {
                ViewModel.Logout.Execute();
                return true;
            }
            if (item.ItemId == Resource.Id.action_about)
            {
                ViewModel.ShowAboutScreenCommand.Execute();
                return true;
            }
            if (item.ItemId == Resource.Id.action_switch)
            {
                // Switching user runs the same back command as the back button.
                ViewModel.BackCommand.Execute();
                return true;
            }
            return false;
        }

        private void UpdateAppCulture()
        {
            try
            {
                // Only the language part of the culture is used. For example, "fr-FR" gives "fr",
                // and the default locale changes only if its language is not already "fr".
                var currentCulture = ViewModel.LoguedUser.Culture.Split('-').FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(currentCulture) && Locale.Default.Language != currentCulture)
                {
                    Locale.Default = new Locale(currentCulture);
                }
            }
            catch (Exception e)
            {
                Error.Track(Error.Create(e));
                if (Mvx.IoCProvider.TryResolve(out IMvxLog log))
                {
                    log.Error(e, "Error while trying to update app culture");
                }
            }
        }

        public override void OnBackPressed()
        {
            ViewModel.BackCommand.Execute();
        }

        protected override void JavaFinalize()
        {
            // Bindings are cleared before the Java peer is finalised.
            if (BindingContext != null)
            {
                BindingContext.ClearAllBindings();
            }

            base.JavaFinalize();
        }
    }
}
