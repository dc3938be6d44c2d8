/*
 * Handler signature for PasskeyRequest events: takes the raising object and a
 * PasskeyRequestEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.SM
{
    public delegate void PasskeyRequestEventHandler(Object sender, PasskeyRequestEventArgs e);
}
