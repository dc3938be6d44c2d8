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
	/// Display: Visibility
	/// </remarks>
	public class ConnectionTypeToBleVisibilityConverter : BaseConverterMarkupExtension
	{
		// Convert from Source type to target type
		public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// See BaseXXConverter.Initialize() for details on using parameter
			// parameter is an input data which can be used to control the conversion dynamically .... 

			if (value != null)
			{
				// A non-string connection type throws on this cast instead of collapsing.
				String data = (String)value;
				if (data == typeof(IDeviceBle).FullName)
					return Visibility.Visible;
			}

			// A null, unset or non-BLE connection type is collapsed, so the element takes up no
			// layout space.
			return Visibility.Collapsed;
		}
	}
}
