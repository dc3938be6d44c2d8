/*
 * Handler signature for SetMode responses: takes the raising object and a SetModeEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.GAP
{
    public delegate void SetModeEventHandler(Object sender, SetModeEventArgs e);
}
