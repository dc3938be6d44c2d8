/*
 * Handler signature for DFU Boot events: takes the raising object and a BootEventArgs from this
 * namespace.
 */
using System;

namespace Bluegiga.BLE.Events.DFU
{
    public delegate void BootEventHandler(Object sender, BootEventArgs e);
}
