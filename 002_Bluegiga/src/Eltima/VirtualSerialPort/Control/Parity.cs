namespace Eltima.VirtualSerialPort.Control
{
    /// <summary>
    /// Parity bit type in SERIAL_LINECONTROL
    /// </summary>
    public enum Parity
    {
        /// <summary>
        /// The order fixes the values at 0 to 4, so members must not be reordered.
        /// </summary>
        NOPARITY,
        ODDPARITY,
        EVENPARITY,
        MARKPARITY,
        SPACEPARITY
    }
}
