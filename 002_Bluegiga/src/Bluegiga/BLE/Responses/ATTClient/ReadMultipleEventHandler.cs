/*
 * Handler signature for ReadMultiple responses: takes the raising object and a
 * ReadMultipleEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.ATTClient
{
    public delegate void ReadMultipleEventHandler(Object sender, ReadMultipleEventArgs e);
}
