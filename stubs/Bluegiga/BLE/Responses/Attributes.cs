// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI attribute database responses
// (class 2), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Responses/Attributes.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Responses.Attributes
{
    /// <summary>ble_rsp_attributes_write (class 2, id 0).</summary>
    public class WriteEventArgs : EventArgs
    {
        public readonly ushort result;

        public WriteEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_attributes_read (class 2, id 1).</summary>
    public class ReadEventArgs : EventArgs
    {
        public readonly ushort handle;
        public readonly ushort offset;
        public readonly ushort result;
        public readonly byte[] value;

        public ReadEventArgs(ushort handle, ushort offset, ushort result, byte[] value)
        {
            this.handle = handle;
            this.offset = offset;
            this.result = result;
            this.value = value;
        }
    }

    /// <summary>ble_rsp_attributes_read_type (class 2, id 2).</summary>
    public class ReadTypeEventArgs : EventArgs
    {
        public readonly ushort handle;
        public readonly ushort result;
        public readonly byte[] value;

        public ReadTypeEventArgs(ushort handle, ushort result, byte[] value)
        {
            this.handle = handle;
            this.result = result;
            this.value = value;
        }
    }

    /// <summary>ble_rsp_attributes_user_read_response (class 2, id 3).</summary>
    public class UserReadResponseEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_attributes_user_write_response (class 2, id 4).</summary>
    public class UserWriteResponseEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_attributes_send (class 2, id 5).</summary>
    public class SendEventArgs : EventArgs
    {
        public readonly ushort result;

        public SendEventArgs(ushort result)
        {
            this.result = result;
        }
    }
}
