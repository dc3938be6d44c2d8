// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI connection events
// (class 3), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Events/Connection.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Events.Connection
{
    /// <summary>ble_evt_connection_status (class 3, id 0).</summary>
    public class StatusEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly byte flags;
        public readonly byte[] address;
        public readonly byte address_type;
        public readonly ushort conn_interval;
        public readonly ushort timeout;
        public readonly ushort latency;
        public readonly byte bonding;

        public StatusEventArgs(byte connection, byte flags, byte[] address, byte address_type, ushort conn_interval, ushort timeout, ushort latency, byte bonding)
        {
            this.connection = connection;
            this.flags = flags;
            this.address = address;
            this.address_type = address_type;
            this.conn_interval = conn_interval;
            this.timeout = timeout;
            this.latency = latency;
            this.bonding = bonding;
        }
    }

    /// <summary>ble_evt_connection_version_ind (class 3, id 1).</summary>
    public class VersionIndEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly byte vers_nr;
        public readonly ushort comp_id;
        public readonly ushort sub_vers_nr;

        public VersionIndEventArgs(byte connection, byte vers_nr, ushort comp_id, ushort sub_vers_nr)
        {
            this.connection = connection;
            this.vers_nr = vers_nr;
            this.comp_id = comp_id;
            this.sub_vers_nr = sub_vers_nr;
        }
    }

    /// <summary>ble_evt_connection_feature_ind (class 3, id 2).</summary>
    public class FeatureIndEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly byte[] features;

        public FeatureIndEventArgs(byte connection, byte[] features)
        {
            this.connection = connection;
            this.features = features;
        }
    }

    /// <summary>ble_evt_connection_raw_rx (class 3, id 3).</summary>
    public class RawRXEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly byte[] data;

        public RawRXEventArgs(byte connection, byte[] data)
        {
            this.connection = connection;
            this.data = data;
        }
    }

    /// <summary>ble_evt_connection_disconnected (class 3, id 4).</summary>
    public class DisconnectedEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort reason;

        public DisconnectedEventArgs(byte connection, ushort reason)
        {
            this.connection = connection;
            this.reason = reason;
        }
    }
}
