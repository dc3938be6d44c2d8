// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI system events
// (class 0), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Events/System.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Events.System
{
    /// <summary>ble_evt_system_boot (class 0, id 0).</summary>
    public class BootEventArgs : EventArgs
    {
        public readonly ushort major;
        public readonly ushort minor;
        public readonly ushort patch;
        public readonly ushort build;
        public readonly ushort ll_version;
        public readonly byte protocol_version;
        public readonly byte hw;

        public BootEventArgs(ushort major, ushort minor, ushort patch, ushort build, ushort ll_version, byte protocol_version, byte hw)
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

    /// <summary>ble_evt_system_debug (class 0, id 1).</summary>
    public class DebugEventArgs : EventArgs
    {
        public readonly byte[] data;

        public DebugEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

    /// <summary>ble_evt_system_endpoint_watermark_rx (class 0, id 2).</summary>
    public class EndpointWatermarkRXEventArgs : EventArgs
    {
        public readonly byte endpoint;
        public readonly byte data;

        public EndpointWatermarkRXEventArgs(byte endpoint, byte data)
        {
            this.endpoint = endpoint;
            this.data = data;
        }
    }

    /// <summary>ble_evt_system_endpoint_watermark_tx (class 0, id 3).</summary>
    public class EndpointWatermarkTXEventArgs : EventArgs
    {
        public readonly byte endpoint;
        public readonly byte data;

        public EndpointWatermarkTXEventArgs(byte endpoint, byte data)
        {
            this.endpoint = endpoint;
            this.data = data;
        }
    }

    /// <summary>ble_evt_system_script_failure (class 0, id 4).</summary>
    public class ScriptFailureEventArgs : EventArgs
    {
        public readonly ushort address;
        public readonly ushort reason;

        public ScriptFailureEventArgs(ushort address, ushort reason)
        {
            this.address = address;
            this.reason = reason;
        }
    }

    /// <summary>ble_evt_system_no_license_key (class 0, id 5).</summary>
    public class NoLicenseKeyEventArgs : EventArgs
    {
    }

    /// <summary>ble_evt_system_protocol_error (class 0, id 6).</summary>
    public class ProtocolErrorEventArgs : EventArgs
    {
        public readonly ushort reason;

        public ProtocolErrorEventArgs(ushort reason)
        {
            this.reason = reason;
        }
    }
}
