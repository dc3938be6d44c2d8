using System;
using System.Threading;
using TlcConnectorApi;
using Woopsa;

namespace TlcConnector
{
    public static class Program
    {
        public const int WoopsaPort = 10000;
        public const string WoopsaRoutePrefix = "/api";

        /// <summary>
        /// Starts the service, publishes it at http://localhost:10000/api and runs until Ctrl+C,
        /// SIGTERM or the end of standard input; stopping saves the settings.
        /// </summary>
        public static void Main(string[] args)
        {
            var application = new TlcConnectorApplication(args);
            application.Start();
            using (new WoopsaServer(application.TlcConnector, typeof(ITlcConnector), WoopsaPort, WoopsaRoutePrefix))
            {
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                new Thread(() =>
                {
                    while (Console.In.ReadLine() != null)
                    {
                    }
                    stop.Set();
                }) { IsBackground = true }.Start();
                // Under Mono a SIGTERM ends the process at once unless Mono.Posix watches for it.
                Type unixSignal = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                if (unixSignal != null)
                {
                    var sigterm = (WaitHandle)Activator.CreateInstance(unixSignal, Enum.Parse(unixSignal.Assembly.GetType("Mono.Unix.Native.Signum"), "SIGTERM"));
                    new Thread(() =>
                    {
                        sigterm.WaitOne();
                        stop.Set();
                    }) { IsBackground = true }.Start();
                }
                stop.WaitOne();
            }
            application.Stop();
        }
    }
}
