/*
 * Handler signature for IOPortIrqDirection responses: takes the raising object and an
 * IOPortIrqDirectionEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void IOPortIrqDirectionEventHandler(Object sender, IOPortIrqDirectionEventArgs e);
}
