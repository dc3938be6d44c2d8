/*
 * Maps the full type name of an application communication interface to a newly constructed
 * parameter view for that application. Each call builds a fresh instance, so re-evaluating the
 * binding replaces the view and whatever state it held, and an unrecognized string, or null, gives
 * null.
 */
using System;
using System.Globalization;
using Concept.Utils.Wpf;
using TlcConnectorApi;

namespace TlcConnector.DataViewer
{
    public class ApplicationToParameterViewConverter : BaseConverterMarkupExtension
    {
        /// <summary>
        /// Convert string representation of an Application full name to its corresponding parameter view.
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
                // The view is created here and not cached, so it belongs to whichever element
                // receives it.
                return new QdasParameters();
            }
            else if (s == (typeof(IApplicationCommunicationStatExpress)).FullName)
            {
                return new StatExpressParameters();
            }
            else if (s == (typeof(IApplicationCommunicationExcel)).FullName)
            {
                return new ExcelParameters();
            }
            else if (s == (typeof(IApplicationCommunicationCsv)).FullName)
            {
                return new CsvParameters();
            }
            else if (s == (typeof(IApplicationCommunicationCustom)).FullName)
            {
                return new CustomParameters();
            }
            return null;
        }
    }
}
