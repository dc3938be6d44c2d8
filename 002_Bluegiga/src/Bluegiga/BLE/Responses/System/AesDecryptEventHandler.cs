/*
 * Handler signature for AesDecrypt responses: takes the raising object and an AesDecryptEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void AesDecryptEventHandler(Object sender, AesDecryptEventArgs e);
}
