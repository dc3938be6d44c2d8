/*
 * Handler signature for RegWrite responses: takes the raising object and a RegWriteEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void RegWriteEventHandler(Object sender, RegWriteEventArgs e);
}
