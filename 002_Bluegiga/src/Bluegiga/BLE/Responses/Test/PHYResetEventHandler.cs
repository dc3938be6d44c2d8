/*
 * Handler signature for PHYReset responses: takes the raising object and a PHYResetEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Test
{
    public delegate void PHYResetEventHandler(Object sender, PHYResetEventArgs e);
}
