/*
 * Handler signature for PHYTX responses: takes the raising object and a PHYTXEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Test
{
    public delegate void PHYTXEventHandler(Object sender, PHYTXEventArgs e);
}
