/*
 * Handler signature for ADCResult events: takes the raising object and an ADCResultEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.Hardware
{
    public delegate void ADCResultEventHandler(Object sender, ADCResultEventArgs e);
}
