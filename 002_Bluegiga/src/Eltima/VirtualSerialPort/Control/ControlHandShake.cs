/*
 * Single-bit flags that combine with bitwise OR. The enum is backed by uint because 0x80000000 is
 * too large for int.
 */
namespace Eltima.VirtualSerialPort.Control
{
    public enum ControlHandShake : uint
    {
        SERIAL_DTR_CONTROL = 1,
        SERIAL_DTR_HANDSHAKE = 2,
        SERIAL_CTS_HANDSHAKE = 8,
        SERIAL_DCD_HANDSHAKE = 32,
        SERIAL_DSR_HANDSHAKE = 16,
        SERIAL_DSR_SENSITIVITY = 64,
        SERIAL_ERROR_ABORT = 0x80000000
    }
}
