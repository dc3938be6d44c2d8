/*
 * Handler signature for I2CRead responses: takes the raising object and an I2CReadEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void I2CReadEventHandler(Object sender, I2CReadEventArgs e);
}
