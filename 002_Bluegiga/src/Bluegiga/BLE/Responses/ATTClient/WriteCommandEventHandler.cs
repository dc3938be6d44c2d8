/*
 * Handler signature for WriteCommand responses: takes the raising object and a
 * WriteCommandEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.ATTClient
{
    public delegate void WriteCommandEventHandler(Object sender, WriteCommandEventArgs e);
}
