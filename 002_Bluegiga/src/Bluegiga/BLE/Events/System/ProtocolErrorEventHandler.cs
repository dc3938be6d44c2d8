/*
 * Handler signature for ProtocolError events: takes the raising object and a
 * ProtocolErrorEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.System
{
    public delegate void ProtocolErrorEventHandler(Object sender, ProtocolErrorEventArgs e);
}
