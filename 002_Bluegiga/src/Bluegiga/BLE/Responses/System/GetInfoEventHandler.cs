/*
 * Handler signature for GetInfo responses: takes the raising object and a GetInfoEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void GetInfoEventHandler(Object sender, GetInfoEventArgs e);
}
