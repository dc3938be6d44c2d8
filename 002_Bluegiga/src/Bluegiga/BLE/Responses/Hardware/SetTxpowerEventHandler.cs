/*
 * Handler signature for SetTxpower responses: takes the raising object and a SetTxpowerEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void SetTxpowerEventHandler(Object sender, SetTxpowerEventArgs e);
}
