/*
 * Handler signature for IOPortConfigDirection responses: takes the raising object and an
 * IOPortConfigDirectionEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void IOPortConfigDirectionEventHandler(Object sender, IOPortConfigDirectionEventArgs e);
}
