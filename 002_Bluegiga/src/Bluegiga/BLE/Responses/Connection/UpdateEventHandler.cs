/*
 * Handler signature for Update responses: takes the raising object and an UpdateEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Connection
{
    public delegate void UpdateEventHandler(Object sender, UpdateEventArgs e);
}
