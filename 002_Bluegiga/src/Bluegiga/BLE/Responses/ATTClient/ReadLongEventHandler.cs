/*
 * Handler signature for ReadLong responses: takes the raising object and a ReadLongEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.ATTClient
{
    public delegate void ReadLongEventHandler(Object sender, ReadLongEventArgs e);
}
