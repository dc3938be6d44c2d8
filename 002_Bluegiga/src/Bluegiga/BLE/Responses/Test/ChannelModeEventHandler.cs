/*
 * Handler signature for ChannelMode responses: takes the raising object and a
 * ChannelModeEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Test
{
    public delegate void ChannelModeEventHandler(Object sender, ChannelModeEventArgs e);
}
