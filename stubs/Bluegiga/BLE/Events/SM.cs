// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI security manager events
// (class 5), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Events/SM.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Events.SM
{
    /// <summary>ble_evt_sm_smp_data (class 5, id 0).</summary>
    public class SMPDataEventArgs : EventArgs
    {
        public readonly byte handle;
        public readonly byte packet;
        public readonly byte[] data;

        public SMPDataEventArgs(byte handle, byte packet, byte[] data)
        {
            this.handle = handle;
            this.packet = packet;
            this.data = data;
        }
    }

    /// <summary>ble_evt_sm_bonding_fail (class 5, id 1).</summary>
    public class BondingFailEventArgs : EventArgs
    {
        public readonly byte handle;
        public readonly ushort result;

        public BondingFailEventArgs(byte handle, ushort result)
        {
            this.handle = handle;
            this.result = result;
        }
    }

    /// <summary>ble_evt_sm_passkey_display (class 5, id 2).</summary>
    public class PasskeyDisplayEventArgs : EventArgs
    {
        public readonly byte handle;
        public readonly uint passkey;

        public PasskeyDisplayEventArgs(byte handle, uint passkey)
        {
            this.handle = handle;
            this.passkey = passkey;
        }
    }

    /// <summary>ble_evt_sm_passkey_request (class 5, id 3).</summary>
    public class PasskeyRequestEventArgs : EventArgs
    {
        public readonly byte handle;

        public PasskeyRequestEventArgs(byte handle)
        {
            this.handle = handle;
        }
    }

    /// <summary>ble_evt_sm_bond_status (class 5, id 4).</summary>
    public class BondStatusEventArgs : EventArgs
    {
        public readonly byte bond;
        public readonly byte keysize;
        public readonly byte mitm;
        public readonly byte keys;

        public BondStatusEventArgs(byte bond, byte keysize, byte mitm, byte keys)
        {
            this.bond = bond;
            this.keysize = keysize;
            this.mitm = mitm;
            this.keys = keys;
        }
    }
}
