/*
 * Handler signature for GroupFound events: takes the raising object and a GroupFoundEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.ATTClient
{
    public delegate void GroupFoundEventHandler(Object sender, GroupFoundEventArgs e);
}
