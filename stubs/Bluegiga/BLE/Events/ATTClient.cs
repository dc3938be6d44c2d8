// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI attribute client events
// (class 4), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Events/ATTClient.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Events.ATTClient
{
    /// <summary>ble_evt_attclient_indicated (class 4, id 0).</summary>
    public class IndicatedEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort attrhandle;

        public IndicatedEventArgs(byte connection, ushort attrhandle)
        {
            this.connection = connection;
            this.attrhandle = attrhandle;
        }
    }

    /// <summary>ble_evt_attclient_procedure_completed (class 4, id 1).</summary>
    public class ProcedureCompletedEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;
        public readonly ushort chrhandle;

        public ProcedureCompletedEventArgs(byte connection, ushort result, ushort chrhandle)
        {
            this.connection = connection;
            this.result = result;
            this.chrhandle = chrhandle;
        }
    }

    /// <summary>ble_evt_attclient_group_found (class 4, id 2).</summary>
    public class GroupFoundEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort start;
        public readonly ushort end;
        public readonly byte[] uuid;

        public GroupFoundEventArgs(byte connection, ushort start, ushort end, byte[] uuid)
        {
            this.connection = connection;
            this.start = start;
            this.end = end;
            this.uuid = uuid;
        }
    }

    /// <summary>ble_evt_attclient_attribute_found (class 4, id 3).</summary>
    public class AttributeFoundEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort chrdecl;
        public readonly ushort value;
        public readonly byte properties;
        public readonly byte[] uuid;

        public AttributeFoundEventArgs(byte connection, ushort chrdecl, ushort value, byte properties, byte[] uuid)
        {
            this.connection = connection;
            this.chrdecl = chrdecl;
            this.value = value;
            this.properties = properties;
            this.uuid = uuid;
        }
    }

    /// <summary>ble_evt_attclient_find_information_found (class 4, id 4).</summary>
    public class FindInformationFoundEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort chrhandle;
        public readonly byte[] uuid;

        public FindInformationFoundEventArgs(byte connection, ushort chrhandle, byte[] uuid)
        {
            this.connection = connection;
            this.chrhandle = chrhandle;
            this.uuid = uuid;
        }
    }

    /// <summary>ble_evt_attclient_attribute_value (class 4, id 5).</summary>
    public class AttributeValueEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort atthandle;
        public readonly byte type;
        public readonly byte[] value;

        public AttributeValueEventArgs(byte connection, ushort atthandle, byte type, byte[] value)
        {
            this.connection = connection;
            this.atthandle = atthandle;
            this.type = type;
            this.value = value;
        }
    }

    /// <summary>ble_evt_attclient_read_multiple_response (class 4, id 6).</summary>
    public class ReadMultipleResponseEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly byte[] handles;

        public ReadMultipleResponseEventArgs(byte connection, byte[] handles)
        {
            this.connection = connection;
            this.handles = handles;
        }
    }
}
