/*
 * Handler signature for IOPortConfigFunction responses: takes the raising object and an
 * IOPortConfigFunctionEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void IOPortConfigFunctionEventHandler(Object sender, IOPortConfigFunctionEventArgs e);
}
