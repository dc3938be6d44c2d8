/*
 * Handler signature for ADCRead responses: takes the raising object and an ADCReadEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void ADCReadEventHandler(Object sender, ADCReadEventArgs e);
}
