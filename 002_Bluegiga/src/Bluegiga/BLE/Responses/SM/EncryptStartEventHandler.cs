/*
 * Handler signature for EncryptStart responses: takes the raising object and an
 * EncryptStartEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.SM
{
    public delegate void EncryptStartEventHandler(Object sender, EncryptStartEventArgs e);
}
