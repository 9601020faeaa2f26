/*
 * Binds a list of nameplate properties to rows, choosing one of six layouts per property by its
 * kind: product identifier, serial number, list of values, year, number or plain string.
 * GetItemViewType gives the list one view type per kind so rows are recycled only among rows of
 * that kind, and GetBindableView picks the matching template. GetView then adds behaviour to the
 * bound row by kind. Year rows open a month-and-year picker that writes the choice back to the
 * view model as "month/year". Number rows get a min/max input filter, and spinner rows hide the
 * soft keyboard when touched.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using dorvefen.android.client.Filters;
using dorvefen.android.client.Views;
using dorvefen.crossplatform.viewmodels.Devices.Nameplate;
using dorvefen.viewmodels.Devices.Nameplate;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.Views;

namespace dorvefen.android.client.Adapters
{
    public class DeviceNameplateAdapter : MvxAdapter
    {
        /// <summary>
        /// The same items the rows are bound to; GetView and the year-row handlers index it by
        /// position, so it must keep the order the base adapter uses.
        /// </summary>
        private readonly ObservableCollection<DevicePropertyValueViewModel> properties;

        /// <summary>
        /// View type ids must stay within 0 to ViewTypeCount - 1, here 0 to 5, because the list
        /// uses them as indexes into its recycle pools.
        /// </summary>
        private const int StringId = 0;
        private const int ListOfValueId = 1;
        private const int YearId = 2;
        private const int NumberId = 3;
        private const int ProductIdentifierId = 4;
        private const int SerialNumberId = 5;

        public DeviceNameplateAdapter(DeviceNameplateView nameplateView,
            ObservableCollection<DevicePropertyValueViewModel> properties, IMvxAndroidBindingContext bindingContext)
            : base(nameplateView.Context, bindingContext)
        {
            this.properties = properties;
        }

        /// <summary>
        /// The checks run in a fixed order, so a product identifier or serial number wins over a
        /// property that also has possible values, and a list of values wins over year or number
        /// formats; anything else counts as a string row.
        /// </summary>
        public override int GetItemViewType(int position)
        {
            if (!(GetRawItem(position) is DevicePropertyValueViewModel property))
            {
                return StringId;
            }

            if (property.IsProductIdentifier())
                return ProductIdentifierId;
            
            if (property.IsSerialNumber())
                return SerialNumberId;
            
            if (property.PossibleValues.Any())
                return ListOfValueId;
            
            if (property.IsYearFormat())
                return YearId;
            
            if (property.IsNumberFormat())
                return NumberId;
            
            return StringId;
        }

        /// <summary>
        /// Must equal the number of distinct ids GetItemViewType can return.
        /// </summary>
        public override int ViewTypeCount => 6;

        protected override void JavaFinalize()
        {
            // Clears the bindings when the Java peer is finalized, before the base cleanup runs.
            BindingContext?.ClearAllBindings();
            base.JavaFinalize();
        }

        protected override View GetBindableView(View convertView, object dataContext, ViewGroup parent, int templateId)
        {
            // Replaces the given template with the layout for the property's kind; a property
            // matching none of the checks, or a data context of another type, keeps the template
            // it was given.
            if (dataContext is DevicePropertyValueViewModel property)
            {
                if (property.IsProductIdentifier())
                    templateId = Resource.Layout.nameplate_template_product_identifier;
                else if (property.IsSerialNumber())
                    templateId = Resource.Layout.nameplate_template_serial_number;
                else if (property.PossibleValues.Any())
                    templateId = Resource.Layout.nameplate_template_spinner;
                else if (property.IsStringFormat())
                    templateId = Resource.Layout.nameplate_template_string_property;
                else if (property.IsYearFormat())
                    templateId = Resource.Layout.nameplate_template_year_property;
                else if (property.IsNumberFormat())
                    templateId = Resource.Layout.nameplate_template_number_property;
            }

            return base.GetBindableView(convertView, dataContext, parent, templateId);
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // The base call inflates or recycles the row and binds it before the code below looks
            // up its child views.
            var view = base.GetView(position, convertView, parent);
            var currentProperty = properties[position];

            // The spinner and number rows add their handlers on every GetView call, so a recycled
            // view gathers one more each time it is reused; the year row adds its own once.
            if (currentProperty.PossibleValues.Any())
            {
                CreateSpinnerView(view, Resource.Id.sNameplateProperty);
                return view;
            }

            if (currentProperty.IsYearFormat())
            {
                CreateInputView(view, position, Resource.Id.lDate, OnDatePropertyLayoutClick);
                return view;
            }

            if (currentProperty.IsNumberFormat())
            {
                CreateNumberProperty(view, currentProperty);
                return view;
            }

            return view;
        }

        private void CreateInputView(View view, int position, int resourceId, Action<DevicePropertyValueViewModel, View> onLayoutClick)
        {
            // The row's clickable layout; its Tag holds the current position, and a null Tag marks
            // a view that has not been set up yet.
            View dateLayout = view.FindViewById<LinearLayout>(resourceId);

            // The handlers are added once, when the view is new; a recycled view keeps them, and
            // the tag tells them which property the view shows now.
            var isNewView = dateLayout.Tag == null;
            dateLayout.Tag = position;
            if (!isNewView)
            {
                return;
            }

            dateLayout.Click += (s, args) =>
            {
                // Reads the position from the tag at click time, so a recycled row opens the
                // picker for the property it shows now.
                onLayoutClick.Invoke(properties[(int)dateLayout.Tag], view);
            };

            dateLayout.FocusChange += (r, args) =>
            {
                if (args.HasFocus)
                {
                    HideKeyboard(view);
                }
            };
        }

        private void CreateSpinnerView(View view, int resourceId)
        {
            MvxSpinner spinner = view.FindViewById<MvxSpinner>(resourceId);

            // Leaving Handled false lets the spinner still process the touch and open its list.
            spinner.Touch += (r, args) =>
            {
                HideKeyboard(view);
                args.Handled = false;
            };
        }

        private void CreateNumberProperty(View view, DevicePropertyValueViewModel currentProperty)
        {
            EditText txtNumber = view.FindViewById<EditText>(Resource.Id.tNameplateProperty);

            // Keeps the cursor at the end after each change, including changes made by binding.
            txtNumber.AfterTextChanged += (b, argb) =>
            {
                txtNumber.SetSelection(txtNumber.Text.Length);
            };

            var numberProperty = currentProperty as NumberPropertyValueViewModel;

            // SetFilters replaces any filters set earlier, so a recycled row does not keep the
            // range of its previous property.
            txtNumber.SetFilters(new IInputFilter[] { new MinMaxInputFilter(numberProperty.MinValue, numberProperty.MaxValue) });
        }
        
        private void HideKeyboard(View view)
        {
            var imm = (InputMethodManager)Context.GetSystemService(Context.InputMethodService);
            imm.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
        }

        private void OnDatePropertyLayoutClick(DevicePropertyValueViewModel currentProperty, View view)
        {
            var property = currentProperty as YearPropertyValueViewModel;

            if (property == null)
            {
                throw new ArgumentException("currentProperty");
            }
            // These current-date defaults stay in place when the value is empty or in neither
            // known format.
            var oldMonth = DateTime.Now.Month;
            var oldYear = DateTime.Now.Year;
            var dateParts = property.Value?.Split('/');
            // A lone year such as "2015" opens on December 2015, which is month 12 and picker
            // index 11. A failed parse leaves 0 in the out variable, so the clamp below raises the
            // year to MinYear.
            if (dateParts != null && dateParts.Length == 1 && !string.IsNullOrWhiteSpace(dateParts[0]))
            {
                if (int.TryParse(dateParts[0], out oldYear))
                {
                    oldMonth = 12;
                }
            }
            else if (dateParts != null && dateParts.Length == 2)
            {
                // A value such as "3/2015" gives month 3 and year 2015, which the picker shows as
                // month index 2.
                int.TryParse(dateParts[0], out oldMonth);
                int.TryParse(dateParts[1], out oldYear);
            }

            // Clamps the starting year into MinYear..MaxYear; for example, 2030 with a MaxYear of
            // 2025 becomes 2025.
            if (oldYear > property.MaxYear)
            {
                oldYear = property.MaxYear;
            }
            if (oldYear < property.MinYear)
            {
                oldYear = property.MinYear;
            }

            // The picker's month is zero-based, hence oldMonth - 1. A chosen date is stored
            // unpadded, so March 2015 becomes "3/2015", the same form that is parsed above.
            var datePickerDialog = new DatePickerDialog(view.Context, Resource.Style.NameplateDatePicker,
                (ss, arg) => { property.Value = arg.Date.Month + "/" + arg.Date.Year; },
                oldYear, oldMonth - 1, DateTime.Now.Day);

            // GetIdentifier returns 0 when the platform has no id of that name.
            var resourceIdDay = Context.Resources?.GetIdentifier("android:id/day", null, null);
            if (resourceIdDay != 0)
            {
                var dayPicker = view.FindViewById(resourceIdDay.Value);
                if (dayPicker != null)
                {
                    dayPicker.Visibility = ViewStates.Gone;
                }
            }
            
            // Hides the day column in the dialog's own picker so only month and year can be
            // chosen; the search returns null when the picker layout has no such field.
            var dayField = datePickerDialog.DatePicker.FindViewById(view.Resources.GetIdentifier("day", "id", "android"));
            if (dayField != null)
            {
                dayField.Visibility = ViewStates.Gone;
            }
            
            var epoch = DateTime.UnixEpoch;
            // Limits the range to the first day of the current month in MinYear and in MaxYear, in
            // milliseconds since the Unix epoch; for example, MinYear 1990 in June gives 1 June
            // 1990.
            datePickerDialog.DatePicker.MinDate =
                (long) new DateTime(property.MinYear, DateTime.Now.Month, 1).Subtract(epoch).TotalMilliseconds;
            datePickerDialog.DatePicker.MaxDate =
                (long) new DateTime(property.MaxYear, DateTime.Now.Month, 1).Subtract(epoch).TotalMilliseconds;

            // The neutral button clears the value instead of picking a date.
            datePickerDialog.SetButton3(property.LblReset, (ss, arg) =>
            {
                property.Value = string.Empty;
            });

            datePickerDialog.Show();
        }
    }
}
