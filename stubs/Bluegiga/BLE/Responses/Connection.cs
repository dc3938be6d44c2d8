// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI connection responses
// (class 3), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Responses/Connection.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Responses.Connection
{
    /// <summary>ble_rsp_connection_disconnect (class 3, id 0).</summary>
    public class DisconnectEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public DisconnectEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_connection_get_rssi (class 3, id 1).</summary>
    public class GetRssiEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly sbyte rssi;

        public GetRssiEventArgs(byte connection, sbyte rssi)
        {
            this.connection = connection;
            this.rssi = rssi;
        }
    }

    /// <summary>ble_rsp_connection_update (class 3, id 2).</summary>
    public class UpdateEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public UpdateEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_connection_version_update (class 3, id 3).</summary>
    public class VersionUpdateEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public VersionUpdateEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_connection_channel_map_get (class 3, id 4).</summary>
    public class ChannelMapGetEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly byte[] map;

        public ChannelMapGetEventArgs(byte connection, byte[] map)
        {
            this.connection = connection;
            this.map = map;
        }
    }

    /// <summary>ble_rsp_connection_channel_map_set (class 3, id 5).</summary>
    public class ChannelMapSetEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public ChannelMapSetEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_connection_features_get (class 3, id 6).</summary>
    public class FeaturesGetEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public FeaturesGetEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_connection_get_status (class 3, id 7).</summary>
    public class GetStatusEventArgs : EventArgs
    {
        public readonly byte connection;

        public GetStatusEventArgs(byte connection)
        {
            this.connection = connection;
        }
    }

    /// <summary>ble_rsp_connection_raw_tx (class 3, id 8).</summary>
    public class RawTXEventArgs : EventArgs
    {
        public readonly byte connection;

        public RawTXEventArgs(byte connection)
        {
            this.connection = connection;
        }
    }
}
