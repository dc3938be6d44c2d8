/*
 * Handler signature for ScriptFailure events: takes the raising object and a
 * ScriptFailureEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.System
{
    public delegate void ScriptFailureEventHandler(Object sender, ScriptFailureEventArgs e);
}
