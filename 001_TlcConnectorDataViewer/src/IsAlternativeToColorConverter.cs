using System;
using System.Globalization;
using System.Windows;
using Concept.Utils;
using Concept.Utils.Wpf;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// Picks the highlight or alternate colour from application resources by the alternative flag.
    /// </summary>
    public class IsAlternativeToColorConverter : BaseConverterMarkupExtension
    {
        /// <summary>
        /// Convert bool value to the corresponding color resource.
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
                // Both keys must exist in application resources, otherwise FindResource throws. A
                // non-bool value such as null also throws below.
                if ((bool)value == false)
                {
                    return Application.Current.FindResource("HighlightColor");
                }
                return Application.Current.FindResource("AlternateColor");
            }
            throw new NotSupportedException("Value must be bool");
        }
    }
}
