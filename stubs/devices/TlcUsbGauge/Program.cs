// Stand-in: a Dallavel TLC gauge plugged in by USB. socat links its standard input and output to
// the pseudo-terminal behind a COMn port, e.g.
//   socat pty,raw,echo=0,link=COM7 EXEC:"mono TlcUsbGauge.exe standin/gauges/COM7"
// Commands end with CR, as DeviceUsb sends them; the gauge file (see TlcGauge.cs) says what it
// answers and measures, and raising its Press sends the value unasked. With SendPause=n in the
// file, the gauge sends its replies a byte at a time, n ms apart.
using System;
using System.IO;
using System.Text;

namespace StandIn.Devices
{
    internal static class Program
    {
        private static readonly object WriteLock = new object();

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: TlcUsbGauge <gauge file>");
                return 1;
            }
            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            using (var gauge = new TlcGauge(args[0]))
            {
                gauge.Spontaneous += value => Send(output, value, gauge);
                var command = new StringBuilder();
                int b;
                while ((b = input.ReadByte()) >= 0)
                {
                    if (b == '\r' || b == '\n')
                    {
                        if (command.Length > 0)
                        {
                            string reply = gauge.Answer(command.ToString());
                            if (reply != null)
                            {
                                Send(output, reply, gauge);
                            }
                            command.Clear();
                        }
                    }
                    else
                    {
                        command.Append((char)b);
                    }
                }
            }
            return 0;
        }

        private static void Send(Stream output, string text, TlcGauge gauge)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            int.TryParse(gauge.Get("SendPause", "0"), out int pause);
            int step = pause > 0 ? 1 : bytes.Length;
            lock (WriteLock)
            {
                for (int i = 0; i < bytes.Length; i += step)
                {
                    output.Write(bytes, i, step);
                    output.Flush();
                    System.Threading.Thread.Sleep(pause);
                }
            }
        }
    }
}
