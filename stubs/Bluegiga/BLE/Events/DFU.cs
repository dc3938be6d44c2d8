// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI device firmware upgrade events
// (class 9), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Events/DFU.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Events.DFU
{
    /// <summary>ble_evt_dfu_boot (class 9, id 0).</summary>
    public class BootEventArgs : EventArgs
    {
        public readonly uint version;

        public BootEventArgs(uint version)
        {
            this.version = version;
        }
    }
}
