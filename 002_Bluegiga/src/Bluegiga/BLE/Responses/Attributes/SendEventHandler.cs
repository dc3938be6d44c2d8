/*
 * Handler signature for Send responses: takes the raising object and a SendEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Attributes
{
    public delegate void SendEventHandler(Object sender, SendEventArgs e);
}
