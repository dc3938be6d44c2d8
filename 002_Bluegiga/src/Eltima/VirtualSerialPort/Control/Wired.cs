/*
 * Single-bit flags from 0x10 to 0x80. Several can be OR-ed together into one byte.
 */
namespace Eltima.VirtualSerialPort.Control
{
    public enum Wired
    {
        WIRED_TO_DCD = 0x80,
        WIRED_TO_RI = 0x40,
        WIRED_TO_DSR = 0x20,
        WIRED_TO_CTS = 0x10
    }
}
