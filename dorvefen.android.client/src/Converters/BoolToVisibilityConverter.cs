/*
 * Maps true to Visible and false to Gone, so a hidden view also gives up its layout space.
 * Converting back treats only Visible as true, so both Invisible and Gone give false.
 */
using System;

namespace dorvefen.android.client.Converters
{
    using Android.Views;
    using MvvmCross.Converters;

    public class BoolToVisibilityConverter : MvxValueConverter<bool, ViewStates>
    {
        protected override ViewStates Convert(bool value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value)
                return ViewStates.Visible;
            return ViewStates.Gone;
        }
         
        protected override bool ConvertBack(ViewStates value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value == ViewStates.Visible;
        }
    }
      
}
