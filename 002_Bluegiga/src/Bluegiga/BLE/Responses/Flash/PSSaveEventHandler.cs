/*
 * Handler signature for PSSave responses: takes the raising object and a PSSaveEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Flash
{
    public delegate void PSSaveEventHandler(Object sender, PSSaveEventArgs e);
}
