using System;

namespace TlcConnector
{
    /// <summary>
    /// UUIDs of the TLC Bluetooth LE UART service: commands are written to RX, replies are notified
    /// on TX. The raw forms are the big-endian hexadecimal digits, as BluegigaConnection builds them.
    /// </summary>
    public static class DallavelBle
    {
        public const string TlcServiceUuidRaw = "6e400001b5a3f393e0a9e50e24dcca9e";
        public const string TlcRxCharacteristicUuidRaw = "6e400002b5a3f393e0a9e50e24dcca9e";
        public const string TlcTxCharacteristicUuidRaw = "6e400003b5a3f393e0a9e50e24dcca9e";

        public static readonly Guid TlcServiceUuid = new Guid(TlcServiceUuidRaw);
        public static readonly Guid TlcRxCharacteristicUuid = new Guid(TlcRxCharacteristicUuidRaw);
        public static readonly Guid TlcTxCharacteristicUuid = new Guid(TlcTxCharacteristicUuidRaw);
    }
}
