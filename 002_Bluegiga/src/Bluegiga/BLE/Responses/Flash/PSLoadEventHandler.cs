/*
 * Handler signature for PSLoad responses: takes the raising object and a PSLoadEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Flash
{
    public delegate void PSLoadEventHandler(Object sender, PSLoadEventArgs e);
}
