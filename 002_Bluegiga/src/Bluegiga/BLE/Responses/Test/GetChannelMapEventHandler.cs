/*
 * Handler signature for GetChannelMap responses: takes the raising object and a
 * GetChannelMapEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Test
{
    public delegate void GetChannelMapEventHandler(Object sender, GetChannelMapEventArgs e);
}
