// Stand-in for mXparser's Expression (not served by any registry): the arithmetic is handed to System.Data.DataTable.Compute.
using System;
using System.Data;
using System.Globalization;

namespace org.mariuszgromada.math.mxparser
{
    /// <summary>
    /// An arithmetic formula of numbers, + - * / and parentheses, with '.' as the decimal point.
    /// </summary>
    public class Expression
    {
        private readonly string expressionString;

        public Expression(string expressionString)
        {
            this.expressionString = expressionString;
        }

        /// <summary>
        /// The value of the formula, or NaN when it cannot be computed.
        /// </summary>
        public double calculate()
        {
            try
            {
                object result = new DataTable { Locale = CultureInfo.InvariantCulture }.Compute(expressionString, null);
                return result == null || result is DBNull ? double.NaN : Convert.ToDouble(result, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }
    }
}
