/*
 * Handler signature for PSDefrag responses: takes the raising object and a PSDefragEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Flash
{
    public delegate void PSDefragEventHandler(Object sender, PSDefragEventArgs e);
}
