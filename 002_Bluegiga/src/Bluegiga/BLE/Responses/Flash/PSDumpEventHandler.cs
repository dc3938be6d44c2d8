/*
 * Handler signature for PSDump responses: takes the raising object and a PSDumpEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Flash
{
    public delegate void PSDumpEventHandler(Object sender, PSDumpEventArgs e);
}
