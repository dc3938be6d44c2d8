/*
 * Handler signature for EndpointRX responses: takes the raising object and an EndpointRXEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void EndpointRXEventHandler(Object sender, EndpointRXEventArgs e);
}
