/*
 * Handler signature for UserWriteResponse responses: takes the raising object and a
 * UserWriteResponseEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Attributes
{
    public delegate void UserWriteResponseEventHandler(Object sender, UserWriteResponseEventArgs e);
}
