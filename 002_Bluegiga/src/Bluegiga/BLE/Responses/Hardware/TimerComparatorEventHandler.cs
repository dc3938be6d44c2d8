/*
 * Handler signature for TimerComparator responses: takes the raising object and a
 * TimerComparatorEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void TimerComparatorEventHandler(Object sender, TimerComparatorEventArgs e);
}
