/*
 * Handler signature for SetSoftTimer responses: takes the raising object and a
 * SetSoftTimerEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void SetSoftTimerEventHandler(Object sender, SetSoftTimerEventArgs e);
}
