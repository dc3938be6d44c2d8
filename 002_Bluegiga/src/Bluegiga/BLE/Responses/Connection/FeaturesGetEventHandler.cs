/*
 * Handler signature for FeaturesGet responses: takes the raising object and a
 * FeaturesGetEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Connection
{
    public delegate void FeaturesGetEventHandler(Object sender, FeaturesGetEventArgs e);
}
