/*
 * Handler signature for ReadType responses: takes the raising object and a ReadTypeEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Attributes
{
    public delegate void ReadTypeEventHandler(Object sender, ReadTypeEventArgs e);
}
