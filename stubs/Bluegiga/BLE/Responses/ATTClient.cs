// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI attribute client responses
// (class 4), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Responses/ATTClient.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Responses.ATTClient
{
    /// <summary>ble_rsp_attclient_find_by_type_value (class 4, id 0).</summary>
    public class FindByTypeValueEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public FindByTypeValueEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_attclient_read_by_group_type (class 4, id 1).</summary>
    public class ReadByGroupTypeEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public ReadByGroupTypeEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_attclient_read_by_type (class 4, id 2).</summary>
    public class ReadByTypeEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public ReadByTypeEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_attclient_find_information (class 4, id 3).</summary>
    public class FindInformationEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public FindInformationEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_attclient_read_by_handle (class 4, id 4).</summary>
    public class ReadByHandleEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public ReadByHandleEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_attclient_attribute_write (class 4, id 5).</summary>
    public class AttributeWriteEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public AttributeWriteEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_attclient_write_command (class 4, id 6).</summary>
    public class WriteCommandEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public WriteCommandEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_attclient_indicate_confirm (class 4, id 7).</summary>
    public class IndicateConfirmEventArgs : EventArgs
    {
        public readonly ushort result;

        public IndicateConfirmEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_attclient_read_long (class 4, id 8).</summary>
    public class ReadLongEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public ReadLongEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_attclient_prepare_write (class 4, id 9).</summary>
    public class PrepareWriteEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public PrepareWriteEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_attclient_execute_write (class 4, id 10).</summary>
    public class ExecuteWriteEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public ExecuteWriteEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_attclient_read_multiple (class 4, id 11).</summary>
    public class ReadMultipleEventArgs : EventArgs
    {
        public readonly byte connection;
        public readonly ushort result;

        public ReadMultipleEventArgs(byte connection, ushort result)
        {
            this.connection = connection;
            this.result = result;
        }
    }
}
