/*
 * Handler signature for WriteData responses: takes the raising object and a WriteDataEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Flash
{
    public delegate void WriteDataEventHandler(Object sender, WriteDataEventArgs e);
}
