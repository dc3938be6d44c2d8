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
	/// Display: True or false
	/// </remarks>
	public class ConnectionTypeToBleBoolConverter : BaseConverterMarkupExtension
	{
		// Convert from Source type to target type
		public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// See BaseXXConverter.Initialize() for details on using parameter
			// parameter is an input data which can be used to control the conversion dynamically .... 

			if (value != null)
			{
				// A non-string value throws on this cast.
				String data = (String)value;
				return data == typeof(IDeviceBle).FullName;
			}

			// A null connection type counts as not BLE, the same as any other name.
			return false;
		}
	}
}
