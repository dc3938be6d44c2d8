/*
 * Handler signature for SetParameters responses: takes the raising object and a
 * SetParametersEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.SM
{
    public delegate void SetParametersEventHandler(Object sender, SetParametersEventArgs e);
}
