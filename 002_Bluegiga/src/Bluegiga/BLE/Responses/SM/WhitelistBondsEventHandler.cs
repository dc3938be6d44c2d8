/*
 * Handler signature for WhitelistBonds responses: takes the raising object and a
 * WhitelistBondsEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.SM
{
    public delegate void WhitelistBondsEventHandler(Object sender, WhitelistBondsEventArgs e);
}
