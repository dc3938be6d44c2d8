/*
 * Holds the fields of one received BLE advertisement: address, address type, manufacturer data,
 * signal strength and device name.
 */
using System;
using System.Linq;

namespace TlcConnector
{
    public class BleAdvertisement
    {
        public ulong Address { get; set; }

        public string AddressLabel =>
            $"{string.Join(":", BitConverter.GetBytes(Address).Select(z => z.ToString("X2")).ToArray())}";

        public byte AddressType { get; set; }

        public ushort ManufacturerId { get; set; }
        public byte[] ManufacturerData { get; set; }

        public short Rssi { get; set; }
        public string DeviceName { get; set; }
    }
}
