using Android.Text;
using System;
using System.Globalization;
using Java.Lang;

namespace dorvefen.android.client.Filters
{
    using crossplatform.core.extensions.Tracking;
    using Java.Util;
    using Object = Java.Lang.Object;

    /// <summary>
    /// Rejects any edit that would leave the text outside the range between min and max, inclusive.
    /// </summary>
    public class MinMaxInputFilter : Object, IInputFilter
    {
        private readonly int min;
        private readonly int max;

        public MinMaxInputFilter(int min, int max)
        {
            this.min = min;
            this.max = max;
        }

        public ICharSequence FilterFormatted(ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend)
        
        {
            try
            {
                // Builds the prospective text by putting the new characters in place of the
                // replaced range, e.g. "1" typed after "2" in "2" gives "21", or "3" typed over the
                // selected "5" of "25" gives "23", then checks it parses as a number.
                if (double.TryParse(dest.ToString().Remove(dstart, dend - dstart).Insert(dstart, source.ToString()),
                        NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double input) && IsInRange(min, max, input))
                {
                    // Null tells Android to accept the edit unchanged.
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                Error.Track(Error.Create(ex));
            }

            // An empty replacement drops the typed characters; reached on parse failure,
            // out-of-range value or exception.
            return new Java.Lang.String(string.Empty);
        }

        private static bool IsInRange(int min, int max, double input)
        {
            // The bounds may be given in either order; min 10, max 0 still accepts 0 to 10.
            if (max > min)
                return input >= min && input <= max;
            return input >= max && input <= min;

}
    
    }
}
