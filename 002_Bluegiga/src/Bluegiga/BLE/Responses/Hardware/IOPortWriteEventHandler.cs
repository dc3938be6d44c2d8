/*
 * Handler signature for IOPortWrite responses: takes the raising object and an
 * IOPortWriteEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void IOPortWriteEventHandler(Object sender, IOPortWriteEventArgs e);
}
