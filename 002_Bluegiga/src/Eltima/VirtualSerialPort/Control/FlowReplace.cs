/*
 * Power-of-two flags from 1 to 128 that combine with bitwise OR. No member has the value 32.
 */
namespace Eltima.VirtualSerialPort.Control
{
    public enum FlowReplace
    {
        SERIAL_AUTO_TRANSMIT = 1,
        SERIAL_AUTO_RECEIVE = 2,
        SERIAL_ERROR_CHAR = 4,
        SERIAL_NULL_STRIPPING = 8,
        SERIAL_BREAK_CHAR = 16,
        SERIAL_RTS_CONTROL = 64,
        SERIAL_RTS_HANDSHAKE = 128
    }
}
