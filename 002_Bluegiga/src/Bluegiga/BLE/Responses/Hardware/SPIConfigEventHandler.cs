/*
 * Handler signature for SPIConfig responses: takes the raising object and an SPIConfigEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void SPIConfigEventHandler(Object sender, SPIConfigEventArgs e);
}
