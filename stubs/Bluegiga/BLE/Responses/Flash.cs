// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI persistent store responses
// (class 1), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Responses/Flash.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Responses.Flash
{
    /// <summary>ble_rsp_flash_ps_defrag (class 1, id 0).</summary>
    public class PSDefragEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_flash_ps_dump (class 1, id 1).</summary>
    public class PSDumpEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_flash_ps_erase_all (class 1, id 2).</summary>
    public class PSEraseAllEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_flash_ps_save (class 1, id 3).</summary>
    public class PSSaveEventArgs : EventArgs
    {
        public readonly ushort result;

        public PSSaveEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_flash_ps_load (class 1, id 4).</summary>
    public class PSLoadEventArgs : EventArgs
    {
        public readonly ushort result;
        public readonly byte[] value;

        public PSLoadEventArgs(ushort result, byte[] value)
        {
            this.result = result;
            this.value = value;
        }
    }

    /// <summary>ble_rsp_flash_ps_erase (class 1, id 5).</summary>
    public class PSEraseEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_flash_erase_page (class 1, id 6).</summary>
    public class ErasePageEventArgs : EventArgs
    {
        public readonly ushort result;

        public ErasePageEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_flash_write_data (class 1, id 7).</summary>
    public class WriteDataEventArgs : EventArgs
    {
        public readonly ushort result;

        public WriteDataEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_flash_read_data (class 1, id 8).</summary>
    public class ReadDataEventArgs : EventArgs
    {
        public readonly byte[] data;

        public ReadDataEventArgs(byte[] data)
        {
            this.data = data;
        }
    }
}
