// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI security manager responses
// (class 5), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Responses/SM.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Responses.SM
{
    /// <summary>ble_rsp_sm_encrypt_start (class 5, id 0).</summary>
    public class EncryptStartEventArgs : EventArgs
    {
        public readonly byte handle;
        public readonly ushort result;

        public EncryptStartEventArgs(byte handle, ushort result)
        {
            this.handle = handle;
            this.result = result;
        }
    }

    /// <summary>ble_rsp_sm_set_bondable_mode (class 5, id 1).</summary>
    public class SetBondableModeEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_sm_delete_bonding (class 5, id 2).</summary>
    public class DeleteBondingEventArgs : EventArgs
    {
        public readonly ushort result;

        public DeleteBondingEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_sm_set_parameters (class 5, id 3).</summary>
    public class SetParametersEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_sm_passkey_entry (class 5, id 4).</summary>
    public class PasskeyEntryEventArgs : EventArgs
    {
        public readonly ushort result;

        public PasskeyEntryEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_sm_get_bonds (class 5, id 5).</summary>
    public class GetBondsEventArgs : EventArgs
    {
        public readonly byte bonds;

        public GetBondsEventArgs(byte bonds)
        {
            this.bonds = bonds;
        }
    }

    /// <summary>ble_rsp_sm_set_oob_data (class 5, id 6).</summary>
    public class SetOobDataEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_sm_whitelist_bonds (class 5, id 7).</summary>
    public class WhitelistBondsEventArgs : EventArgs
    {
        public readonly ushort result;
        public readonly byte count;

        public WhitelistBondsEventArgs(ushort result, byte count)
        {
            this.result = result;
            this.count = count;
        }
    }
}
