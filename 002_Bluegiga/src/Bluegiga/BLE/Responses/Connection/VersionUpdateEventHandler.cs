/*
 * Handler signature for VersionUpdate responses: takes the raising object and a
 * VersionUpdateEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Connection
{
    public delegate void VersionUpdateEventHandler(Object sender, VersionUpdateEventArgs e);
}
