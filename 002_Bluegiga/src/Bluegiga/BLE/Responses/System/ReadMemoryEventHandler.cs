/*
 * Handler signature for ReadMemory responses: takes the raising object and a ReadMemoryEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void ReadMemoryEventHandler(Object sender, ReadMemoryEventArgs e);
}
