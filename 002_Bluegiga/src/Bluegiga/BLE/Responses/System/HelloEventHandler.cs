/*
 * Handler signature for Hello responses: takes the raising object and a HelloEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void HelloEventHandler(Object sender, HelloEventArgs e);
}
