/*
 * Handler signature for ChannelMapGet responses: takes the raising object and a
 * ChannelMapGetEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Connection
{
    public delegate void ChannelMapGetEventHandler(Object sender, ChannelMapGetEventArgs e);
}
