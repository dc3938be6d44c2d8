/*
 * Handler signature for AnalogComparatorRead responses: takes the raising object and an
 * AnalogComparatorReadEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void AnalogComparatorReadEventHandler(Object sender, AnalogComparatorReadEventArgs e);
}
