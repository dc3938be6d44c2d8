/*
 * Handler signature for AddressGet responses: takes the raising object and an AddressGetEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void AddressGetEventHandler(Object sender, AddressGetEventArgs e);
}
