/*
 * Handler signature for ScanResponse events: takes the raising object and a ScanResponseEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.GAP
{
    public delegate void ScanResponseEventHandler(Object sender, ScanResponseEventArgs e);
}
