/*
 * Handler signature for SMPData events: takes the raising object and an SMPDataEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.SM
{
    public delegate void SMPDataEventHandler(Object sender, SMPDataEventArgs e);
}
