/*
 * Handler signature for SetScanParameters responses: takes the raising object and a
 * SetScanParametersEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.GAP
{
    public delegate void SetScanParametersEventHandler(Object sender, SetScanParametersEventArgs e);
}
