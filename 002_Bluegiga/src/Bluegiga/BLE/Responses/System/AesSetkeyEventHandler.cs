/*
 * Handler signature for AesSetkey responses: takes the raising object and an AesSetkeyEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void AesSetkeyEventHandler(Object sender, AesSetkeyEventArgs e);
}
