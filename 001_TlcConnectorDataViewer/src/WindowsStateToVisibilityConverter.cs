using System;
using System.Windows;
using System.Windows.Controls;
using Concept.Utils.Wpf;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// Shows or collapses an element depending on whether the window is maximized.
    /// </summary>
    public class WindowsStateToVisibilityConverter : BaseConverterMarkupExtension
    {
        public bool ValueWhenEnabled { get; set; } = true;

        /// <summary>
        /// Convert WindowState value to Visibility value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // With the default true, maximized gives Collapsed and every other state gives
            // Visible; false reverses this. A non-WindowState value throws.
            return (((WindowState)value == WindowState.Maximized) != ValueWhenEnabled) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
