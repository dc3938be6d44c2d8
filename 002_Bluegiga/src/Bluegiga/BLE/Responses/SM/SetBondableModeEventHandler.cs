/*
 * Handler signature for SetBondableMode responses: takes the raising object and a
 * SetBondableModeEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.SM
{
    public delegate void SetBondableModeEventHandler(Object sender, SetBondableModeEventArgs e);
}
