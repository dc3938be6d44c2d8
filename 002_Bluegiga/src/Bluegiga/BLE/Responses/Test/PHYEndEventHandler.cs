/*
 * Handler signature for PHYEnd responses: takes the raising object and a PHYEndEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Test
{
    public delegate void PHYEndEventHandler(Object sender, PHYEndEventArgs e);
}
