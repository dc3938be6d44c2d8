/*
 * Handler signature for AttributeWrite responses: takes the raising object and an
 * AttributeWriteEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.ATTClient
{
    public delegate void AttributeWriteEventHandler(Object sender, AttributeWriteEventArgs e);
}
