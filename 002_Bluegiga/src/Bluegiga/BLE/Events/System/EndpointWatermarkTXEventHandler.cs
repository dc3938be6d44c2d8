/*
 * Handler signature for EndpointWatermarkTX events: takes the raising object and an
 * EndpointWatermarkTXEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.System
{
    public delegate void EndpointWatermarkTXEventHandler(Object sender, EndpointWatermarkTXEventArgs e);
}
