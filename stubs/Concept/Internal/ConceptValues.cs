// Stand-in for the Concept HMI framework: the text form of scalar property values (invariant culture).
using System;
using System.Globalization;

namespace Concept.Internal
{
    internal static class ConceptValues
    {
        /// <summary>Strings, numbers, bool, char, enums, dates, durations and GUIDs, or a nullable of one.</summary>
        public static bool IsScalar(Type type)
        {
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                || t == typeof(DateTimeOffset) || t == typeof(TimeSpan) || t == typeof(Guid);
        }

        public static string Format(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case string s:
                    return s;
                case bool b:
                    return b ? "true" : "false";
                case double d:
                    return d.ToString("R", CultureInfo.InvariantCulture);
                case float f:
                    return f.ToString("R", CultureInfo.InvariantCulture);
                case DateTime dateTime:
                    return dateTime.ToString("o", CultureInfo.InvariantCulture);
                case DateTimeOffset dateTimeOffset:
                    return dateTimeOffset.ToString("o", CultureInfo.InvariantCulture);
                case TimeSpan timeSpan:
                    return timeSpan.ToString("c", CultureInfo.InvariantCulture);
                case Enum e:
                    return e.ToString();
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        /// <summary>Parses the text form of a value; null text gives null (only for a type that accepts it).</summary>
        public static object Parse(string text, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type);
            if (text == null)
            {
                if (type.IsValueType && underlying == null)
                {
                    throw new FormatException($"no value for a '{type.Name}'");
                }
                return null;
            }
            Type t = underlying ?? type;
            CultureInfo invariant = CultureInfo.InvariantCulture;
            if (t == typeof(string))
            {
                return text;
            }
            if (t.IsEnum)
            {
                return Enum.Parse(t, text, true);
            }
            if (t == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (t == typeof(char))
            {
                return char.Parse(text);
            }
            if (t == typeof(DateTime))
            {
                return DateTime.Parse(text, invariant, DateTimeStyles.RoundtripKind);
            }
            if (t == typeof(DateTimeOffset))
            {
                return DateTimeOffset.Parse(text, invariant, DateTimeStyles.RoundtripKind);
            }
            if (t == typeof(TimeSpan))
            {
                return TimeSpan.Parse(text, invariant);
            }
            if (t == typeof(Guid))
            {
                return Guid.Parse(text);
            }
            if (t == typeof(double))
            {
                return double.Parse(text, NumberStyles.Float, invariant);
            }
            if (t == typeof(float))
            {
                return float.Parse(text, NumberStyles.Float, invariant);
            }
            if (t == typeof(decimal))
            {
                return decimal.Parse(text, NumberStyles.Number, invariant);
            }
            if (t.IsPrimitive)
            {
                return System.Convert.ChangeType(text, t, invariant);
            }
            throw new FormatException($"a '{type.Name}' has no text form");
        }

        /// <summary>Converts a default value to the property's type (an enum from its number or name, a number from another number).</summary>
        public static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsEnum)
            {
                return value is string name ? Enum.Parse(t, name, true) : Enum.ToObject(t, value);
            }
            if (value is string text && IsScalar(t))
            {
                return Parse(text, t);
            }
            return System.Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }
    }
}
