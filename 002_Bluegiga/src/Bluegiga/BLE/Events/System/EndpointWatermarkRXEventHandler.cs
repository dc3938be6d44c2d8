/*
 * Handler signature for EndpointWatermarkRX events: takes the raising object and an
 * EndpointWatermarkRXEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.System
{
    public delegate void EndpointWatermarkRXEventHandler(Object sender, EndpointWatermarkRXEventArgs e);
}
