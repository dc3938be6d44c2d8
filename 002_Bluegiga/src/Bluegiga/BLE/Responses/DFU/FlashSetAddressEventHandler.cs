/*
 * Handler signature for FlashSetAddress responses: takes the raising object and a
 * FlashSetAddressEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.DFU
{
    public delegate void FlashSetAddressEventHandler(Object sender, FlashSetAddressEventArgs e);
}
