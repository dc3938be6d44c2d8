// Stand-in for the Contrib helper ProcessExtensions.StartProcessAsCurrentUser, which on Windows
// starts a program in the session of the logged-on user (from a service running in session 0).
// Here the program is started in the caller's own session: on Windows as it is, elsewhere a .exe
// through "mono". The command line is split as Windows' CommandLineToArgvW splits it, so the
// program receives the same arguments as on Windows (CR and LF stay inside arguments).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace TlcConnector
{
    public static class ProcessExtensions
    {
        /// <summary>Returned when the program still runs at the end of the timeout (WAIT_TIMEOUT).</summary>
        public const int WaitTimeout = 0x102;

        /// <summary>Returned when the program cannot be started.</summary>
        public const int StartFailed = -1;

        /// <summary>
        /// Starts appPath with the arguments of cmdLine, a Windows command line whose first token is
        /// the program's own name. With wait, returns the exit code, or WaitTimeout when the program
        /// still runs after timeoutMs (it is left running); without, returns 0 once started.
        /// Returns StartFailed when the program cannot be started.
        /// </summary>
        public static int StartProcessAsCurrentUser(string appPath, string cmdLine = null, string workDir = null, bool visible = true, bool wait = true, int timeoutMs = Timeout.Infinite)
        {
            if (string.IsNullOrEmpty(appPath) || !File.Exists(appPath))
            {
                return StartFailed;
            }

            bool onWindows = System.Environment.OSVersion.Platform == PlatformID.Win32NT;
            // A .exe under mono returns its exit code modulo 256 on Unix; a managed Main returning
            // -1 gives 255, so such codes are read back as signed bytes, as Windows reports them.
            bool throughMono = !onWindows && appPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            int argumentsStart = ProgramNameEnd(cmdLine ?? "");

            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = false,
                CreateNoWindow = !visible,
                WorkingDirectory = workDir ?? ""
            };
            if (onWindows)
            {
                // Windows splits the command line itself; the part after the program name goes as it is.
                startInfo.FileName = appPath;
                startInfo.Arguments = (cmdLine ?? "").Substring(argumentsStart);
            }
            else
            {
                List<string> arguments = SplitArguments(cmdLine ?? "", argumentsStart);
                if (throughMono)
                {
                    startInfo.FileName = "mono";
                    arguments.Insert(0, appPath);
                }
                else
                {
                    startInfo.FileName = appPath;
                }
                startInfo.Arguments = string.Join(" ", arguments.Select(QuoteForMono));
            }

            Process process;
            try
            {
                process = Process.Start(startInfo);
            }
            catch (Win32Exception)
            {
                return StartFailed;
            }
            catch (InvalidOperationException)
            {
                return StartFailed;
            }
            if (process == null)
            {
                return StartFailed;
            }

            using (process)
            {
                if (!wait)
                {
                    return 0;
                }
                if (!process.WaitForExit(timeoutMs))
                {
                    return WaitTimeout;
                }
                int exitCode = process.ExitCode;
                return throughMono ? (sbyte)(byte)exitCode : exitCode;
            }
        }

        /// <summary>
        /// Where the arguments of a Windows command line begin: the program name runs to the next
        /// quote when it starts with one, otherwise to the next space or tab (no escapes); the
        /// spaces and tabs after it are skipped.
        /// </summary>
        private static int ProgramNameEnd(string commandLine)
        {
            int i = 0;
            if (commandLine.Length > 0 && commandLine[0] == '"')
            {
                int closing = commandLine.IndexOf('"', 1);
                i = closing < 0 ? commandLine.Length : closing + 1;
            }
            else
            {
                while (i < commandLine.Length && commandLine[i] != ' ' && commandLine[i] != '\t')
                {
                    i++;
                }
            }
            while (i < commandLine.Length && (commandLine[i] == ' ' || commandLine[i] == '\t'))
            {
                i++;
            }
            return i;
        }

        /// <summary>
        /// Splits the arguments part of a Windows command line as CommandLineToArgvW does: spaces
        /// and tabs outside quotes separate arguments (nothing else does); 2n backslashes before a
        /// quote give n backslashes and the quote delimits, 2n+1 give n backslashes and a literal
        /// quote; other backslashes are literal; inside quotes, "" gives a literal quote and ends
        /// the quoted part.
        /// </summary>
        internal static List<string> SplitArguments(string commandLine, int start)
        {
            var arguments = new List<string>();
            int i = start;
            int n = commandLine.Length;
            while (true)
            {
                while (i < n && (commandLine[i] == ' ' || commandLine[i] == '\t'))
                {
                    i++;
                }
                if (i >= n)
                {
                    return arguments;
                }

                var argument = new StringBuilder();
                bool quoted = false;
                while (i < n && (quoted || (commandLine[i] != ' ' && commandLine[i] != '\t')))
                {
                    char c = commandLine[i];
                    if (c == '\\')
                    {
                        int backslashes = 0;
                        while (i < n && commandLine[i] == '\\')
                        {
                            backslashes++;
                            i++;
                        }
                        if (i < n && commandLine[i] == '"')
                        {
                            argument.Append('\\', backslashes / 2);
                            if (backslashes % 2 == 1)
                            {
                                argument.Append('"');
                                i++;
                            }
                        }
                        else
                        {
                            argument.Append('\\', backslashes);
                        }
                    }
                    else if (c == '"')
                    {
                        // A run of quotes: with the quoted state (0 or 1) counted in, every third
                        // quote is literal and the remainder gives the new state (2 counts as 0).
                        int count = quoted ? 1 : 0;
                        while (i < n && commandLine[i] == '"')
                        {
                            count++;
                            i++;
                        }
                        argument.Append('"', count / 3);
                        quoted = count % 3 == 1;
                    }
                    else
                    {
                        argument.Append(c);
                        i++;
                    }
                }
                arguments.Add(argument.ToString());
            }
        }

        /// <summary>
        /// Quotes one argument for Mono's Process on Unix, which splits Arguments like a shell:
        /// inside double quotes, \ " $ and ` are taken literally when preceded by a backslash and
        /// everything else (CR and LF too) is kept as it is.
        /// </summary>
        private static string QuoteForMono(string argument)
        {
            var quoted = new StringBuilder("\"");
            foreach (char c in argument)
            {
                if (c == '\\' || c == '"' || c == '$' || c == '`')
                {
                    quoted.Append('\\');
                }
                quoted.Append(c);
            }
            return quoted.Append('"').ToString();
        }
    }
}
