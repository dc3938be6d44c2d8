/*
 * Output channel that writes text to a file by launching a separate writer executable from the
 * application's base directory. Write first replaces special codes such as <TAB> and <ENTER> with
 * their characters. It then runs the writer directly in an interactive session, or through
 * ProcessExtensions.StartProcessAsCurrentUser otherwise, and logs according to the returned code.
 * The target path is serialized and falls back to a default under the user's documents folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Concept.Model;
using NLog;
using TlcConnectorApi;
using Process = System.Diagnostics.Process;

namespace TlcConnector
{
    public class IoChannelFile : IoChannel, IIoChannelFile
    {
        /// <summary>
        /// Matches uppercase letters, underscores and hyphens between angle brackets; a lowercase
        /// code such as &lt;tab&gt; is not matched.
        /// </summary>
        public const string FileSpecialCodesRegex = @"(\<[A-Z_-]+\>)";

        #region Abstract properties

        public override string TypeModelFullName
        {
            get { return typeof (IIoChannelFile).FullName; }
        }

        #endregion

        #region Concept properties
        
        public string _filePath;
        [ConceptSerialized]
        public string FilePath
        {
            get
            {
                // Null or empty is replaced by the default on read, so assigning an empty string
                // resets the path to DefaultFilePath.
                if (string.IsNullOrEmpty(_filePath))
                {
                    _filePath = DefaultFilePath;
                }
                return _filePath;
            }
            set
            {
                _filePath = value;
            }
        }
        #endregion

        public override void Write(string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                Regex regex = new Regex(FileSpecialCodesRegex);
                // Example: "12<TAB>3<ENTER>" becomes "12", a tab, "3", then CR LF. An unknown code
                // such as <FOO> is left as typed.
                data = regex.Replace(data, match =>
                {
                    string cName = match.Captures[0].Value.Replace("<","").Replace(">", "");
                    if (!FileSpecialCodes.ContainsKey(cName))
                    {
                        return match.Value;
                    }
                    return FileSpecialCodes[cName];
                });

                Logger.Trace($"{LogPrefix} Writing to file '{FilePath}' : '{data}'");
                int result = 0;
                if (System.Environment.UserInteractive)
                {
                    // In an interactive session the writer is started without waiting, so result
                    // stays 0 and the success message is logged whatever the writer does. Double
                    // quotes in the data are backslash-escaped, and the file path is quoted as a
                    // single argument.
                    Process.Start(FileWriterPath, $"\"{FilePath}\" {data.Replace("\"", "\\\"")}")?.Dispose();
                }
                else
                {
                    // Here the command line starts with the writer's name, and the returned value
                    // is interpreted by the switch below.
                    result = ProcessExtensions.StartProcessAsCurrentUser(FileWriterPath, $"{FileWriterName} \"{FilePath}\" {data.Replace("\"", "\\\"")}", null, false, true, 500);
                }
                
                switch (result)
                {
                    case 0: // No error
                        Logger.Info($"{LogPrefix} Data '{data}' was sent to file.");
                        break;
                    case 1: // No file path given
                        Logger.Warn($"{LogPrefix} No file path given");
                        break;
                    case 2: // No data given
                        Logger.Info($"{LogPrefix} No data given");
                        break;
                    default:
                        if (result < 0)
                        {
                            Logger.Error($"{LogPrefix} Data '{data}' was no sent to keyboard. Unknown error.");
                        }
                        else
                        {
                            Logger.Info($"{LogPrefix} Data '{data}' was sent to keyboard (unknown return code)");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Enable and Disable do nothing, so this channel writes whatever the value of IsEnabled.
        /// </summary>
        public override void Enable()
        {
        }

        public override void Disable()
        {
        }

        #region Variables

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static string DefaultFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "DATA-VIEWER", "measures.csv");

        public static readonly Dictionary<string, string> FileSpecialCodes = new Dictionary<string, string>
        {
            {"TAB", "\t"},
            {"ENTER", "\r\n"}
        };
        private static readonly string FileWriterName = "TlcConnector.OutputFile.exe";
        private static readonly string FileWriterPath = $"{AppDomain.CurrentDomain.BaseDirectory}{FileWriterName}";
        #endregion // Variables

        #region Builders
        #endregion
    }
}
