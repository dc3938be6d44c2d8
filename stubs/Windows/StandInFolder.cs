// Stand-in support for the WinRT Bluetooth LE stand-in (no WinRT counterpart): reads the Bluetooth
// radio and the simulated TLC BLE peripherals from the stand-in machine folder.
//
// Folder: $TLC_STANDIN, default "standin" in the working directory.
//   bluetooth/radio   State=On or Off (no file: the PC has no Bluetooth radio)
//   ble/<any name>    one simulated TLC BLE instrument; a TlcGauge file (Serial, Reference, Value,
//                     Unit, Battery, SleepDelay, Mode, Press) with these BLE keys:
//     Address=0xC0FFEE123456   48-bit Bluetooth address, hex (0x and ':' optional); required
//     Name=TLC-BLE             advertised local name
//     Advertising=1            0: the peripheral does not advertise
//     Link=1                   0: the peripheral drops its link and refuses connections
//     Rssi=-60                 advertised signal strength in dBm
//     BatteryPercent=100       battery level characteristic (0 to 100)
//     BatteryService=1         0: the peripheral has no battery service
//     CompanyId=0x053D         manufacturer id of the advertised manufacturer data
//     ServiceUuid=6e400001-b5a3-f393-e0a9-e50e24dcca9e   TLC (UART) service
//     RxUuid=6e400002-b5a3-f393-e0a9-e50e24dcca9e        RX characteristic (PC writes commands)
//     TxUuid=6e400003-b5a3-f393-e0a9-e50e24dcca9e        TX characteristic (peripheral notifies)
// A connected peripheral does not advertise; an empty Serial is advertised without its serial
// number section.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace StandIn.Bluetooth
{
    internal static class StandInFolder
    {
        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("TLC_STANDIN");
                return string.IsNullOrEmpty(root) ? Path.Combine(Environment.CurrentDirectory, "standin") : root;
            }
        }

        /// <summary>True when the radio is on, false when off, null when the PC has no radio.</summary>
        public static bool? BluetoothRadioOn()
        {
            string file = Path.Combine(Root, "bluetooth", "radio");
            if (!File.Exists(file))
            {
                return null;
            }
            Dictionary<string, string> values;
            try
            {
                values = ReadProperties(file);
            }
            catch (IOException)
            {
                return null;
            }
            return values.TryGetValue("State", out string state)
                && string.Equals(state, "On", StringComparison.OrdinalIgnoreCase);
        }

        public static bool RadioOn => BluetoothRadioOn() == true;

        /// <summary>The Property=Value lines of a file; throws IOException when it cannot be read.</summary>
        public static Dictionary<string, string> ReadProperties(string file)
        {
            var values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                {
                    values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            return values;
        }
    }

    /// <summary>A snapshot of one ble/&lt;name&gt; file.</summary>
    internal sealed class Peripheral
    {
        public static readonly Guid DefaultServiceUuid = new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid DefaultRxUuid = new Guid("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid DefaultTxUuid = new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");

        private static readonly Dictionary<ulong, int> ConnectionCounts = new Dictionary<ulong, int>();

        private Peripheral(string file, Dictionary<string, string> values, ulong address)
        {
            File = file;
            Address = address;
            LocalName = Get(values, "Name", "TLC-BLE");
            Advertising = Get(values, "Advertising", "1") != "0";
            Link = Get(values, "Link", "1") != "0";
            Rssi = short.TryParse(Get(values, "Rssi", "-60"), NumberStyles.Integer, CultureInfo.InvariantCulture, out short rssi) ? rssi : (short)-60;
            BatteryPercent = int.TryParse(Get(values, "BatteryPercent", "100"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int battery)
                ? Math.Max(0, Math.Min(100, battery))
                : 100;
            BatteryService = Get(values, "BatteryService", "1") != "0";
            CompanyId = (ushort)(ParseHex(Get(values, "CompanyId", "0x053D")) ?? 0x053D);
            ServiceUuid = ParseGuid(Get(values, "ServiceUuid"), DefaultServiceUuid);
            RxUuid = ParseGuid(Get(values, "RxUuid"), DefaultRxUuid);
            TxUuid = ParseGuid(Get(values, "TxUuid"), DefaultTxUuid);
            Reference = Get(values, "Reference");
            Serial = Get(values, "Serial");
        }

        public string File { get; }
        public ulong Address { get; }
        public string LocalName { get; }
        public bool Advertising { get; }
        public bool Link { get; }
        public short Rssi { get; }
        public int BatteryPercent { get; }
        public bool BatteryService { get; }
        public ushort CompanyId { get; }
        public Guid ServiceUuid { get; }
        public Guid RxUuid { get; }
        public Guid TxUuid { get; }
        public string Reference { get; }
        public string Serial { get; }

        public static string Folder => Path.Combine(StandInFolder.Root, "ble");

        /// <summary>
        /// Reads one peripheral file. Returns false when the file exists but cannot be used now (being
        /// written, or without an address); peripheral is null when the file does not exist.
        /// </summary>
        public static bool TryLoad(string file, out Peripheral peripheral)
        {
            peripheral = null;
            if (!System.IO.File.Exists(file))
            {
                return true;
            }
            Dictionary<string, string> values;
            try
            {
                values = StandInFolder.ReadProperties(file);
            }
            catch (IOException)
            {
                return false;
            }
            ulong? address = ParseHex(Get(values, "Address"));
            if (!address.HasValue)
            {
                return false;
            }
            peripheral = new Peripheral(file, values, address.Value & 0xFFFFFFFFFFFFUL);
            return true;
        }

        public static List<Peripheral> All()
        {
            var peripherals = new List<Peripheral>();
            if (Directory.Exists(Folder))
            {
                foreach (string file in Directory.GetFiles(Folder).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (TryLoad(file, out Peripheral peripheral) && peripheral != null)
                    {
                        peripherals.Add(peripheral);
                    }
                }
            }
            return peripherals;
        }

        public static Peripheral Find(ulong address)
        {
            return All().FirstOrDefault(p => p.Address == address);
        }

        /// <summary>[length][reference][length][serial], ASCII, as TLC instruments advertise them; [reference] alone without a serial.</summary>
        public byte[] ManufacturerData()
        {
            byte[] reference = Encoding.ASCII.GetBytes(Reference);
            byte[] serial = Encoding.ASCII.GetBytes(Serial);
            var data = new List<byte> { (byte)reference.Length };
            data.AddRange(reference);
            if (serial.Length > 0)
            {
                data.Add((byte)serial.Length);
                data.AddRange(serial);
            }
            return data.ToArray();
        }

        /// <summary>Counts the open links to an address; a peripheral with a link does not advertise.</summary>
        public static void CountConnection(ulong address, int change)
        {
            lock (ConnectionCounts)
            {
                ConnectionCounts.TryGetValue(address, out int count);
                ConnectionCounts[address] = Math.Max(0, count + change);
            }
        }

        public static bool IsConnected(ulong address)
        {
            lock (ConnectionCounts)
            {
                return ConnectionCounts.TryGetValue(address, out int count) && count > 0;
            }
        }

        private static string Get(Dictionary<string, string> values, string key, string fallback = "")
        {
            return values.TryGetValue(key, out string value) ? value : fallback;
        }

        private static ulong? ParseHex(string text)
        {
            text = text.Replace(":", "").Replace("-", "").Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }
            return ulong.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong value)
                ? value
                : (ulong?)null;
        }

        private static Guid ParseGuid(string text, Guid fallback)
        {
            return Guid.TryParse(text, out Guid guid) ? guid : fallback;
        }
    }
}
