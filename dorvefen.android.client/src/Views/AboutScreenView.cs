/*
 * About screen that hides the action bar and recolours the language spinner's selected text. The
 * layout is inflated in OnResume rather than OnCreate. Each resume therefore rebuilds the views,
 * looks up the spinner again and attaches the handler, and OnPause detaches it. On rotation the
 * layout is rebuilt only while the view model is not working, and the handler then moves to the
 * new spinner.
 */
using Acr.UserDialogs;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;
using Google.Android.Material.Snackbar;
using dorvefen.viewmodels;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Platforms.Android.Binding.Views;

namespace dorvefen.android.client.Views
{
    [Activity(Label = "AboutScreenView", Theme = "@style/AppCompatTheme", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize, ParentActivity = typeof(SitesListView))]
    public class AboutScreenView : BaseActivity<AboutScreenViewModel>
    {
        /// <summary>
        /// Spinner from the latest inflation of the layout; it is replaced each time the content
        /// view is set again.
        /// </summary>
        MvxSpinner languageSpinner;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            if (SupportActionBar != null)
            {
                SupportActionBar.Hide();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            SetContentView(Resource.Layout.AboutScreenView);
            languageSpinner = FindViewById<MvxSpinner>(Resource.Id.spinnerLanguage);

            languageSpinner.ItemSelected += LanguageSpinner_ItemSelected;
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Detaches only from the spinner held in the field at the time of pausing.
            languageSpinner.ItemSelected -= LanguageSpinner_ItemSelected;
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            // While the view model reports work in progress, the current layout and spinner are
            // kept as they are.
            if (!ViewModel.IsWorking)
            {
                SetContentView(Resource.Layout.AboutScreenView);
                // The new spinner takes the handler, as in OnResume.
                languageSpinner = FindViewById<MvxSpinner>(Resource.Id.spinnerLanguage);
                languageSpinner.ItemSelected += LanguageSpinner_ItemSelected;
            }
        }

        /// <summary>
        /// Greys the selected item's text to RGB 81,81,81. The cast throws if the parent's first
        /// child is not a TextView; the null check only covers a missing child.
        /// </summary>
        private void LanguageSpinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            var spinnerParent = (ViewGroup)e.Parent;
            var spinnerTextView = (TextView)spinnerParent.GetChildAt(0);
            if (spinnerTextView != null)
                spinnerTextView.SetTextColor(Android.Graphics.Color.Rgb(81, 81, 81));
        }
    }
}
