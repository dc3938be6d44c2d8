/*
 * Handler signature for PasskeyDisplay events: takes the raising object and a
 * PasskeyDisplayEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.SM
{
    public delegate void PasskeyDisplayEventHandler(Object sender, PasskeyDisplayEventArgs e);
}
