// Stand-in: a Bluegiga BLED112 Bluetooth LE dongle. socat links its standard input and output to
// the pseudo-terminal behind a COMn port, e.g.
//   socat pty,raw,echo=0,link=COM3 EXEC:"mono Bled112.exe"
// It reads BGAPI command packets and writes back their responses and the events that follow (see
// Dongle.cs). The peripherals it reaches are the simulated TLC BLE gauges of the stand-in machine
// folder ($TLC_STANDIN/ble/<name>, the format of StandInFolder.cs).
using System;
using System.IO;

namespace StandIn.Devices
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 0)
            {
                Console.Error.WriteLine("usage: Bled112 (the gauges are $TLC_STANDIN/ble/<name>)");
                return 1;
            }
            Stream input = Console.OpenStandardInput();
            using (var dongle = new Dongle(Console.OpenStandardOutput()))
            {
                // BGAPI packet: message type and length in the first two bytes, then class and
                // command ids, then the payload.
                var header = new byte[4];
                while (ReadFully(input, header))
                {
                    var payload = new byte[((header[0] & 0x07) << 8) | header[1]];
                    if (!ReadFully(input, payload))
                    {
                        break;
                    }
                    if ((header[0] & 0x80) == 0)
                    {
                        dongle.Command(header[2], header[3], payload);
                    }
                }
            }
            return 0;
        }

        private static bool ReadFully(Stream input, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = input.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }
    }
}
