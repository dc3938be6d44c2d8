using Concept.Utils.Wpf;
using System;
using System.Globalization;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// Shows a double with the decimal separator of the binding culture.
    /// </summary>
    public class DecimalSeparatorCultureConverter : BaseConverterMarkupExtension
    {
        /// <summary>
        /// Convert double string with invariant culture to a double string in specified culture.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double)
            {
                // Written with the invariant culture, whose "." is replaced by the binding
                // culture's separator, so 1.5 becomes "1,5" for a comma culture.
                return (((double)value).ToString(CultureInfo.InvariantCulture)).Replace(".", culture.NumberFormat.NumberDecimalSeparator);
            }
            throw new NotSupportedException("Value must be Type");
        }

        /// <summary>
        /// Return the value unchanged.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The edited string is returned as is, without parsing it back to a double.
            return value;
        }
    }
}
