/*
 * Handler signature for attribute Read responses: takes the raising object and a ReadEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Attributes
{
    public delegate void ReadEventHandler(Object sender, ReadEventArgs e);
}
