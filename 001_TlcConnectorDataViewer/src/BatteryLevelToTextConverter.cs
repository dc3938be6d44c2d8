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
	/// Input: Battery level
	/// Display: Battery level string
	/// </remarks>
	public class BatteryLevelToTextConverter : BaseConverterMarkupExtension
	{
		// Convert from Source type to target type
		public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// See BaseXXConverter.Initialize() for details on using parameter
			// parameter is an input data which can be used to control the conversion dynamically .... 

			if (value != null)
			{
				// A boxed integer is not the enum type, so it fails this check and yields null.
				if (value is InstrumentBatteryLevel)
				{
					InstrumentBatteryLevel data = (InstrumentBatteryLevel)value;
					// Only Low and Ok have text. Any other enum value falls out of the switch to
					// null.
					switch (data)
					{
					case InstrumentBatteryLevel.Low:
						// The localization key says NotOk, but the fallback text is Low.
						return Intl.Text("TlcConnector.DataViewer.NotOk", "Low");
					case InstrumentBatteryLevel.Ok:
						return Intl.Text("TlcConnector.DataViewer.Ok", "Ok");
					}
				}
			}

			return null;
		}
	}
}
