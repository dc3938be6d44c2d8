/*
 * Handler signature for BondStatus events: takes the raising object and a BondStatusEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.SM
{
    public delegate void BondStatusEventHandler(Object sender, BondStatusEventArgs e);
}
