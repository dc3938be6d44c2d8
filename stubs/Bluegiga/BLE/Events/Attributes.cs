// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI attribute database events
// (class 2), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Events/Attributes.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Events.Attributes
{
    /// <summary>ble_evt_attributes_value (class 2, id 0).</summary>
    public class ValueEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly byte reason;
        public readonly ushort handle;
        public readonly ushort offset;
        public readonly byte[] value;

        public ValueEventArgs(byte connection, byte reason, ushort handle, ushort offset, byte[] value)
        {
            this.connection = connection;
            this.reason = reason;
            this.handle = handle;
            this.offset = offset;
            this.value = value;
        }
    }

    /// <summary>ble_evt_attributes_user_read_request (class 2, id 1).</summary>
    public class UserReadRequestEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort handle;
        public readonly ushort offset;
        public readonly byte maxsize;

        public UserReadRequestEventArgs(byte connection, ushort handle, ushort offset, byte maxsize)
        {
            this.connection = connection;
            this.handle = handle;
            this.offset = offset;
            this.maxsize = maxsize;
        }
    }

    /// <summary>ble_evt_attributes_status (class 2, id 2).</summary>
    public class StatusEventArgs : EventArgs
    {
        public readonly ushort handle;
        public readonly byte flags;

        public StatusEventArgs(ushort handle, byte flags)
        {
            this.handle = handle;
            this.flags = flags;
        }
    }
}
