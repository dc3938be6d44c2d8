/*
 * Multi-value converter that combines the bool values of a MultiBinding with AND or OR and turns
 * the result into Visible, or into VisibilityWhenFalse, which defaults to Collapsed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using Concept.Utils.Wpf;

namespace TlcConnector.DataViewer
{
    public class BoolArrayToVisibilityConverter : BaseMultiConverterMarkupExtension
    {
        public enum Type { AND, OR }

        /// <summary>
        /// Defaults to AND, the enum's first member, when XAML does not set it.
        /// </summary>
        public Type ValueCalculation { get; set; }
        public Visibility VisibilityWhenFalse { get; set; } = Visibility.Collapsed;

        /// <summary>
        /// Convert bool array to visibility value.
        /// </summary>
        /// <param name="values"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override object Convert(object[] values, System.Type targetType, object parameter, CultureInfo culture)
        {
            bool result = ValueCalculation == Type.AND;

            // Non-bool entries are skipped, and with none left AND yields Visible while OR yields
            // VisibilityWhenFalse. Example under OR: false and true give Visible.
            foreach (bool value in values.Where(p => p is bool))
            {
                switch (ValueCalculation)
                {
                    case Type.AND:
                        result &= value;
                        break;

                    case Type.OR:
                        result |= value;
                        break;
                    default:
                        break;
                }
            }
            return result ? Visibility.Visible : VisibilityWhenFalse;
        }
    }
}
