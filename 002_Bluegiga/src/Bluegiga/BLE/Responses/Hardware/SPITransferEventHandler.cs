/*
 * Handler signature for SPITransfer responses: takes the raising object and an
 * SPITransferEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    public delegate void SPITransferEventHandler(Object sender, SPITransferEventArgs e);
}
