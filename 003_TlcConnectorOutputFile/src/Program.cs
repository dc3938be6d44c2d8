/*
 * Appends every command-line argument after the first, joined by spaces, to the file named by the
 * first, writing progress and errors to the Application event log. Main returns 1 with no path, 2
 * with no data, 0 on success and -1 if the write throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TlcConnector.OutputFile {
    internal class Program {
        private const string Source = "DallavelDataViewer";
        private const string SystemLog = "Application";
        /// <summary>
        /// Every entry, error or informational, uses this one event ID.
        /// </summary>
        private const int BaseId = 13000;

        public static int Main(string[] args) {
            if (!EventLog.SourceExists(Source)) {
                EventLog.CreateEventSource(Source, SystemLog);
            }

            EventLog log = new EventLog { Source = Source, Log = SystemLog };

            if (args.Length < 1) {
                log.WriteEntry("No file path given", EventLogEntryType.Error, BaseId);

                return 1;
            }

            string fileName = args[0];

            log.WriteEntry($"Writing to {fileName}", EventLogEntryType.Information, BaseId);

            if (args.Length < 2) {
                log.WriteEntry($"Nothing to send, no data given", EventLogEntryType.Information, BaseId);

                return 2;
            }

            // For arguments "out.txt a b" this gives "a b"; no newline is added, so text from
            // successive runs runs together.
            string s = string.Join(" ", args.Skip(1));

            try {
                lock (fileName) {
                    // Creating an existing directory is a no-op, so repeated runs are allowed; a bare
                    // file name is in the current directory.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
                    File.AppendAllText(fileName, s);
                }

                return 0;
            }
            catch (Exception ex) {
                log.WriteEntry($"Error sending {s} : {ex.Message}", EventLogEntryType.Error, BaseId);

                return -1;
            }
        }
    }
}
