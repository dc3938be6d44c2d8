/*
 * Handler signature for DFU Reset responses: takes the raising object and a ResetEventArgs from
 * this namespace.
 */
using System;

namespace Bluegiga.BLE.Responses.DFU
{
    public delegate void ResetEventHandler(Object sender, ResetEventArgs e);
}
