/*
 * Handler signature for IOPortStatus events: takes the raising object and an
 * IOPortStatusEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.Hardware
{
    public delegate void IOPortStatusEventHandler(Object sender, IOPortStatusEventArgs e);
}
