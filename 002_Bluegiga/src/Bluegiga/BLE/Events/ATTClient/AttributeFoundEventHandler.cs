/*
 * Handler signature for AttributeFound events: takes the raising object and an
 * AttributeFoundEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.ATTClient
{
    public delegate void AttributeFoundEventHandler(Object sender, AttributeFoundEventArgs e);
}
