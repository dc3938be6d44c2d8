/*
 * Handler signature for GetConnections responses: takes the raising object and a
 * GetConnectionsEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void GetConnectionsEventHandler(Object sender, GetConnectionsEventArgs e);
}
