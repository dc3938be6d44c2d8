/*
 * Handler signature for ReadByType responses: takes the raising object and a ReadByTypeEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.ATTClient
{
    public delegate void ReadByTypeEventHandler(Object sender, ReadByTypeEventArgs e);
}
