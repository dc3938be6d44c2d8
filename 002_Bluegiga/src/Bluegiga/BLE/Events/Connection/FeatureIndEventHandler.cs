/*
 * Handler signature for FeatureInd events: takes the raising object and a FeatureIndEventArgs.
 */
using System;

namespace Bluegiga.BLE.Events.Connection
{
    public delegate void FeatureIndEventHandler(Object sender, FeatureIndEventArgs e);
}
