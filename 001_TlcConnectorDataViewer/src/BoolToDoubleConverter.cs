using Concept.Utils.Wpf;
using System;
using System.Globalization;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// Maps a bool to one of two doubles, for example an opacity.
    /// </summary>
    public class BoolToDoubleConverter : BaseConverterMarkupExtension
    {
        public double ValueWhenDisabled { get; set; }
        public double ValueWhenEnabled { get; set; } = 0.7;
        public bool EnableWhen { get; set; } = true;

        /// <summary>
        /// Convert to ValueWhenDisabled value if value equals EnableWhen or is not bool else ValueWhenEnabled
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                // With defaults, true gives ValueWhenDisabled (0) and false gives 0.7.
                return (bool)value == EnableWhen ? ValueWhenDisabled : ValueWhenEnabled;
            }
            // Null or a non-bool value is treated like the matching case.
            return ValueWhenDisabled;
        }
    }
}
