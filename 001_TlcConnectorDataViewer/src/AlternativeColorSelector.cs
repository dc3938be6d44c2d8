/*
 * Declares two inheritable attached properties, a bool flag and a Brush, that XAML can set on any
 * element as AlternativeColorSelector.IsAlternative or AlternativeColorSelector.Color. Because
 * both use FrameworkPropertyMetadataOptions.Inherits, a value set on a container flows down to its
 * descendants unless a descendant sets its own.
 */
using System.Windows;
using System.Windows.Media;
using Concept.Utils;

namespace TlcConnector.DataViewer
{
    public class AlternativeColorSelector
    {
        /// <summary>
        /// Defaults to false, so elements with no ancestor setting it read false from
        /// GetIsAlternative.
        /// </summary>
        public static readonly DependencyProperty IsAlternativeProperty =
            DependencyProperty.RegisterAttached(
                "IsAlternative",
                typeof(bool),
                typeof(AlternativeColorSelector),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// Defaults to null, so GetColor returns null until an ancestor sets a brush.
        /// </summary>
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.RegisterAttached(
                "Color",
                typeof(Brush),
                typeof(AlternativeColorSelector),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static bool GetIsAlternative(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsAlternativeProperty);
        }

        public static void SetIsAlternative(DependencyObject obj, bool value)
        {
            obj.SetValue(IsAlternativeProperty, value);
        }

        public static Brush GetColor(DependencyObject obj)
        {
            return (Brush)obj.GetValue(ColorProperty);
        }

        public static void SetColor(DependencyObject obj, Brush value)
        {
            obj.SetValue(ColorProperty, value);
        }
    }
}
