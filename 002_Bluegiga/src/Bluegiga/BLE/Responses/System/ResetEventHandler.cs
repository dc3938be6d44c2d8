/*
 * Handler signature for System Reset responses: takes the raising object and a ResetEventArgs from
 * this namespace.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void ResetEventHandler(Object sender, ResetEventArgs e);
}
