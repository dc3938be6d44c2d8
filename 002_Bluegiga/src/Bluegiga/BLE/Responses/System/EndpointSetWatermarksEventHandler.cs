/*
 * Handler signature for EndpointSetWatermarks responses: takes the raising object and an
 * EndpointSetWatermarksEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void EndpointSetWatermarksEventHandler(Object sender, EndpointSetWatermarksEventArgs e);
}
