/*
 * Handler signature for RawRX events: takes the raising object and a RawRXEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.Connection
{
    public delegate void RawRXEventHandler(Object sender, RawRXEventArgs e);
}
