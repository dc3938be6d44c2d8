/*
 * Stop-bit options with implicit values 0, 1 and 2 in declaration order, so reordering them
 * changes their numbers.
 */
namespace Eltima.VirtualSerialPort.Control
{
    public enum StopBits
    {
        ONESTOPBIT,
        ONE5STOPBITS,
        TWOSTOPBITS
    }
}
