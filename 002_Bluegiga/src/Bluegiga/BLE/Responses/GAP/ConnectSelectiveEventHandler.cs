/*
 * Handler signature for ConnectSelective responses: takes the raising object and a
 * ConnectSelectiveEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.GAP
{
    public delegate void ConnectSelectiveEventHandler(Object sender, ConnectSelectiveEventArgs e);
}
