/*
 * Handler signature for connection Status events: takes the raising object and a StatusEventArgs
 * from this namespace.
 */
using System;

namespace Bluegiga.BLE.Events.Connection
{
    public delegate void StatusEventHandler(Object sender, StatusEventArgs e);
}
