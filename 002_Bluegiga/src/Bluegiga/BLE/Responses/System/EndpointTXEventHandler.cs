/*
 * Handler signature for EndpointTX responses: takes the raising object and an EndpointTXEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void EndpointTXEventHandler(Object sender, EndpointTXEventArgs e);
}
