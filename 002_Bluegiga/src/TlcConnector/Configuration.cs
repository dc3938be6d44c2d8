using System;
using System.Collections.Generic;

namespace TlcConnector
{
    /// <summary>
    /// Hardware ids the service looks for. Vendor and product ids are the four hexadecimal digits
    /// of a Windows device id (VID_xxxx, PID_xxxx), upper case, as ComPortInfo gives them.
    /// </summary>
    public static class Configuration
    {
        /// <summary>USB serial converters of the TLC instrument cables.</summary>
        public static readonly List<Tuple<string, string>> UsbIds = new List<Tuple<string, string>>
        {
            Tuple.Create("0403", "6001")
        };

        /// <summary>Bluegiga BLED112 Bluetooth LE dongle.</summary>
        public static readonly List<Tuple<string, string>> BlueGigaDongleIds = new List<Tuple<string, string>>
        {
            Tuple.Create("2458", "0001")
        };

        /// <summary>HID foot switch (pedal) whose press reads every instrument's value.</summary>
        public const int FootSwitchVendorId = 0x05F3;

        public static readonly int[] FootSwitchProductIds = { 0x00FF };

        /// <summary>Manufacturer of the virtual serial ports the service makes itself; those are never instruments.</summary>
        public const string VirtualPortManufacturer = "ELTIMA";
    }
}
