/*
 * Handler signature for UserReadResponse responses: takes the raising object and a
 * UserReadResponseEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Attributes
{
    public delegate void UserReadResponseEventHandler(Object sender, UserReadResponseEventArgs e);
}
