/*
 * Maps an InstrumentUnit to its short label, returned as one of the static IntlText fields:
 * millimeters to MillimeterValue and inches to InchValue.
 */
using Concept.Utils;
using Concept.Utils.Wpf;
using System;
using System.Globalization;
using TlcConnectorApi;

namespace TlcConnector.DataViewer
{
    public class UnitToShortUnitConverter : BaseConverterMarkupExtension
    {
        /// <summary>
        /// The fields are public, static and assignable, so Convert returns whichever instance they
        /// hold at call time.
        /// </summary>
        public static IntlText UnknownValue = new IntlText("TlcConnector.DataViewer.UnitToShortUnitConverter.UnknownValue", "-");
        public static IntlText MillimeterValue = new IntlText("TlcConnector.DataViewer.UnitToShortUnitConverter.MillimeterValue", "mm");
        public static IntlText InchValue = new IntlText("TlcConnector.DataViewer.UnitToShortUnitConverter.InchValue", "in");

        /// <summary>
        /// Convert InstrumentUnit to corresponding short unit text.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is InstrumentUnit)
            {
                switch ((InstrumentUnit)value)
                {
                    case InstrumentUnit.Millimeter:
                        return MillimeterValue;
                    case InstrumentUnit.Inches:
                        return InchValue;
                    // Other unit values break out of the switch and reach the same
                    // NotSupportedException as a value that is not an InstrumentUnit, including
                    // null.
                    default:
                        break;
                }
            }
            throw new NotSupportedException("Value must be InstrumentUnit");
        }
    }
}
