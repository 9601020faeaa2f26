/*
 * Maintenance edit screen that centres the row of visual-state buttons and edits the
 * last-maintenance date as "month/year" text. The centring margin is recomputed on creation, on
 * rotation and whenever the type spinner changes, from the current count of visual states. Tapping
 * the date field opens a date picker seeded from the stored value and capped at now. The picker
 * also has a neutral button that clears the value.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using MvvmCross.Platforms.Android.Binding.Views;
using dorvefen.viewmodels.Devices;

namespace dorvefen.android.client.Views
{
    [Activity(ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, Theme = "@style/AppCompatThemeClose", ParentActivity = typeof(DeviceDetailView))]
    public class MaintenanceView : BaseActivity<MaintenanceViewModel>
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.MaintenanceLayout);
            FindViewById<MvxSpinner>(Resource.Id.spinnerType).ItemSelected += SpinnerType_ItemSelected;
            FindViewById<TextView>(Resource.Id.txtDateLastMaintenance).Click += DateLastMaintenance_Click;
            SetVisualStateMargin();
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            SetVisualStateMargin();
        }

        private void SetVisualStateMargin()
        {
            int radius = (int)Resources.GetDimension(Resource.Dimension.fab_radius);
            int margin = (int)Resources.GetDimension(Resource.Dimension.fab_margin);
            DisplayMetrics displaymetrics = new DisplayMetrics();
            WindowManager.DefaultDisplay.GetMetrics(displaymetrics);
            // Width left after reserving one radius plus margin per visual state; half of it goes
            // on each side. For example, a 1080 px display with radius 56, margin 16 and 3 states
            // leaves 864, giving 432 per side.
            int freeWidth = displaymetrics.WidthPixels - ((radius + margin) * ViewModel.VisualStates.Count);
            var visualStateLayout = FindViewById<RelativeLayout>(Resource.Id.layoutVisualState);
            var visualStateLayoutparams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
            visualStateLayoutparams.SetMargins(freeWidth / 2, margin, freeWidth / 2, margin);
            visualStateLayout.LayoutParameters = visualStateLayoutparams;
        }

        private void SpinnerType_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            // Recomputed because the visual state count is read again on every call.
            SetVisualStateMargin();
        }

        private void DateLastMaintenance_Click(object sender, EventArgs e)
        {
            int currentMonth = 0;
            int currentYear = 0;
            // Expects "month/year", so "3/2021" gives month 3 and year 2021. Null, "2021" or
            // "03-2021" fall back to the current month and year.
            var splittedDate = (ViewModel.DateLastMaintenance ?? string.Empty).Split('/');
            if (splittedDate.Length != 2 || !int.TryParse(splittedDate[0], out currentMonth) || !int.TryParse(splittedDate[1], out currentYear))
            {
                currentMonth = DateTime.Now.Month;
                currentYear = DateTime.Now.Year;
            }

            // DatePickerDialog months are zero-based, hence the minus one; the day is seeded with
            // today's day of the month.
            var dialog = new DatePickerDialog(this, Resource.Style.MaintenanceDatePickerDialogTheme, OnDateSet, currentYear, currentMonth - 1, DateTime.Now.Day);
            // Hide the day spinner
            int dayId = this.ApplicationContext.Resources.GetIdentifier("android:id/day", null, null);
            if (dayId != 0)
            {
                var dayPicker = this.FindViewById(dayId);
                if (dayPicker != null)
                {
                    dayPicker.Visibility = ViewStates.Gone;
                }
            }

            // MaxDate is in milliseconds since the Unix epoch, taken from the current UTC time, so
            // later dates cannot be picked.
            dialog.DatePicker.MaxDate = (long)DateTime.Now.ToUniversalTime().Subtract(DateTime.UnixEpoch).TotalMilliseconds;

            // Looks up the framework "day" id inside the dialog's picker and hides that view,
            // leaving month and year; if the id is not found, the picker is left unchanged.
            View daySpinner = dialog.DatePicker.FindViewById(Resources.GetIdentifier("day", "id", "android"));
            if (daySpinner != null)
            {
                daySpinner.Visibility = ViewStates.Gone;
            }
          
            // The neutral button, labelled from the view model, clears the stored date.
            dialog.SetButton3(ViewModel.LblReset, OnDateReset);

            dialog.Show();
        }

        private void OnDateSet(object sender, DatePickerDialog.DateSetEventArgs e)
        {
            // DateTime.Month is 1-based and written without padding: March 2021 becomes "3/2021",
            // the form the click handler parses.
            ViewModel.DateLastMaintenance = e.Date.Month.ToString() + "/" + e.Date.Year.ToString();
        }

        private void OnDateReset(object sender, DialogClickEventArgs e)
        {            
            // With the value cleared, the next opening of the picker falls back to the current
            // month and year.
            ViewModel.DateLastMaintenance = null;
        }
    }

}
