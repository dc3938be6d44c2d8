/*
 * Handler signature for FlashUpload responses: takes the raising object and a
 * FlashUploadEventArgs.
 */
using System;

namespace Bluegiga.BLE.Responses.DFU
{
    public delegate void FlashUploadEventHandler(Object sender, FlashUploadEventArgs e);
}
