/*
 * Output channel that passes text to a keyboard helper executable from the application's base
 * directory. Write does nothing unless Enable has been called. In an interactive session it runs
 * the helper directly and waits up to half a second; otherwise it uses
 * ProcessExtensions.StartProcessAsCurrentUser. It then logs according to the returned code.
 */
using System;
using System.Diagnostics;
using Concept.Model;
using NLog;
using TlcConnectorApi;
using Process = System.Diagnostics.Process;

namespace TlcConnector
{
    public class IoChannelVirtualKeyboard : IoChannel, IIoChannelVirtualKeyboard
    {
        #region Abstract properties

        public override string TypeModelFullName
        {
            get { return typeof (IIoChannelVirtualKeyboard).FullName; }
        }

        #endregion
        
        public override void Write(string data)
        {
            // Gated by its own _enabled flag rather than IsEnabled. Unlike the file and virtual
            // COM channels, this channel does no special-code substitution.
            if ( _enabled )
            {
                int result = 0;
                if (System.Environment.UserInteractive)
                {
                    using Process process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            FileName = KeyboardPath,
                            Arguments = $"{data.Replace("\"", "\\\"")}"
                        }
                    };

                    process.Start();
                    // Waits at most 500 ms. The process object is disposed when the using scope
                    // ends, whether or not the helper has finished. Its exit code is not read, so
                    // result stays 0.
                    process.WaitForExit(500); // 0.5 seconds timeout
                }
                else
                {
                    // The command line starts with the helper's name. Double quotes in the data
                    // are backslash-escaped so that they reach the helper as literal quotes.
                    result = ProcessExtensions.StartProcessAsCurrentUser(KeyboardPath, $"{KeyboardName} {data.Replace("\"", "\\\"")}", null, false, true, 500);
                }

                switch (result)
                {
                    case 0: // No error
                        Logger.Info($"{LogPrefix} Data '{data}' was sent to keyboard.");
                        break;
                    case 1: // Current application is excluded
                        Logger.Info($"{LogPrefix} Data '{data}' was no sent to keyboard because active application is excluded");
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

        private bool _enabled = false;

        public override void Enable()
        {
            _enabled = true;
        }

        public override void Disable()
        {
            _enabled = false;
        }
        
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static readonly string KeyboardName = "TlcConnector.OutputKeyboard.exe";
        private static readonly string KeyboardPath = $"{AppDomain.CurrentDomain.BaseDirectory}{KeyboardName}";
        #region Builders
        #endregion
    }
}
