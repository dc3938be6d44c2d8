/*
 * Handler signature for ErasePage responses: takes the raising object and an ErasePageEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Flash
{
    public delegate void ErasePageEventHandler(Object sender, ErasePageEventArgs e);
}
