/*
 * Handler signature for IOPortIrqEnable responses: takes the raising object and an
 * IOPortIrqEnableEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void IOPortIrqEnableEventHandler(Object sender, IOPortIrqEnableEventArgs e);
}
