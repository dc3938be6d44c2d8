using Concept.Utils.Wpf;
using System;
using System.Globalization;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// Formats a double with a bound number of decimals; values[0] is the number and values[1] the
    /// precision.
    /// </summary>
    public class DecimalPrecisionConverter : BaseMultiConverterMarkupExtension
    {
        /// <summary>
        /// Convert mm and precision value to string value.
        /// </summary>
        /// <param name="values"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // If either binding is unset or of another type, null is returned instead of throwing.
            // Example: 3.14159 with precision 2 gives "3.14" in the current thread culture.
            if (values[0] is double && values[1] is int)
            {
                double doubleValue = (double)values[0];
                int precisionValue = (int)values[1];
                return doubleValue.ToString(string.Format("F{0}", precisionValue));
            }
            return null;
        }
    }
}
