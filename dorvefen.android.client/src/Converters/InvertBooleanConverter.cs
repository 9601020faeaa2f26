/*
 * Negates the boolean in both directions, so ConvertBack undoes Convert: true is shown as false,
 * and a shown false is written back as true.
 */
using MvvmCross.Converters;
using System;
using System.Globalization;

namespace dorvefen.android.client.Converters
{
    public class InvertBooleanConverter : MvxValueConverter<bool, bool>
    {
        protected override bool Convert(bool value, Type targetType, object parameter, CultureInfo culture)
        {
            return !value;
        }

        protected override bool ConvertBack(bool value, Type targetType, object parameter, CultureInfo culture)
        {
            return !value;
        }
    }
}
