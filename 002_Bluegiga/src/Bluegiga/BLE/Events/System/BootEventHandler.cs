/*
 * Handler signature for System Boot events: takes the raising object and a BootEventArgs from this
 * namespace.
 */
using System;

namespace Bluegiga.BLE.Events.System
{
    public delegate void BootEventHandler(Object sender, BootEventArgs e);
}
