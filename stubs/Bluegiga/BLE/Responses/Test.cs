// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI testing responses
// (class 8), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Responses/Test.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Responses.Test
{
    /// <summary>ble_rsp_test_phy_tx (class 8, id 0).</summary>
    public class PHYTXEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_test_phy_rx (class 8, id 1).</summary>
    public class PHYRXEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_test_phy_end (class 8, id 2).</summary>
    public class PHYEndEventArgs : EventArgs
    {
        public readonly ushort counter;

        public PHYEndEventArgs(ushort counter)
        {
            this.counter = counter;
        }
    }

    /// <summary>ble_rsp_test_phy_reset (class 8, id 3).</summary>
    public class PHYResetEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_test_get_channel_map (class 8, id 4).</summary>
    public class GetChannelMapEventArgs : EventArgs
    {
        public readonly byte[] channel_map;

        public GetChannelMapEventArgs(byte[] channel_map)
        {
            this.channel_map = channel_map;
        }
    }

    /// <summary>ble_rsp_test_debug (class 8, id 5).</summary>
    public class DebugEventArgs : EventArgs
    {
        public readonly byte[] output;

        public DebugEventArgs(byte[] output)
        {
            this.output = output;
        }
    }

    /// <summary>ble_rsp_test_channel_mode (class 8, id 6).</summary>
    public class ChannelModeEventArgs : EventArgs
    {
    }
}
