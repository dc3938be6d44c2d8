// Stand-in for the Concept HMI framework (Concept.Utils.Wpf): bases of value converters that are also
// markup extensions, so XAML can write {local:SomeConverter} without a resource.
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace Concept.Utils.Wpf
{
    /// <summary>
    /// A one-way value converter usable as a markup extension (it provides itself).
    /// </summary>
    public abstract class BaseConverterMarkupExtension : MarkupExtension, IValueConverter
    {
        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException($"{GetType().Name} converts one way only.");
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }

    /// <summary>
    /// A one-way multi-value converter usable as a markup extension (it provides itself).
    /// </summary>
    public abstract class BaseMultiConverterMarkupExtension : MarkupExtension, IMultiValueConverter
    {
        public abstract object Convert(object[] values, Type targetType, object parameter, CultureInfo culture);

        public virtual object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException($"{GetType().Name} converts one way only.");
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
