/*
 * Handler signature for AttributeValue events: takes the raising object and an
 * AttributeValueEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.ATTClient
{
    public delegate void AttributeValueEventHandler(Object sender, AttributeValueEventArgs e);
}
