/*
 * Handler signature for ChannelMapSet responses: takes the raising object and a
 * ChannelMapSetEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Connection
{
    public delegate void ChannelMapSetEventHandler(Object sender, ChannelMapSetEventArgs e);
}
