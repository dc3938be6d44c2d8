/*
 * Handler signature for AesEncrypt responses: takes the raising object and an AesEncryptEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public delegate void AesEncryptEventHandler(Object sender, AesEncryptEventArgs e);
}
