/*
 * Handler signature for ModeChanged events: takes the raising object and a ModeChangedEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.GAP
{
    public delegate void ModeChangedEventHandler(Object sender, ModeChangedEventArgs e);
}
