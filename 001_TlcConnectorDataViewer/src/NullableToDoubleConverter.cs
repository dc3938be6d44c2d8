using Concept.Utils.Wpf;
using System;
using System.Globalization;

namespace TlcConnector.DataViewer
{
    public class NullableToDoubleConverter : BaseConverterMarkupExtension
    {
        public double ValueWhenDisabled { get; set; }
        public double ValueWhenEnabled { get; set; } = 0.7;
        public bool EnableWhen { get; set; } = true;

        /// <summary>
        /// Convert to ValueWhenDisabled value if whether value is null equals EnableWhen else ValueWhenEnabled
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Parsed as (value == null) == EnableWhen. With defaults, null gives ValueWhenDisabled
            // (0) and any non-null value gives 0.7.
            return value == null == EnableWhen ? ValueWhenDisabled : ValueWhenEnabled;
        }
    }
}
