/*
 * Handler signature for ProcedureCompleted events: takes the raising object and a
 * ProcedureCompletedEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.ATTClient
{
    public delegate void ProcedureCompletedEventHandler(Object sender, ProcedureCompletedEventArgs e);
}
