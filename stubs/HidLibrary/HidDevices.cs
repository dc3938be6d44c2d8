// Stand-in for HidLibrary (USB HID devices such as the foot switch): the HID devices of the
// simulated PC are the folders hid/<name>/ of the stand-in machine folder (environment variable
// TLC_STANDIN, default "standin" in the current directory). hid/<name>/device holds
// Property=Value lines:
//   VendorId=0x05F3    USB vendor id (0x... hexadecimal, otherwise decimal)
//   ProductId=0x00FF   USB product id
//   Connected=1        0 = unplugged (a missing line counts as 1; a missing folder as unplugged)
//   ReportId=0         report id given with every input report (default 0)
// hid/<name>/reports receives the input reports: one report per line, its data bytes in
// hexadecimal separated by spaces (e.g. "03 00 00 00"), each line ending in a line feed,
// appended while the device runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace HidLibrary
{
    /// <summary>Finds the HID devices plugged into the simulated PC.</summary>
    public static class HidDevices
    {
        /// <summary>Connected devices of a vendor whose product id is one of productIds (any product when none is given).</summary>
        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            string folder = Path.Combine(StandInRoot, "hid");
            if (!Directory.Exists(folder))
            {
                return Enumerable.Empty<HidDevice>();
            }

            var devices = new List<HidDevice>();
            foreach (string deviceFolder in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
            {
                Dictionary<string, string> settings = ReadSettings(deviceFolder);
                if (settings == null
                    || !TryParseId(settings, "VendorId", out int vendor) || vendor != vendorId
                    || !TryParseId(settings, "ProductId", out int product)
                    || (productIds != null && productIds.Length > 0 && !productIds.Contains(product))
                    || !IsConnected(settings))
                {
                    continue;
                }
                devices.Add(new HidDevice(deviceFolder));
            }
            return devices;
        }

        internal static string StandInRoot
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("TLC_STANDIN");
                return string.IsNullOrEmpty(root) ? Path.Combine(Environment.CurrentDirectory, "standin") : root;
            }
        }

        /// <summary>The Property=Value lines of the device file; null when the folder or file is missing.</summary>
        internal static Dictionary<string, string> ReadSettings(string deviceFolder)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(Path.Combine(deviceFolder, "device"));
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }

            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines)
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && !line.TrimStart().StartsWith("#"))
                {
                    settings[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return settings;
        }

        internal static bool IsConnected(Dictionary<string, string> settings)
        {
            return settings != null && (!settings.TryGetValue("Connected", out string connected) || connected != "0");
        }

        /// <summary>A number written 0x... (hexadecimal) or in decimal.</summary>
        internal static bool TryParseId(Dictionary<string, string> settings, string name, out int value)
        {
            value = 0;
            if (!settings.TryGetValue(name, out string text))
            {
                return false;
            }
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return int.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
            }
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}
