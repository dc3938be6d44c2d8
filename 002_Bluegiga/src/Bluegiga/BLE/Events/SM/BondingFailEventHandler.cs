/*
 * Handler signature for BondingFail events: takes the raising object and a BondingFailEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.SM
{
    public delegate void BondingFailEventHandler(Object sender, BondingFailEventArgs e);
}
