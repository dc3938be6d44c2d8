using System;
using System.Linq;
using System.Windows;
using System.Windows.Markup;

using Concept.Utils;
using Concept.Utils.Wpf;
using TlcConnectorApi;

namespace TlcConnector.DataViewer
{
	/// <summary>
	/// Single binding converter
	/// </summary>
	/// <remarks>
	/// Input: Connection type
	/// Display: Connection type string
	/// </remarks>
	public class ConnectionTypeToTextConverter : BaseConverterMarkupExtension
	{
		// Convert from Source type to target type
		public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// See BaseXXConverter.Initialize() for details on using parameter
			// parameter is an input data which can be used to control the conversion dynamically .... 

			if (value != null)
			{
				// The value must be the full type name of a device interface. A non-string value
				// throws here instead of falling through to null.
				String data = (String)value;
				// Names are compared exactly and case-sensitively against the interface full
				// names. Any other connection type gets null.
				if (data == typeof(IDeviceBle).FullName)
					return Intl.Text("TlcConnector.DataViewer.BLE", "Bluetooth Low Energy");
				else if (data == typeof(IDeviceUsb).FullName)
					return Intl.Text("TlcConnector.DataViewer.USB", "USB");
				else if (data == typeof(IDeviceSimulated).FullName)
					return "Simulated";
			}

			return null;
		}
	}
}
