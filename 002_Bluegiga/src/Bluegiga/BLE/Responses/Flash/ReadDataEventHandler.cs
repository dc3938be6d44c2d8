/*
 * Handler signature for ReadData responses: takes the raising object and a ReadDataEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Flash
{
    public delegate void ReadDataEventHandler(Object sender, ReadDataEventArgs e);
}
