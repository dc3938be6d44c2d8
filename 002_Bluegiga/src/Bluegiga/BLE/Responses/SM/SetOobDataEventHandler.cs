/*
 * Handler signature for SetOobData responses: takes the raising object and a SetOobDataEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.SM
{
    public delegate void SetOobDataEventHandler(Object sender, SetOobDataEventArgs e);
}
