/*
 * Handler signature for FindByTypeValue responses: takes the raising object and a
 * FindByTypeValueEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.ATTClient
{
    public delegate void FindByTypeValueEventHandler(Object sender, FindByTypeValueEventArgs e);
}
