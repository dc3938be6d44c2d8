using System;
using System.Linq;
using System.Windows;
using System.Windows.Markup;

using Concept.Utils;
using Concept.Utils.Wpf;

namespace TlcConnector.DataViewer
{
	/// <summary>
	/// Single binding converter
	/// </summary>
	/// <remarks>
	/// Input: ProductName
	/// Display: ApplicationDetailInfo
	/// </remarks>
	public class ApplicationToInstrumentDetailInfoConverter : BaseMultiConverterMarkupExtension
	{
		// Convert from Source type to target type
		public override Object Convert(object[] values, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			// See BaseXXConverter.Initialize() for details on using parameter
			// parameter is an input data which can be used to control the conversion dynamically .... 

			if ((values[0] != null) && (values[0] != DependencyProperty.UnsetValue) &&
				(values[1] != null) && (values[1] != DependencyProperty.UnsetValue))
			{
				// Both values are read through dynamic, so a missing Name property or
				// GetApplicationInfo method is only caught at run time, when the binding fires.
				dynamic productName = values[0];
				dynamic ctxObject = values[1];
				string result = ctxObject.GetApplicationInfo(productName.Name);
				// Empty and whitespace-only info both come back as null, the same as when either
				// value is unset.
				if (String.IsNullOrWhiteSpace(result))
					return null;

				return result;
			}

			return null;
		}
	}
}
