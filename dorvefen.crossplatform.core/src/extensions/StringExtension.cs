/*
 * Converts a hex color string to an ARGB int: every '#' is removed, and a six-digit value gets an
 * opaque FF alpha prefix, e.g. '#336699' becomes 'FF336699'.
 */
using System;

namespace dorvefen.crossplatform.core.extensions{
    public static class StringExtension{
        public static int HexaColorToArgbColor(this string hexaColor)
        {
            if (hexaColor is null)
            {
                return 0;
            }

            string hexaColorWithoutHashTag = hexaColor.Replace("#", "");

            if (hexaColorWithoutHashTag.Length == 6)
            {
                hexaColorWithoutHashTag = hexaColorWithoutHashTag.Insert(0, "FF"); //"FFFFFFFF" with FF is alpha
            }

            // A failed parse leaves number at 0, so null and malformed input both give 0; an alpha
            // of 80 or more, such as FF, parses to a negative int.
            int.TryParse(hexaColorWithoutHashTag, System.Globalization.NumberStyles.HexNumber, null, out int number);

            return number;
        }

    }
}
