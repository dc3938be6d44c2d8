/*
 * Handler signature for PSEraseAll responses: takes the raising object and a PSEraseAllEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Flash
{
    public delegate void PSEraseAllEventHandler(Object sender, PSEraseAllEventArgs e);
}
