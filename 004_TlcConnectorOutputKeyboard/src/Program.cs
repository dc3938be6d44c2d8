using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TlcConnector.OutputKeyboard {
    internal class Program {
        private const string Source = "DallavelDataViewer";
        private const string SystemLog = "Application";
        private const int BaseId = 13100;

        /// <summary>
        /// Programs that never receive the keystrokes: the viewer itself.
        /// </summary>
        private static readonly string[] ExcludedApplications = { "TlcConnector.DataViewer" };

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        /// <summary>
        /// Types the arguments, joined by one space, into the active window; &lt;ENTER&gt; and
        /// &lt;TAB&gt; are typed as those keys. Exit codes: 0 sent, 1 the active application is
        /// excluded, 2 no data, -1 the keystrokes could not be sent.
        /// </summary>
        public static int Main(string[] args) {
            if (!EventLog.SourceExists(Source)) {
                EventLog.CreateEventSource(Source, SystemLog);
            }

            EventLog log = new EventLog { Source = Source, Log = SystemLog };

            if (args.Length < 1) {
                log.WriteEntry("Nothing to send, no data given", EventLogEntryType.Information, BaseId);

                return 2;
            }

            string s = string.Join(" ", args);

            string application = ActiveApplication();
            if (Array.IndexOf(ExcludedApplications, application) >= 0) {
                log.WriteEntry($"Not sending {s} to the excluded application {application}", EventLogEntryType.Information, BaseId);

                return 1;
            }

            log.WriteEntry($"Sending {s} to {application}", EventLogEntryType.Information, BaseId);

            try {
                // Characters SendKeys reads as commands are put in braces, then the tokens become keys.
                string keys = Regex.Replace(s, @"[+^%~(){}\[\]]", "{$0}").Replace("<ENTER>", "{ENTER}").Replace("<TAB>", "{TAB}");
                SendKeys.SendWait(keys);

                return 0;
            }
            catch (Exception ex) {
                log.WriteEntry($"Error sending {s} : {ex.Message}", EventLogEntryType.Error, BaseId);

                return -1;
            }
        }

        /// <summary>
        /// Process name of the foreground window, or empty when it cannot be known.
        /// </summary>
        private static string ActiveApplication() {
            try {
                GetWindowThreadProcessId(GetForegroundWindow(), out uint processId);
                return Process.GetProcessById((int)processId).ProcessName;
            }
            catch (Exception) {
                return "";
            }
        }
    }
}
