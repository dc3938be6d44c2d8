/*
 * Returns the bound value unchanged, so placing it in a binding does not alter what the target
 * receives.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Concept.Utils.Wpf;

namespace TlcConnector.DataViewer
{
    public class DebugConverter : BaseConverterMarkupExtension
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
