// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI generic access profile events
// (class 6), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Events/GAP.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Events.GAP
{
    /// <summary>ble_evt_gap_scan_response (class 6, id 0).</summary>
    public class ScanResponseEventArgs : EventArgs
    {
        public readonly sbyte rssi;
        public readonly byte packet_type;
        public readonly byte[] sender;
        public readonly byte address_type;
        public readonly byte bond;
        public readonly byte[] data;

        public ScanResponseEventArgs(sbyte rssi, byte packet_type, byte[] sender, byte address_type, byte bond, byte[] data)
        {
            this.rssi = rssi;
            this.packet_type = packet_type;
            this.sender = sender;
            this.address_type = address_type;
            this.bond = bond;
            this.data = data;
        }
    }

    /// <summary>ble_evt_gap_mode_changed (class 6, id 1).</summary>
    public class ModeChangedEventArgs : EventArgs
    {
        public readonly byte discover;
        public readonly byte connect;

        public ModeChangedEventArgs(byte discover, byte connect)
        {
            this.discover = discover;
            this.connect = connect;
        }
    }
}
