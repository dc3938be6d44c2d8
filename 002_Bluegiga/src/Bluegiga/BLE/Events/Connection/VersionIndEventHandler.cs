/*
 * Handler signature for VersionInd events: takes the raising object and a VersionIndEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.Connection
{
    public delegate void VersionIndEventHandler(Object sender, VersionIndEventArgs e);
}
