// Stand-in for Windows WMI (System.Management): the WMI repository of the simulated PC is the
// folder wmi/ of the stand-in machine folder (environment variable TLC_STANDIN, default
// "standin" in the current directory). Each file wmi/<WmiClass>/<any name> is one row (instance)
// of that class, made of Property=Value lines. Every value is text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Management
{
    /// <summary>
    /// Reads the rows of the stand-in machine folder and evaluates the small WQL subset
    /// "SELECT * FROM Class [WHERE Property = value]".
    /// </summary>
    internal static class StandInWmi
    {
        /// <summary>The wmi folder of the stand-in machine folder.</summary>
        public static string WmiFolder
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("TLC_STANDIN");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Environment.CurrentDirectory, "standin");
                }
                return Path.Combine(root, "wmi");
            }
        }

        /// <summary>Rows of a class (class names compare without case, as in WMI), in file name order.</summary>
        public static List<Dictionary<string, string>> ReadRows(string className)
        {
            var rows = new List<Dictionary<string, string>>();
            string folder = WmiFolder;
            if (!Directory.Exists(folder))
            {
                return rows;
            }

            foreach (string classFolder in Directory.GetDirectories(folder)
                .Where(d => string.Equals(Path.GetFileName(d), className, StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => d, StringComparer.Ordinal))
            {
                foreach (string file in Directory.GetFiles(classFolder).OrderBy(f => f, StringComparer.Ordinal))
                {
                    Dictionary<string, string> row = ReadRow(file);
                    if (row != null)
                    {
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// One row: Property=Value lines (split at the first '='); blank lines, lines without '='
        /// and lines starting with '#' are skipped. Null when the file vanished meanwhile.
        /// </summary>
        private static Dictionary<string, string> ReadRow(string file)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(file, Encoding.UTF8);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }

            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines)
            {
                int equals = line.IndexOf('=');
                if (line.TrimStart().StartsWith("#") || equals <= 0)
                {
                    continue;
                }
                string name = line.Substring(0, equals).Trim();
                if (name.Length > 0)
                {
                    row[name] = line.Substring(equals + 1).Trim();
                }
            }
            return row;
        }

        /// <summary>
        /// Parses "SELECT * FROM Class [WHERE Property = value]" (keywords without case; the value
        /// plain, 'quoted' or "quoted"). Throws ManagementException for anything else.
        /// </summary>
        public static WqlSelect Parse(string query)
        {
            var tokens = Tokenize(query ?? "");
            int i = 0;

            string Next()
            {
                return i < tokens.Count ? tokens[i++] : null;
            }

            bool IsWord(string token, string word)
            {
                return token != null && string.Equals(token, word, StringComparison.OrdinalIgnoreCase);
            }

            if (!IsWord(Next(), "SELECT") || Next() != "*" || !IsWord(Next(), "FROM"))
            {
                throw new ManagementException($"Invalid query: {query}");
            }
            var select = new WqlSelect { ClassName = Next() };
            if (select.ClassName == null || !IsIdentifier(select.ClassName))
            {
                throw new ManagementException($"Invalid query: {query}");
            }

            string token = Next();
            if (token != null)
            {
                if (!IsWord(token, "WHERE"))
                {
                    throw new ManagementException($"Invalid query: {query}");
                }
                select.WhereProperty = Next();
                string op = Next();
                string value = Next();
                if (select.WhereProperty == null || !IsIdentifier(select.WhereProperty) || op != "=" || value == null || Next() != null)
                {
                    throw new ManagementException($"Invalid query: {query}");
                }
                if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[value.Length - 1] == value[0])
                {
                    value = value.Substring(1, value.Length - 2);
                }
                select.WhereValue = value;
            }
            return select;
        }

        private static bool IsIdentifier(string token)
        {
            return token.All(c => char.IsLetterOrDigit(c) || c == '_');
        }

        /// <summary>Words, "*", "=" and quoted strings (kept with their quotes).</summary>
        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '*' || c == '=')
                {
                    tokens.Add(c.ToString());
                    i++;
                }
                else if (c == '\'' || c == '"')
                {
                    int end = text.IndexOf(c, i + 1);
                    if (end < 0)
                    {
                        throw new ManagementException($"Invalid query: {text}");
                    }
                    tokens.Add(text.Substring(i, end - i + 1));
                    i = end + 1;
                }
                else
                {
                    int start = i;
                    while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '=' && text[i] != '*')
                    {
                        i++;
                    }
                    tokens.Add(text.Substring(start, i - start));
                }
            }
            return tokens;
        }

        /// <summary>Runs a data query over the rows of the stand-in machine folder.</summary>
        public static List<ManagementBaseObject> Select(string query)
        {
            WqlSelect select = Parse(query);
            List<Dictionary<string, string>> rows = ReadRows(select.ClassName);
            // The class schema is the union of the properties of its rows: a property that no
            // row holds is unknown ("Not found"), one that only other rows hold is null here.
            var schema = new HashSet<string>(rows.SelectMany(r => r.Keys), StringComparer.OrdinalIgnoreCase);

            if (select.WhereProperty != null && rows.Count > 0 && !schema.Contains(select.WhereProperty))
            {
                throw new ManagementException($"Invalid query: {query}");
            }

            return rows
                .Where(r => select.Matches(r))
                .Select(r => (ManagementBaseObject)new ManagementObject(select.ClassName, r, schema))
                .ToList();
        }
    }

    /// <summary>A parsed "SELECT * FROM Class [WHERE Property = value]".</summary>
    internal class WqlSelect
    {
        public string ClassName { get; set; }
        public string WhereProperty { get; set; }
        public string WhereValue { get; set; }

        /// <summary>Equality compares the values as text, without case (as WQL compares strings).</summary>
        public bool Matches(IDictionary<string, string> row)
        {
            if (WhereProperty == null)
            {
                return true;
            }
            return row.TryGetValue(WhereProperty, out string value)
                && string.Equals(value, WhereValue, StringComparison.OrdinalIgnoreCase);
        }
    }
}
