/*
 * Fills bracketed tags in a template with values from an instrument. Each tag, such as [value] or
 * [value:,], is looked up by name in DynamicFields. It is replaced by the result of its delegate,
 * which receives the instrument and the text after the colon. Unknown tags stay in place.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TlcConnector
{
    public static class DataFormatter
    {
        /// <summary>
        /// Group 1 is the tag name and group 2 the optional argument after a colon, so [value:,]
        /// gives "value" and ",".
        /// </summary>
        public const string DynamicFieldRegex = @"\[([0-9a-zA-Z_-]+)(?::([^\]]+))?\]";
        public static readonly Dictionary<string, DynamicFieldsDelegate> DynamicFields = new Dictionary<string, DynamicFieldsDelegate>()
        {
            {"date", (instrument, args) => $"{System.DateTime.Now:d}"},
            {"time", (instrument, args) => $"{System.DateTime.Now:T}"},
            {"value", (instrument, decimalSeparator) => {
                // Works on a copy of the current culture's number format, so changing the
                // separator leaves the culture itself untouched.
                var nfi = (System.Globalization.NumberFormatInfo)System.Globalization.CultureInfo.CurrentCulture.NumberFormat.Clone();
                if (!string.IsNullOrEmpty(decimalSeparator))
                {
                    nfi.NumberDecimalSeparator = decimalSeparator;
                }
                // Precision comes from the instrument: a value of 12.5 with 2 decimals and
                // argument "," prints "12,50".
                var format = "{0:F" + instrument.DeviceValuePreciseDecimals + "}";
                return $"{string.Format(nfi, format, instrument.Value)}";
            }},
            {"unit", (instrument, args) => {
                switch (instrument.Unit)
                {
                    case TlcConnectorApi.InstrumentUnit.Millimeter:
                        return "mm";
                    case TlcConnectorApi.InstrumentUnit.Inches:
                        return "in";
                    default:
                        // Units other than millimeters and inches throw, which ends the whole
                        // replacement.
                        throw new System.ArgumentOutOfRangeException();
                }
            } },
            {"serial", (instrument, args) => $"{instrument.SerialNumber}"},
            {"label", (instrument, args) => $"{instrument.Label}"},
            {"model", (instrument, args) => $"{instrument.Reference}"},
            {"family", (instrument, args) => $"{instrument.Family}"},
        };

        public static string GetFinalString(InstrumentTlc instrument, string format)
        {
            Regex regEx = new Regex(DynamicFieldRegex);
            var finalString = regEx.Replace(format, match =>
            {
                var tag = match.Groups[1].Value.Replace("[", "").Replace("]", "");
                // A tag with no colon gives an empty argument, so value keeps the culture's own
                // separator.
                var args = match.Groups.Count > 2 ? match.Groups[2].Value : "";
                if (DynamicFields.ContainsKey(tag)) // if tag has a matching entry in the dico
                {
                    return DynamicFields[tag].Invoke(instrument, args);
                }
                else
                {
                    return match.Value; // we do not replace this one (incorrect tag or not yet handled)
                }
            });
            return finalString;
        }
    }
}
