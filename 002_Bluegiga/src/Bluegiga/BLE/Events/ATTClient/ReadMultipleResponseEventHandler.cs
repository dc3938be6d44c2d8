/*
 * Handler signature for ReadMultipleResponse events: takes the raising object and a
 * ReadMultipleResponseEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.ATTClient
{
    public delegate void ReadMultipleResponseEventHandler(Object sender, ReadMultipleResponseEventArgs e);
}
