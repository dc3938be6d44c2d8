/*
 * Handler signature for WhitelistRemove responses: takes the raising object and a
 * WhitelistRemoveEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void WhitelistRemoveEventHandler(Object sender, WhitelistRemoveEventArgs e);
}
