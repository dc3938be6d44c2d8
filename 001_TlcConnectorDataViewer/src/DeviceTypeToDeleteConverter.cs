/*
 * Maps a device type's full name to Visibility: Hidden for the USB device interface, which keeps
 * its layout space, and Visible for any other name.
 */
using System.Windows;
using Concept.Utils.Wpf;
using TlcConnectorApi;

namespace TlcConnector.DataViewer
{
    public class DeviceTypeToDeleteConverter : BaseConverterMarkupExtension
    {
        public override object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if((string)value == typeof(IDeviceUsb).FullName)
            {
                return Visibility.Hidden;
            }

            return Visibility.Visible;
        }
    }
}
