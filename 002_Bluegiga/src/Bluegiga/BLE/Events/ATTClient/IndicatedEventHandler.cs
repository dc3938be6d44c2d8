/*
 * Handler signature for Indicated events: takes the raising object and an IndicatedEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.ATTClient
{
    public delegate void IndicatedEventHandler(Object sender, IndicatedEventArgs e);
}
