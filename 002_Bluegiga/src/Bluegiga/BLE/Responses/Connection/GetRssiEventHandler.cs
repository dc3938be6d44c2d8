/*
 * Handler signature for GetRssi responses: takes the raising object and a GetRssiEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Connection
{
    public delegate void GetRssiEventHandler(Object sender, GetRssiEventArgs e);
}
