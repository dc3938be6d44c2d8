/*
 * Handler signature for PrepareWrite responses: takes the raising object and a
 * PrepareWriteEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.ATTClient
{
    public delegate void PrepareWriteEventHandler(Object sender, PrepareWriteEventArgs e);
}
