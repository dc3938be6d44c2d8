/*
 * Handler signature for IOPortRead responses: takes the raising object and an IOPortReadEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void IOPortReadEventHandler(Object sender, IOPortReadEventArgs e);
}
