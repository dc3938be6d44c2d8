/*
 * Handler signature for SetPrivacyFlags responses: takes the raising object and a
 * SetPrivacyFlagsEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.GAP
{
    public delegate void SetPrivacyFlagsEventHandler(Object sender, SetPrivacyFlagsEventArgs e);
}
