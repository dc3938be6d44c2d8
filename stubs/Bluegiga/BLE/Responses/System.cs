// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI system responses
// (class 0), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Responses/System
// (the Aes* ones are in the vendored BLEstack.cs).
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Responses.System
{
    /// <summary>ble_rsp_system_reset (class 0, id 0).</summary>
    public class ResetEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_system_hello (class 0, id 1).</summary>
    public class HelloEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_system_address_get (class 0, id 2).</summary>
    public class AddressGetEventArgs : EventArgs
    {
        public readonly byte[] address;

        public AddressGetEventArgs(byte[] address)
        {
            this.address = address;
        }
    }

    /// <summary>ble_rsp_system_reg_write (class 0, id 3).</summary>
    public class RegWriteEventArgs : EventArgs
    {
        public readonly ushort result;

        public RegWriteEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_system_reg_read (class 0, id 4).</summary>
    public class RegReadEventArgs : EventArgs
    {
        public readonly ushort address;
        public readonly byte value;

        public RegReadEventArgs(ushort address, byte value)
        {
            this.address = address;
            this.value = value;
        }
    }

    /// <summary>ble_rsp_system_get_counters (class 0, id 5).</summary>
    public class GetCountersEventArgs : EventArgs
    {
        public readonly byte txok;
        public readonly byte txretry;
        public readonly byte rxok;
        public readonly byte rxfail;
        public readonly byte mbuf;

        public GetCountersEventArgs(byte txok, byte txretry, byte rxok, byte rxfail, byte mbuf)
        {
            this.txok = txok;
            this.txretry = txretry;
            this.rxok = rxok;
            this.rxfail = rxfail;
            this.mbuf = mbuf;
        }
    }

    /// <summary>ble_rsp_system_get_connections (class 0, id 6).</summary>
    public class GetConnectionsEventArgs : EventArgs
    {
        public readonly byte maxconn;

        public GetConnectionsEventArgs(byte maxconn)
        {
            this.maxconn = maxconn;
        }
    }

    /// <summary>ble_rsp_system_read_memory (class 0, id 7).</summary>
    public class ReadMemoryEventArgs : EventArgs
    {
        public readonly uint address;
        public readonly byte[] data;

        public ReadMemoryEventArgs(uint address, byte[] data)
        {
            this.address = address;
            this.data = data;
        }
    }

    /// <summary>ble_rsp_system_get_info (class 0, id 8).</summary>
    public class GetInfoEventArgs : EventArgs
    {
        public readonly ushort major;
        public readonly ushort minor;
        public readonly ushort patch;
        public readonly ushort build;
        public readonly ushort ll_version;
        public readonly byte protocol_version;
        public readonly byte hw;

        public GetInfoEventArgs(ushort major, ushort minor, ushort patch, ushort build, ushort ll_version, byte protocol_version, byte hw)
        {
            this.major = major;
            this.minor = minor;
            this.patch = patch;
            this.build = build;
            this.ll_version = ll_version;
            this.protocol_version = protocol_version;
            this.hw = hw;
        }
    }

    /// <summary>ble_rsp_system_endpoint_tx (class 0, id 9).</summary>
    public class EndpointTXEventArgs : EventArgs
    {
        public readonly ushort result;

        public EndpointTXEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_system_whitelist_append (class 0, id 10).</summary>
    public class WhitelistAppendEventArgs : EventArgs
    {
        public readonly ushort result;

        public WhitelistAppendEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_system_whitelist_remove (class 0, id 11).</summary>
    public class WhitelistRemoveEventArgs : EventArgs
    {
        public readonly ushort result;

        public WhitelistRemoveEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_system_whitelist_clear (class 0, id 12).</summary>
    public class WhitelistClearEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_system_endpoint_rx (class 0, id 13).</summary>
    public class EndpointRXEventArgs : EventArgs
    {
        public readonly ushort result;
        public readonly byte[] data;

        public EndpointRXEventArgs(ushort result, byte[] data)
        {
            this.result = result;
            this.data = data;
        }
    }

    /// <summary>ble_rsp_system_endpoint_set_watermarks (class 0, id 14).</summary>
    public class EndpointSetWatermarksEventArgs : EventArgs
    {
        public readonly ushort result;

        public EndpointSetWatermarksEventArgs(ushort result)
        {
            this.result = result;
        }
    }
}
