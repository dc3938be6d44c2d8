/*
 * Handler signature for IOPortConfigIrq responses: takes the raising object and an
 * IOPortConfigIrqEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void IOPortConfigIrqEventHandler(Object sender, IOPortConfigIrqEventArgs e);
}
