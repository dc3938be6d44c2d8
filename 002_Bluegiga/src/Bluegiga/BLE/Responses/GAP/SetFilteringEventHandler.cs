/*
 * Handler signature for SetFiltering responses: takes the raising object and a
 * SetFilteringEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.GAP
{
    public delegate void SetFilteringEventHandler(Object sender, SetFilteringEventArgs e);
}
