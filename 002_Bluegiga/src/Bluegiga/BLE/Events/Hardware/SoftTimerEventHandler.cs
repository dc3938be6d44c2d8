/*
 * Handler signature for SoftTimer events: takes the raising object and a SoftTimerEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.Hardware
{
    public delegate void SoftTimerEventHandler(Object sender, SoftTimerEventArgs e);
}
