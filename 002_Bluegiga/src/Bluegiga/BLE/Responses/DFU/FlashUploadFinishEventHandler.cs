/*
 * Handler signature for FlashUploadFinish responses: takes the raising object and a
 * FlashUploadFinishEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.DFU
{
    public delegate void FlashUploadFinishEventHandler(Object sender, FlashUploadFinishEventArgs e);
}
