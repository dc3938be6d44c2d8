/*
 * Handler signature for Disconnect responses: takes the raising object and a DisconnectEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Connection
{
    public delegate void DisconnectEventHandler(Object sender, DisconnectEventArgs e);
}
