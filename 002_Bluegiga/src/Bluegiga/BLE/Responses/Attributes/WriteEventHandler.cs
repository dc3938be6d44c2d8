/*
 * Handler signature for attribute Write responses: takes the raising object and a WriteEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Attributes
{
    public delegate void WriteEventHandler(Object sender, WriteEventArgs e);
}
