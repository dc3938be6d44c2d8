/*
 * Handler signature for WhitelistAppend responses: takes the raising object and a
 * WhitelistAppendEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void WhitelistAppendEventHandler(Object sender, WhitelistAppendEventArgs e);
}
