/*
 * Shows a site's tree of items in a bound list, opened below SiteDetailView, with an options menu
 * for the PDF report, the diagnostic state and choosing the root item. Menu visibility is read
 * from view-model flags when the menu is created. After that, only DiagnosticState changes, heard
 * through PropertyChanged between OnResume and OnPause, refresh the state icons. Up, back and any
 * unlisted menu item all run ClosingRequestedCommand.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using dorvefen.android.client.Adapters;
using dorvefen.crossplatform.core.Sites;
using dorvefen.viewmodels.Sites;
using MvvmCross.Commands;
using MvvmCross.Platforms.Android.Binding.Views;
using MvvmCross.ViewModels;
using System.ComponentModel;

namespace dorvefen.android.client.Views
{
    [Activity(Label = "IB2Diag", Theme = "@style/AppCompatTheme", ParentActivity = typeof(SiteDetailView), ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class SiteArborescenceView : BaseActivity<SiteArborescenceViewModel>
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            this.SetContentView(Resource.Layout.SiteArborescenceView);

            if (this.SupportActionBar != null)
            {
                this.SupportActionBar.SetDisplayShowTitleEnabled(true);
                this.SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            }

            // The tree adapter receives the list itself as well as the binding context.
            var listView = FindViewById<MvxListView>(Resource.Id.listView);
            listView.Adapter = new SiteTreeviewAdapter(this, this.BindingContext, listView);
        }

        protected override void OnResume()
        {
            base.OnResume();
            this.ViewModel.PropertyChanged += this.OnViewModelPropertyChanged;
            // Moves the list to the position kept by the view model each time the screen resumes.
            FindViewById<MvxListView>(Resource.Id.listView).SetSelection(ViewModel.SelectedPosition);
        }

        protected override void OnPause()
        {
            base.OnPause();
            this.ViewModel.PropertyChanged -= this.OnViewModelPropertyChanged;
        }

        /// <summary>
        /// The report item is hidden only when both report-access flags are false, but its title is
        /// set from LblMenu either way.
        /// </summary>
        public override bool OnCreateOptionsMenu(Android.Views.IMenu menu)
        {
            bool showMenu = base.OnCreateOptionsMenu(menu);

            this.MenuInflater.Inflate(Resource.Menu.siteArborescence_options, menu);
            if (!this.ViewModel.CanAccessGeneratePdfReportDiagnostic && !this.ViewModel.CanAccessGeneratePdfReportReleve)
            {
                menu.FindItem(Resource.Id.options_menu_generatePdfReport).SetVisible(false);
            }

            menu.FindItem(Resource.Id.options_menu_generatePdfReport).SetTitle(this.ViewModel.LblMenu);

            this.DisplayDiagnosticStateImage();

            this.DisplayRootChooserMenuItem();

            return showMenu;
        }

        /// <summary>
        /// The root chooser is shown only when the view model is not temporary and root selection
        /// is available.
        /// </summary>
        private void DisplayRootChooserMenuItem()
        {
            bool isRootChooserVisible = !ViewModel.IsTemporary && ViewModel.IsRootItemSelectionAvailable;
            this.SetMenuItemVisibility(Resource.Id.options_menu_site_root_chooser_item, isRootChooserVisible);
        }

        /// <summary>
        /// At most one state icon is shown: none when IsTemporary is false, the ok icon when the
        /// state is Completed, and the nok icon for any other state.
        /// </summary>
        private void DisplayDiagnosticStateImage()
        {
            if (!ViewModel.IsTemporary)
            {
                this.SetMenuItemVisibility(Resource.Id.options_menu_diagnostic_state_ok, false);
                this.SetMenuItemVisibility(Resource.Id.options_menu_diagnostic_state_nok, false);

                return;
            }

            if (ViewModel.DiagnosticState == DiagnosticState.Completed)
            {
                this.SetMenuItemVisibility(Resource.Id.options_menu_diagnostic_state_ok, true);
                this.SetMenuItemVisibility(Resource.Id.options_menu_diagnostic_state_nok, false);
            }
            else
            {
                this.SetMenuItemVisibility(Resource.Id.options_menu_diagnostic_state_ok, false);
                this.SetMenuItemVisibility(Resource.Id.options_menu_diagnostic_state_nok, true);
            }
        }

        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.options_menu_generatePdfReport:
                    this.ViewModel.NavigateToExportPdfPageCommand.Execute();
                    break;
                // Both state icons run the same ChangeDiagnosticStateCommand; the resulting state
                // is decided by the view model.
                case Resource.Id.options_menu_diagnostic_state_ok:
                    ViewModel.ChangeDiagnosticStateCommand.Execute();
                    break;
                case Resource.Id.options_menu_diagnostic_state_nok:
                    ViewModel.ChangeDiagnosticStateCommand.Execute();
                    break;
                case Resource.Id.options_menu_site_root_chooser_item:
                    ViewModel.OpenRootChoserCommand.Execute();
                    break;
                // Any other id, including the Up button, closes the screen through
                // ClosingRequestedCommand. Every case returns true, marking the item as handled.
                default:
                    this.ViewModel.ClosingRequestedCommand.Execute();
                    break;
            }

            return true;
        }

        /// <summary>
        /// Refreshes the state icons in place when DiagnosticState changes; other properties are
        /// ignored.
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "DiagnosticState")
            {
                this.DisplayDiagnosticStateImage();
            }
        }

        /// <summary>
        /// Back goes through the same closing command as Up.
        /// </summary>
        public override void OnBackPressed()
        {
            this.ViewModel.ClosingRequestedCommand.Execute();
        }
    }
}
