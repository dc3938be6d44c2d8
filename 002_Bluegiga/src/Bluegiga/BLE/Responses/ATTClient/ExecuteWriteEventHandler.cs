/*
 * Handler signature for ExecuteWrite responses: takes the raising object and an
 * ExecuteWriteEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.ATTClient
{
    public delegate void ExecuteWriteEventHandler(Object sender, ExecuteWriteEventArgs e);
}
