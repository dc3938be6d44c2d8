/*
 * Handler signature for IOPortConfigPull responses: takes the raising object and an
 * IOPortConfigPullEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void IOPortConfigPullEventHandler(Object sender, IOPortConfigPullEventArgs e);
}
