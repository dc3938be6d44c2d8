/*
 * Handler signature for FindInformation responses: takes the raising object and a
 * FindInformationEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.ATTClient
{
    public delegate void FindInformationEventHandler(Object sender, FindInformationEventArgs e);
}
