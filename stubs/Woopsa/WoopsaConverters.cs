// Stand-in for the Woopsa library: WoopsaConverters, the conversions between .NET values and Woopsa
// values (JSON in answers, invariant-culture text in form posts).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Woopsa
{
    /// <summary>
    /// Maps .NET types to Woopsa value types and converts values both ways. Simple types: bool
    /// (Logical), integral types (Integer), float/double/decimal (Real), string, char and enums
    /// (Text; enums as their name), DateTime (ISO 8601 text), TimeSpan (seconds), their Nullable
    /// forms, and arrays or enumerables of those (JsonData, a JSON array).
    /// </summary>
    public class WoopsaConverters
    {
        public static readonly WoopsaConverters Default = new WoopsaConverters();

        public virtual bool TryGetValueType(Type type, out WoopsaValueType valueType)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            valueType = WoopsaValueType.Null;
            if (type == typeof(void))
            {
                return true;
            }

            if (type == typeof(bool))
            {
                valueType = WoopsaValueType.Logical;
            }
            else if (type.IsEnum || type == typeof(string) || type == typeof(char))
            {
                valueType = WoopsaValueType.Text;
            }
            else if (type == typeof(sbyte) || type == typeof(byte) || type == typeof(short) || type == typeof(ushort)
                || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong))
            {
                valueType = WoopsaValueType.Integer;
            }
            else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            {
                valueType = WoopsaValueType.Real;
            }
            else if (type == typeof(DateTime))
            {
                valueType = WoopsaValueType.DateTime;
            }
            else if (type == typeof(TimeSpan))
            {
                valueType = WoopsaValueType.TimeSpan;
            }
            else
            {
                Type itemType = GetEnumerableItemType(type);
                if (itemType == null || itemType == type || itemType == typeof(void) || !TryGetValueType(itemType, out _))
                {
                    return false;
                }

                valueType = WoopsaValueType.JsonData;
            }

            return true;
        }

        public bool IsSimpleType(Type type) => type != typeof(void) && TryGetValueType(type, out _);

        /// <summary>
        /// The T of an array or IEnumerable&lt;T&gt; type (string excluded), else null.
        /// </summary>
        public static Type GetEnumerableItemType(Type type)
        {
            if (type == typeof(string))
            {
                return null;
            }

            if (type.IsArray)
            {
                return type.GetElementType();
            }

            var candidates = type.IsInterface ? new[] { type }.Concat(type.GetInterfaces()) : type.GetInterfaces();
            return candidates
                .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                .Select(t => t.GetGenericArguments()[0])
                .FirstOrDefault();
        }

        /// <summary>
        /// A .NET value as a JSON-ready value for the "Value" of a read answer.
        /// </summary>
        public virtual object ToJsonValue(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case string _:
                case bool _:
                    return value;
                case char c:
                    return c.ToString();
                case Enum e:
                    return e.ToString();
                case DateTime dateTime:
                    return dateTime.ToString("o", CultureInfo.InvariantCulture);
                case TimeSpan timeSpan:
                    return timeSpan.TotalSeconds;
                case WoopsaJsonData _:
                    return value;
                case IEnumerable enumerable:
                    return enumerable.Cast<object>().Select(ToJsonValue).ToArray();
                default:
                    return value;
            }
        }

        /// <summary>
        /// A value as the text of a form field (write value, invoke argument).
        /// </summary>
        public virtual string ToText(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case string s:
                    return s;
                case bool b:
                    return b ? "true" : "false";
                case double d:
                    return d.ToString("R", CultureInfo.InvariantCulture);
                case float f:
                    return f.ToString("R", CultureInfo.InvariantCulture);
                case WoopsaJsonData json:
                    return json.ToString();
                case Enum _:
                case DateTime _:
                case TimeSpan _:
                case char _:
                    return ToText(ToJsonValue(value));
                case IEnumerable enumerable:
                    return WoopsaJsonData.Serialize(ToJsonValue(enumerable));
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The text of a form field converted to a simple type. Nullable types take "" or "null"
        /// as null; enums take a name or a number; JsonData types take a JSON array.
        /// </summary>
        public virtual object FromText(string text, Type type)
        {
            text = text ?? "";
            if (type == typeof(string))
            {
                return text;
            }

            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                if (text.Length == 0 || text == "null")
                {
                    return null;
                }

                return FromText(text, underlying);
            }

            if (!TryGetValueType(type, out WoopsaValueType valueType))
            {
                throw new WoopsaInvalidOperationException($"Type {type.Name} is not a Woopsa value type.");
            }

            try
            {
                if (valueType == WoopsaValueType.JsonData)
                {
                    return ConvertTo(WoopsaJsonData.Parse(text).ToObject(), type);
                }

                if (valueType == WoopsaValueType.Logical)
                {
                    string trimmed = text.Trim();
                    if (trimmed == "1")
                    {
                        return true;
                    }

                    if (trimmed == "0")
                    {
                        return false;
                    }

                    return bool.Parse(trimmed);
                }

                return ConvertTo(text.Trim(), type);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is InvalidCastException)
            {
                throw new WoopsaInvalidOperationException($"Cannot convert '{text}' to {type.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// The value of a read answer, typed by its Woopsa type: bool, long, double, string,
        /// DateTime, TimeSpan, or plain objects (object[], Dictionary) for JsonData.
        /// </summary>
        public virtual object FromJson(WoopsaJsonData json, WoopsaValueType type)
        {
            if (json == null || json.IsNull)
            {
                return null;
            }

            if (!json.IsSimple || type == WoopsaValueType.JsonData)
            {
                return json.ToObject();
            }

            object value = json.Value;
            switch (type)
            {
                case WoopsaValueType.Logical:
                    return ConvertTo(value, typeof(bool));
                case WoopsaValueType.Integer:
                    return ConvertTo(value, typeof(long));
                case WoopsaValueType.Real:
                    return ConvertTo(value, typeof(double));
                case WoopsaValueType.DateTime:
                    return ConvertTo(value, typeof(DateTime));
                case WoopsaValueType.TimeSpan:
                    return ConvertTo(value, typeof(TimeSpan));
                case WoopsaValueType.Null:
                    return null;
                default:
                    return value is string ? value : ToText(value);
            }
        }

        /// <summary>
        /// A value (as read from the server, or any .NET value) converted to a .NET type: enums
        /// from a name or number, numbers from numbers or invariant text, DateTime from ISO text,
        /// TimeSpan from seconds, arrays and lists from arrays. Null gives null, or the default
        /// of a non-nullable value type.
        /// </summary>
        public virtual object ConvertTo(object value, Type type)
        {
            if (value is WoopsaJsonData json)
            {
                value = json.ToObject();
            }

            if (value == null)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }

            if (type == typeof(object) || type.IsInstanceOfType(value))
            {
                return value;
            }

            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
            {
                return ToText(value);
            }

            if (type.IsEnum)
            {
                if (value is string name)
                {
                    return Enum.Parse(type, name, true);
                }

                return Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }

            if (type == typeof(bool) && value is string boolText)
            {
                return (bool)FromText(boolText, typeof(bool));
            }

            if (type == typeof(DateTime))
            {
                if (value is string dateText)
                {
                    return DateTime.Parse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }

                return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            }

            if (type == typeof(TimeSpan))
            {
                if (value is string spanText
                    && !double.TryParse(spanText, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    return TimeSpan.Parse(spanText, CultureInfo.InvariantCulture);
                }

                return TimeSpan.FromSeconds(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }

            if (type == typeof(char) && value is string charText && charText.Length == 1)
            {
                return charText[0];
            }

            Type itemType = GetEnumerableItemType(type);
            if (itemType != null && value is IEnumerable enumerable && !(value is string))
            {
                var items = enumerable.Cast<object>().Select(i => ConvertTo(i, itemType)).ToList();
                Array array = Array.CreateInstance(itemType, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(items[i], i);
                }

                if (type.IsAssignableFrom(array.GetType()))
                {
                    return array;
                }

                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                foreach (var item in items)
                {
                    list.Add(item);
                }

                if (type.IsInstanceOfType(list))
                {
                    return list;
                }

                return Activator.CreateInstance(type, list);
            }

            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
