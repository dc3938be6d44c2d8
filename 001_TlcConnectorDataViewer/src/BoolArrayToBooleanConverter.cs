/*
 * Multi-value converter that combines the bool values of a MultiBinding with AND or OR, chosen by
 * ValueCalculation, and ignores every value that is not a bool.
 */
using Concept.Utils.Wpf;
using System;
using System.Globalization;
using System.Linq;

namespace TlcConnector.DataViewer
{
    public class BoolArrayToBooleanConverter : BaseMultiConverterMarkupExtension
    {
        public enum Type { AND, OR }

        public Type ValueCalculation { get; set; }

        /// <summary>
        /// Convert bool array to bool depended ValueCalsulation either OR or AND
        /// </summary>
        /// <param name="values"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override object Convert(object[] values, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Starts from each operation's identity, true for AND and false for OR, so with no
            // bool inputs AND gives true and OR gives false. For example, true and false give
            // false under AND and true under OR.
            bool result = ValueCalculation == Type.AND;

            foreach (bool value in values.Where<object>(p => p is bool))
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
            return result;
        }
    }
}
