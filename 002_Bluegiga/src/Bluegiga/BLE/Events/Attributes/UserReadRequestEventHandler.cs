/*
 * Handler signature for UserReadRequest events: takes the raising object and a
 * UserReadRequestEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.Attributes
{
    public delegate void UserReadRequestEventHandler(Object sender, UserReadRequestEventArgs e);
}
