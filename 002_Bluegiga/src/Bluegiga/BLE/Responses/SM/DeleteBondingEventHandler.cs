/*
 * Handler signature for DeleteBonding responses: takes the raising object and a
 * DeleteBondingEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.SM
{
    public delegate void DeleteBondingEventHandler(Object sender, DeleteBondingEventArgs e);
}
