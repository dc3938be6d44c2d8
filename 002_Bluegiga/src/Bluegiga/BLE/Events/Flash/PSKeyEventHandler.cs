/*
 * Handler signature for PSKey events: takes the raising object and a PSKeyEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.Flash
{
    public delegate void PSKeyEventHandler(Object sender, PSKeyEventArgs e);
}
