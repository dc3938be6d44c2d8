using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace TlcConnector
{
    /// <summary>
    /// Mono's SerialPort never raises DataReceived. Under Mono a thread watches an open port and
    /// raises the event itself while bytes wait, so the handlers run as they do on Windows.
    /// </summary>
    public static class SerialPortDataReceivedWatcher
    {
        private const int PollPeriodMs = 20;

        private static readonly MethodInfo OnDataReceived = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);

        private static readonly ConstructorInfo EventArgsConstructor = typeof(SerialDataReceivedEventArgs).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(SerialData) }, null);

        /// <summary>
        /// Call after Open; the watch ends when the port closes.
        /// </summary>
        public static void Watch(SerialPort port)
        {
            if (Type.GetType("Mono.Runtime") == null || OnDataReceived == null || EventArgsConstructor == null)
            {
                return;
            }
            new Thread(() =>
            {
                while (port.IsOpen)
                {
                    try
                    {
                        if (port.BytesToRead > 0)
                        {
                            OnDataReceived.Invoke(port, new[] { EventArgsConstructor.Invoke(new object[] { SerialData.Chars }) });
                        }
                    }
                    catch (Exception)
                    {
                        // The port closed meanwhile, or a handler failed as it would on the event thread.
                    }
                    Thread.Sleep(PollPeriodMs);
                }
            }) { IsBackground = true, Name = $"DataReceived {port.PortName}" }.Start();
        }
    }
}
