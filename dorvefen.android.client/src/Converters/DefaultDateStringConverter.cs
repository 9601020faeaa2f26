/*
 * Shows a dash for a null or whitespace-only string and passes other strings through. Converting
 * back turns the dash or blank text into null, so an empty string becomes "-" and comes back as
 * null, not "".
 */
namespace dorvefen.android.client.Converters
{
    using MvvmCross.Converters;
    using System;
     
    public class DefaultDateStringConverter : MvxValueConverter<string,string>
    {
        protected override string Convert(string value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "-"; 
            }
            return value;
        }
        
        protected override string ConvertBack(string value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(string.IsNullOrWhiteSpace(value) || value.Equals("-")) 
                return null;
               
           return value;
        }
    }
}
