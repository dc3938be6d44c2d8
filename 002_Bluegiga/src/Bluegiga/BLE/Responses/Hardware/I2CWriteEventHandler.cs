/*
 * Handler signature for I2CWrite responses: takes the raising object and an I2CWriteEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void I2CWriteEventHandler(Object sender, I2CWriteEventArgs e);
}
