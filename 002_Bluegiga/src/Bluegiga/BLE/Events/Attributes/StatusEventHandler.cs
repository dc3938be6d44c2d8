/*
 * Handler signature for attribute Status events: takes the raising object and a StatusEventArgs
 * from this namespace.
 */
using System;

namespace Bluegiga.BLE.Events.Attributes
{
    public delegate void StatusEventHandler(Object sender, StatusEventArgs e);
}
