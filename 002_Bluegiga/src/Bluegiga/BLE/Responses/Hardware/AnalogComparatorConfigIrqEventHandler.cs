/*
 * Handler signature for AnalogComparatorConfigIrq responses: takes the raising object and an
 * AnalogComparatorConfigIrqEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void AnalogComparatorConfigIrqEventHandler(Object sender, AnalogComparatorConfigIrqEventArgs e);
}
