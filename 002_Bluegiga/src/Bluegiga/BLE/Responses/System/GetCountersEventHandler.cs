/*
 * Handler signature for GetCounters responses: takes the raising object and a
 * GetCountersEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void GetCountersEventHandler(Object sender, GetCountersEventArgs e);
}
