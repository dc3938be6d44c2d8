// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI device firmware upgrade responses
// (class 9), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Responses/DFU.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Responses.DFU
{
    /// <summary>ble_rsp_dfu_reset (class 9, id 0).</summary>
    public class ResetEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_dfu_flash_set_address (class 9, id 1).</summary>
    public class FlashSetAddressEventArgs : EventArgs
    {
        public readonly ushort result;

        public FlashSetAddressEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_dfu_flash_upload (class 9, id 2).</summary>
    public class FlashUploadEventArgs : EventArgs
    {
        public readonly ushort result;

        public FlashUploadEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_dfu_flash_upload_finish (class 9, id 3).</summary>
    public class FlashUploadFinishEventArgs : EventArgs
    {
        public readonly ushort result;

        public FlashUploadFinishEventArgs(ushort result)
        {
            this.result = result;
        }
    }
}
