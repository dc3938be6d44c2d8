/*
 * Maps the full type name of an application communication interface to a display title. Five names
 * are recognized, each mapped to one of the static IntlText fields, and any other string,
 * including null, gives "-".
 */
using Concept.Utils;
using Concept.Utils.Wpf;
using System;
using System.Globalization;
using System.Windows;
using TlcConnectorApi;

namespace TlcConnector.DataViewer
{
    public class ApplicationToNameConverter : BaseConverterMarkupExtension
    {
        /// <summary>
        /// These fields are public, static and not readonly, so a replacement assigned elsewhere is
        /// what Convert returns from then on.
        /// </summary>
        public static IntlText QdasTitle = new IntlText("TlcConnector.DataViewer.ApplicationToNameConverter.Qdas", "Q-DAS");
        public static IntlText StatExpressTitle = new IntlText("TlcConnector.DataViewer.ApplicationToNameConverter.StatExpress", "STAT-EXPRESS");
        public static IntlText ExcelTitle = new IntlText("TlcConnector.DataViewer.ApplicationToNameConverter.Excel", "Excel");
        public static IntlText CsvTitle = new IntlText("TlcConnector.DataViewer.ApplicationToNameConverter.Csv", "Csv");
        public static IntlText CustomTitle = new IntlText("TlcConnector.DataViewer.ApplicationToNameConverter.Custom", "Custom");

        /// <summary>
        /// Convert string representation of an Application full name to its corresponding title.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string value makes this cast throw InvalidCastException.
            string s = (string)value;
            if (s == (typeof(IApplicationCommunicationQdas)).FullName)
            {
                return QdasTitle;
            }
            else if (s == (typeof(IApplicationCommunicationStatExpress)).FullName)
            {
                return StatExpressTitle;
            }
            else if (s == (typeof(IApplicationCommunicationExcel)).FullName)
            {
                // This branch returns the title's ToString result, a string, while the other
                // branches return the IntlText objects themselves.
                return ExcelTitle.ToString();
            }
            else if (s == (typeof(IApplicationCommunicationCsv)).FullName)
            {
                return CsvTitle;
            }
            else if (s == (typeof(IApplicationCommunicationCustom)).FullName)
            {
                return CustomTitle;
            }
            // The fallback is a plain string rather than an IntlText.
            return "-";
        }
    }
}
