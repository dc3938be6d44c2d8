/*
 * Handler signature for SetDirectedConnectableMode responses: takes the raising object and a
 * SetDirectedConnectableModeEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.GAP
{
    public delegate void SetDirectedConnectableModeEventHandler(Object sender, SetDirectedConnectableModeEventArgs e);
}
