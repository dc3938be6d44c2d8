/*
 * Handler signature for IndicateConfirm responses: takes the raising object and an
 * IndicateConfirmEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.ATTClient
{
    public delegate void IndicateConfirmEventHandler(Object sender, IndicateConfirmEventArgs e);
}
