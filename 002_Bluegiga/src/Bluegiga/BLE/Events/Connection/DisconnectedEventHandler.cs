/*
 * Handler signature for Disconnected events: takes the raising object and a DisconnectedEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.Connection
{
    public delegate void DisconnectedEventHandler(Object sender, DisconnectedEventArgs e);
}
