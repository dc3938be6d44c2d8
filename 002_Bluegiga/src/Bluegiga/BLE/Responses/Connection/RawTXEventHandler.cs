/*
 * Handler signature for RawTX responses: takes the raising object and a RawTXEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Connection
{
    public delegate void RawTXEventHandler(Object sender, RawTXEventArgs e);
}
