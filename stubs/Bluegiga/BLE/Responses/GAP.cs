// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI generic access profile responses
// (class 6), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Responses/GAP.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Responses.GAP
{
    /// <summary>ble_rsp_gap_set_privacy_flags (class 6, id 0).</summary>
    public class SetPrivacyFlagsEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_gap_set_mode (class 6, id 1).</summary>
    public class SetModeEventArgs : EventArgs
    {
        public readonly ushort result;

        public SetModeEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_gap_discover (class 6, id 2).</summary>
    public class DiscoverEventArgs : EventArgs
    {
        public readonly ushort result;

        public DiscoverEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_gap_connect_direct (class 6, id 3).</summary>
    public class ConnectDirectEventArgs : EventArgs
    {
        public readonly ushort result;
        public readonly byte connection_handle;

        public ConnectDirectEventArgs(ushort result, byte connection_handle)
        {
            this.result = result;
            this.connection_handle = connection_handle;
        }
    }

    /// <summary>ble_rsp_gap_end_procedure (class 6, id 4).</summary>
    public class EndProcedureEventArgs : EventArgs
    {
        public readonly ushort result;

        public EndProcedureEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_gap_connect_selective (class 6, id 5).</summary>
    public class ConnectSelectiveEventArgs : EventArgs
    {
        public readonly ushort result;
        public readonly byte connection_handle;

        public ConnectSelectiveEventArgs(ushort result, byte connection_handle)
        {
            this.result = result;
            this.connection_handle = connection_handle;
        }
    }

    /// <summary>ble_rsp_gap_set_filtering (class 6, id 6).</summary>
    public class SetFilteringEventArgs : EventArgs
    {
        public readonly ushort result;

        public SetFilteringEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_gap_set_scan_parameters (class 6, id 7).</summary>
    public class SetScanParametersEventArgs : EventArgs
    {
        public readonly ushort result;

        public SetScanParametersEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_gap_set_adv_parameters (class 6, id 8).</summary>
    public class SetAdvParametersEventArgs : EventArgs
    {
        public readonly ushort result;

        public SetAdvParametersEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_gap_set_adv_data (class 6, id 9).</summary>
    public class SetAdvDataEventArgs : EventArgs
    {
        public readonly ushort result;

        public SetAdvDataEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_gap_set_directed_connectable_mode (class 6, id 10).</summary>
    public class SetDirectedConnectableModeEventArgs : EventArgs
    {
        public readonly ushort result;

        public SetDirectedConnectableModeEventArgs(ushort result)
        {
            this.result = result;
        }
    }
}
