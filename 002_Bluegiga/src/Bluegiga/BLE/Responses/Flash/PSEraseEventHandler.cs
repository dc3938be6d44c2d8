/*
 * Handler signature for PSErase responses: takes the raising object and a PSEraseEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Flash
{
    public delegate void PSEraseEventHandler(Object sender, PSEraseEventArgs e);
}
