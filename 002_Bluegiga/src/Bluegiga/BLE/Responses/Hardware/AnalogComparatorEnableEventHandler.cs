/*
 * Handler signature for AnalogComparatorEnable responses: takes the raising object and an
 * AnalogComparatorEnableEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void AnalogComparatorEnableEventHandler(Object sender, AnalogComparatorEnableEventArgs e);
}
