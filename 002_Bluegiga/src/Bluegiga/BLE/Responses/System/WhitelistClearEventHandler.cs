/*
 * Handler signature for WhitelistClear responses: takes the raising object and a
 * WhitelistClearEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void WhitelistClearEventHandler(Object sender, WhitelistClearEventArgs e);
}
