/*
 * Handler signature for PasskeyEntry responses: takes the raising object and a
 * PasskeyEntryEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.SM
{
    public delegate void PasskeyEntryEventHandler(Object sender, PasskeyEntryEventArgs e);
}
