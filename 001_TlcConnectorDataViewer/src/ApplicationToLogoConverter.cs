/*
 * Maps the full type name of an application communication interface, given as a string, to an icon
 * resource looked up in the application resources. Five interfaces are recognized, and any other
 * string, including null, yields null, so the binding target shows no icon.
 */
using System;
using System.Globalization;
using System.Windows;
using Concept.Utils.Wpf;
using TlcConnectorApi;

namespace TlcConnector.DataViewer
{
    public class ApplicationToLogoConverter : BaseConverterMarkupExtension
    {
        /// <summary>
        /// Convert string representation of an Application full name to its corresponding logo.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A bound value that is not a string makes this cast throw InvalidCastException, while
            // null passes through and matches none of the names.
            string s = (string)value;
            if (s == (typeof(IApplicationCommunicationQdas)).FullName)
            {
                // FindResource throws when the key is missing from the application's resources, so
                // each icon key must be defined there.
                return Application.Current.FindResource("IconQdas");
            }
            else if (s == (typeof(IApplicationCommunicationStatExpress)).FullName)
            {
                return Application.Current.FindResource("IconDallavel");
            }
            else if (s == (typeof(IApplicationCommunicationExcel)).FullName)
            {
                return Application.Current.FindResource("IconExcel");
            }
            else if (s == (typeof(IApplicationCommunicationCsv)).FullName)
            {
                return Application.Current.FindResource("IconCSV");
            }
            else if (s == (typeof(IApplicationCommunicationCustom)).FullName)
            {
                return Application.Current.FindResource("IconSettings");
            }
            return null;
        }
    }
}
