/*
 * Handler signature for ReadByGroupType responses: takes the raising object and a
 * ReadByGroupTypeEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.ATTClient
{
    public delegate void ReadByGroupTypeEventHandler(Object sender, ReadByGroupTypeEventArgs e);
}
