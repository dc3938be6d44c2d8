/*
 * Turns a double into a Thickness whose one side, chosen by Position, is the value minus Offset,
 * while the other three sides are zero.
 */
using Concept.Utils.Wpf;
using System;
using System.Windows;
using System.Windows.Controls;
using Concept.Utils;

namespace TlcConnector.DataViewer
{
    public class DoubleToMarginConverter : BaseConverterMarkupExtension
    {
        public Dock Position { get; set; }
        public double Offset { get; set; }

        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Example: 100 with Offset 10 and Position Top gives Thickness(0, 90, 0, 0). A
            // non-double value throws NotSupportedException, and the result can be negative.
            if (value is double)
            {
                switch (Position)
                {
                    case Dock.Left: return new Thickness((double)value - Offset, 0.0, 0.0, 0.0);
                    case Dock.Top: return new Thickness(0.0, (double)value - Offset, 0.0, 0.0);
                    case Dock.Right: return new Thickness(0.0, 0.0, (double)value - Offset, 0.0);
                    case Dock.Bottom: return new Thickness(0.0, 0.0, 0.0, (double)value - Offset);
                }
            }
            throw new NotSupportedException("Value must be double");
        }
    }
}
