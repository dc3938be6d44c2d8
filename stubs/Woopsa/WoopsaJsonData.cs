// Stand-in for the Woopsa library: WoopsaJsonData, a parsed JSON value, and the JSON text writer the
// server and the client use (the protocol's only serialization).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Woopsa
{
    /// <summary>
    /// A JSON value: simple (null, boolean, number, string), array or object (a dictionary that
    /// keeps the order of its keys).
    /// </summary>
    public class WoopsaJsonData
    {
        private readonly object _value;
        private readonly List<WoopsaJsonData> _items;
        private readonly List<KeyValuePair<string, WoopsaJsonData>> _members;

        private WoopsaJsonData(object value, List<WoopsaJsonData> items, List<KeyValuePair<string, WoopsaJsonData>> members)
        {
            _value = value;
            _items = items;
            _members = members;
        }

        public bool IsArray => _items != null;

        public bool IsDictionary => _members != null;

        public bool IsSimple => _items == null && _members == null;

        public bool IsNull => IsSimple && _value == null;

        /// <summary>
        /// The value of a simple JSON value: null, bool, long (integral numbers that fit), double
        /// or string.
        /// </summary>
        public object Value
        {
            get
            {
                if (!IsSimple)
                {
                    throw new InvalidOperationException("A JSON array or object has no simple value.");
                }

                return _value;
            }
        }

        /// <summary>
        /// Number of items of an array, or of members of an object.
        /// </summary>
        public int Length => IsArray ? _items.Count : IsDictionary ? _members.Count : 0;

        public IEnumerable<string> Keys => IsDictionary ? _members.Select(m => m.Key) : Enumerable.Empty<string>();

        public WoopsaJsonData this[int index]
        {
            get
            {
                if (!IsArray)
                {
                    throw new InvalidOperationException("The JSON value is not an array.");
                }

                return _items[index];
            }
        }

        /// <summary>
        /// The member of an object with this key, or null when it has none.
        /// </summary>
        public WoopsaJsonData this[string key]
        {
            get
            {
                if (!IsDictionary)
                {
                    throw new InvalidOperationException("The JSON value is not an object.");
                }

                foreach (var member in _members)
                {
                    if (member.Key == key)
                    {
                        return member.Value;
                    }
                }

                return null;
            }
        }

        public bool ContainsKey(string key) => IsDictionary && _members.Any(m => m.Key == key);

        /// <summary>
        /// The value as plain .NET objects: null, bool, long, double, string, object[] for arrays
        /// and Dictionary&lt;string, object&gt; for objects.
        /// </summary>
        public object ToObject()
        {
            if (IsArray)
            {
                return _items.Select(i => i.ToObject()).ToArray();
            }

            if (IsDictionary)
            {
                var dictionary = new Dictionary<string, object>();
                foreach (var member in _members)
                {
                    dictionary[member.Key] = member.Value.ToObject();
                }

                return dictionary;
            }

            return _value;
        }

        public override string ToString() => Serialize(this);

        /// <summary>
        /// Parses JSON text; throws FormatException on malformed text.
        /// </summary>
        public static WoopsaJsonData Parse(string json)
        {
            var parser = new Parser(json ?? "");
            var result = parser.ParseValue();
            parser.SkipWhiteSpace();
            if (!parser.AtEnd)
            {
                throw parser.Error("unexpected text after the value");
            }

            return result;
        }

        /// <summary>
        /// Writes a value as JSON: null, bool, numbers (invariant culture; NaN and infinities as
        /// strings), strings and chars, WoopsaJsonData, dictionaries with string keys (objects)
        /// and other enumerables (arrays). Any other object is written as its ToString() text.
        /// </summary>
        public static string Serialize(object value)
        {
            var builder = new StringBuilder();
            Write(builder, value);
            return builder.ToString();
        }

        private static void Write(StringBuilder builder, object value)
        {
            switch (value)
            {
                case null:
                    builder.Append("null");
                    break;
                case bool b:
                    builder.Append(b ? "true" : "false");
                    break;
                case string s:
                    WriteString(builder, s);
                    break;
                case char c:
                    WriteString(builder, c.ToString());
                    break;
                case double d:
                    WriteReal(builder, d);
                    break;
                case float f:
                    WriteReal(builder, f);
                    break;
                case decimal m:
                    builder.Append(m.ToString(CultureInfo.InvariantCulture));
                    break;
                case sbyte _:
                case byte _:
                case short _:
                case ushort _:
                case int _:
                case uint _:
                case long _:
                case ulong _:
                    builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
                case WoopsaJsonData json:
                    WriteJsonData(builder, json);
                    break;
                case IDictionary dictionary:
                    builder.Append('{');
                    bool firstMember = true;
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        if (!firstMember)
                        {
                            builder.Append(',');
                        }

                        firstMember = false;
                        WriteString(builder, Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                        builder.Append(':');
                        Write(builder, entry.Value);
                    }

                    builder.Append('}');
                    break;
                case IEnumerable enumerable:
                    builder.Append('[');
                    bool firstItem = true;
                    foreach (var item in enumerable)
                    {
                        if (!firstItem)
                        {
                            builder.Append(',');
                        }

                        firstItem = false;
                        Write(builder, item);
                    }

                    builder.Append(']');
                    break;
                default:
                    WriteString(builder, Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        private static void WriteJsonData(StringBuilder builder, WoopsaJsonData json)
        {
            if (json.IsArray)
            {
                Write(builder, json._items);
            }
            else if (json.IsDictionary)
            {
                builder.Append('{');
                for (int i = 0; i < json._members.Count; i++)
                {
                    if (i > 0)
                    {
                        builder.Append(',');
                    }

                    WriteString(builder, json._members[i].Key);
                    builder.Append(':');
                    WriteJsonData(builder, json._members[i].Value);
                }

                builder.Append('}');
            }
            else
            {
                Write(builder, json._value);
            }
        }

        private static void WriteReal(StringBuilder builder, double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                // JSON has no such numbers; the text parses back with double.Parse.
                WriteString(builder, value.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                builder.Append(value.ToString("R", CultureInfo.InvariantCulture));
            }
        }

        private static void WriteString(StringBuilder builder, string text)
        {
            builder.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    default:
                        if (c < ' ')
                        {
                            builder.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            builder.Append(c);
                        }

                        break;
                }
            }

            builder.Append('"');
        }

        private class Parser
        {
            private readonly string _text;
            private int _position;

            public Parser(string text)
            {
                _text = text;
            }

            public bool AtEnd => _position >= _text.Length;

            public FormatException Error(string what) =>
                new FormatException($"Invalid JSON at position {_position}: {what}.");

            public void SkipWhiteSpace()
            {
                while (!AtEnd && char.IsWhiteSpace(_text[_position]))
                {
                    _position++;
                }
            }

            public WoopsaJsonData ParseValue()
            {
                SkipWhiteSpace();
                if (AtEnd)
                {
                    throw Error("a value is missing");
                }

                char c = _text[_position];
                switch (c)
                {
                    case '{':
                        return ParseObject();
                    case '[':
                        return ParseArray();
                    case '"':
                        return Simple(ParseString());
                    case 't':
                        Expect("true");
                        return Simple(true);
                    case 'f':
                        Expect("false");
                        return Simple(false);
                    case 'n':
                        Expect("null");
                        return Simple(null);
                    default:
                        if (c == '-' || char.IsDigit(c))
                        {
                            return Simple(ParseNumber());
                        }

                        throw Error($"unexpected character '{c}'");
                }
            }

            private static WoopsaJsonData Simple(object value) => new WoopsaJsonData(value, null, null);

            private void Expect(string word)
            {
                if (string.CompareOrdinal(_text, _position, word, 0, word.Length) != 0)
                {
                    throw Error($"'{word}' expected");
                }

                _position += word.Length;
            }

            private WoopsaJsonData ParseObject()
            {
                var members = new List<KeyValuePair<string, WoopsaJsonData>>();
                _position++;
                SkipWhiteSpace();
                if (!AtEnd && _text[_position] == '}')
                {
                    _position++;
                    return new WoopsaJsonData(null, null, members);
                }

                while (true)
                {
                    SkipWhiteSpace();
                    if (AtEnd || _text[_position] != '"')
                    {
                        throw Error("a member name expected");
                    }

                    string key = ParseString();
                    SkipWhiteSpace();
                    if (AtEnd || _text[_position] != ':')
                    {
                        throw Error("':' expected");
                    }

                    _position++;
                    members.Add(new KeyValuePair<string, WoopsaJsonData>(key, ParseValue()));
                    SkipWhiteSpace();
                    if (AtEnd)
                    {
                        throw Error("'}' expected");
                    }

                    char c = _text[_position++];
                    if (c == '}')
                    {
                        return new WoopsaJsonData(null, null, members);
                    }

                    if (c != ',')
                    {
                        throw Error("',' or '}' expected");
                    }
                }
            }

            private WoopsaJsonData ParseArray()
            {
                var items = new List<WoopsaJsonData>();
                _position++;
                SkipWhiteSpace();
                if (!AtEnd && _text[_position] == ']')
                {
                    _position++;
                    return new WoopsaJsonData(null, items, null);
                }

                while (true)
                {
                    items.Add(ParseValue());
                    SkipWhiteSpace();
                    if (AtEnd)
                    {
                        throw Error("']' expected");
                    }

                    char c = _text[_position++];
                    if (c == ']')
                    {
                        return new WoopsaJsonData(null, items, null);
                    }

                    if (c != ',')
                    {
                        throw Error("',' or ']' expected");
                    }
                }
            }

            private string ParseString()
            {
                var builder = new StringBuilder();
                _position++;
                while (true)
                {
                    if (AtEnd)
                    {
                        throw Error("unterminated string");
                    }

                    char c = _text[_position++];
                    if (c == '"')
                    {
                        return builder.ToString();
                    }

                    if (c != '\\')
                    {
                        builder.Append(c);
                        continue;
                    }

                    if (AtEnd)
                    {
                        throw Error("unterminated string");
                    }

                    char escaped = _text[_position++];
                    switch (escaped)
                    {
                        case 'n':
                            builder.Append('\n');
                            break;
                        case 'r':
                            builder.Append('\r');
                            break;
                        case 't':
                            builder.Append('\t');
                            break;
                        case 'b':
                            builder.Append('\b');
                            break;
                        case 'f':
                            builder.Append('\f');
                            break;
                        case 'u':
                            if (_position + 4 > _text.Length)
                            {
                                throw Error("bad \\u escape");
                            }

                            builder.Append((char)int.Parse(_text.Substring(_position, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            _position += 4;
                            break;
                        default:
                            builder.Append(escaped);
                            break;
                    }
                }
            }

            private object ParseNumber()
            {
                int start = _position;
                while (!AtEnd && "+-0123456789.eE".IndexOf(_text[_position]) >= 0)
                {
                    _position++;
                }

                string number = _text.Substring(start, _position - start);
                if (number.IndexOfAny(new[] { '.', 'e', 'E' }) < 0
                    && long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long integer))
                {
                    return integer;
                }

                if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double real))
                {
                    return real;
                }

                throw Error($"bad number '{number}'");
            }
        }
    }
}
