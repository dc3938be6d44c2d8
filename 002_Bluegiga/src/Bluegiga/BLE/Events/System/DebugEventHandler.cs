/*
 * Handler signature for System Debug events: takes the raising object and a DebugEventArgs from
 * this namespace.
 */
using System;

namespace Bluegiga.BLE.Events.System
{
    public delegate void DebugEventHandler(Object sender, DebugEventArgs e);
}
