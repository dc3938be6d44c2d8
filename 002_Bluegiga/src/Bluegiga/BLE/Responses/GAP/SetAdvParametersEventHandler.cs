/*
 * Handler signature for SetAdvParameters responses: takes the raising object and a
 * SetAdvParametersEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.GAP
{
    public delegate void SetAdvParametersEventHandler(Object sender, SetAdvParametersEventArgs e);
}
