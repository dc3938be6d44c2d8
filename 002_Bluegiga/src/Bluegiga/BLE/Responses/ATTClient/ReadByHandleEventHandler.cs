/*
 * Handler signature for ReadByHandle responses: takes the raising object and a
 * ReadByHandleEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.ATTClient
{
    public delegate void ReadByHandleEventHandler(Object sender, ReadByHandleEventArgs e);
}
