/*
 * Packet kinds with the fixed even values 0, 2, 4 and 6. Casting any other number gives an unnamed
 * value.
 */
namespace TlcConnector
{
    public enum BluegigaPacketType
    {
        Connectable = 0,
        NonConnectable = 2,
        ScanResponse = 4,
        Discoverable = 6
    }
}
