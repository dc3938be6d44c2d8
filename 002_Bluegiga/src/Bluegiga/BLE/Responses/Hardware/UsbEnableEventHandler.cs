/*
 * Handler signature for UsbEnable responses: takes the raising object and a UsbEnableEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void UsbEnableEventHandler(Object sender, UsbEnableEventArgs e);
}
