/*
 * Handler signature for ConnectDirect responses: takes the raising object and a
 * ConnectDirectEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.GAP
{
    public delegate void ConnectDirectEventHandler(Object sender, ConnectDirectEventArgs e);
}
