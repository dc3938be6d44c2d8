/*
 * Handler signature for FindInformationFound events: takes the raising object and a
 * FindInformationFoundEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.ATTClient
{
    public delegate void FindInformationFoundEventHandler(Object sender, FindInformationFoundEventArgs e);
}
