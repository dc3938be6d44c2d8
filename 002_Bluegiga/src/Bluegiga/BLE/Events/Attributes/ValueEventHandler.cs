/*
 * Handler signature for Value events: takes the raising object and a ValueEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.Attributes
{
    public delegate void ValueEventHandler(Object sender, ValueEventArgs e);
}
