/*
 * Handler signature for RegRead responses: takes the raising object and a RegReadEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void RegReadEventHandler(Object sender, RegReadEventArgs e);
}
