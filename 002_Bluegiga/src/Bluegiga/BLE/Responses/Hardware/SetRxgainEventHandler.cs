/*
 * Handler signature for SetRxgain responses: takes the raising object and a SetRxgainEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void SetRxgainEventHandler(Object sender, SetRxgainEventArgs e);
}
