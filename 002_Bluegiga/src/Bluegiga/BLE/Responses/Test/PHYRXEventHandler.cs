/*
 * Handler signature for PHYRX responses: takes the raising object and a PHYRXEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Test
{
    public delegate void PHYRXEventHandler(Object sender, PHYRXEventArgs e);
}
