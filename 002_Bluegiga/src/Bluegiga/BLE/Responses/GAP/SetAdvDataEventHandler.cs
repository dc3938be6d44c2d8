/*
 * Handler signature for SetAdvData responses: takes the raising object and a SetAdvDataEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.GAP
{
    public delegate void SetAdvDataEventHandler(Object sender, SetAdvDataEventArgs e);
}
