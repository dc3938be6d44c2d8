/*
 * Maps a bool to one of two brushes, EnabledColor for true and DisabledColor for false, and any
 * other value throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Concept.Utils;
using Concept.Utils.Wpf;

namespace TlcConnector.DataViewer
{
    public class IsEnabledToColorConverterConverter : BaseConverterMarkupExtension
    {
        /// <summary>
        /// Both defaults are resolved with FindResource when the converter is constructed, so
        /// Application.Current must exist and hold these keys by then. Values set in XAML replace
        /// them afterwards.
        /// </summary>
        public Brush EnabledColor { get; set; } = (Brush)Application.Current.FindResource("DefaultTextColor");
        public Brush DisabledColor { get; set; } = (Brush)Application.Current.FindResource("DefaultDisabledColor");

        /// <summary>
        /// Convert bool value to EnabledColor or DisabledColor.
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
                if ((bool)value == false)
                {
                    return DisabledColor;
                }
                return EnabledColor;
            }
            throw new NotSupportedException("Value must be bool");
        }
    }
}
