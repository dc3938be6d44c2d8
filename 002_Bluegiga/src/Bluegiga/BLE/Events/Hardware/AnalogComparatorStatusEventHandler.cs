/*
 * Handler signature for AnalogComparatorStatus events: takes the raising object and an
 * AnalogComparatorStatusEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.Hardware
{
    public delegate void AnalogComparatorStatusEventHandler(Object sender, AnalogComparatorStatusEventArgs e);
}
