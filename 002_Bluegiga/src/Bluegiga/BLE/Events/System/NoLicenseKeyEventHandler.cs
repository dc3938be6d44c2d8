/*
 * Handler signature for NoLicenseKey events: takes the raising object and a NoLicenseKeyEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.System
{
    public delegate void NoLicenseKeyEventHandler(Object sender, NoLicenseKeyEventArgs e);
}
