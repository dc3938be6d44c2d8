/*
 * Handler signature for GetStatus responses: takes the raising object and a GetStatusEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Connection
{
    public delegate void GetStatusEventHandler(Object sender, GetStatusEventArgs e);
}
