// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI persistent store events
// (class 1), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Events/Flash.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Events.Flash
{
    /// <summary>ble_evt_flash_ps_key (class 1, id 0).</summary>
    public class PSKeyEventArgs : EventArgs
    {
        public readonly ushort key;
        public readonly byte[] value;

        public PSKeyEventArgs(ushort key, byte[] value)
        {
            this.key = key;
            this.value = value;
        }
    }
}
