/*
 * Handler signature for GetBonds responses: takes the raising object and a GetBondsEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.SM
{
    public delegate void GetBondsEventHandler(Object sender, GetBondsEventArgs e);
}
