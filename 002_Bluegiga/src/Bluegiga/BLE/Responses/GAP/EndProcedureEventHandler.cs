/*
 * Handler signature for EndProcedure responses: takes the raising object and an
 * EndProcedureEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.GAP
{
    public delegate void EndProcedureEventHandler(Object sender, EndProcedureEventArgs e);
}
