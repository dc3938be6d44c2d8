/*
 * Handler signature for Discover responses: takes the raising object and a DiscoverEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.GAP
{
    public delegate void DiscoverEventHandler(Object sender, DiscoverEventArgs e);
}
