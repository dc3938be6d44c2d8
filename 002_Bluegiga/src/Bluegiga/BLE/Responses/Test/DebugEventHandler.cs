/*
 * Handler signature for Test Debug responses: takes the raising object and a DebugEventArgs from
 * this namespace.
 */
using System;

namespace Bluegiga.BLE.Responses.Test
{
    public delegate void DebugEventHandler(Object sender, DebugEventArgs e);
}
