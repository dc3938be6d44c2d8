// Stand-in for WinRT Windows.Devices.Radios: the Bluetooth radio described by the stand-in machine
// folder file bluetooth/radio (State=On or Off; no file, no radio).
using System.Collections.Generic;
using System.Threading.Tasks;
using StandIn.Bluetooth;

namespace Windows.Devices.Radios
{
    public enum RadioKind
    {
        Bluetooth = 3
    }

    public enum RadioState
    {
        On = 1,
        Off = 2
    }

    public sealed class Radio
    {
        private Radio(RadioKind kind, RadioState state)
        {
            Kind = kind;
            State = state;
        }

        public RadioKind Kind { get; }

        /// <summary>The state when the radio list was taken.</summary>
        public RadioState State { get; }

        public static Task<IReadOnlyList<Radio>> GetRadiosAsync()
        {
            return Task.Run<IReadOnlyList<Radio>>(() =>
            {
                var radios = new List<Radio>();
                bool? on = StandInFolder.BluetoothRadioOn();
                if (on.HasValue)
                {
                    radios.Add(new Radio(RadioKind.Bluetooth, on.Value ? RadioState.On : RadioState.Off));
                }
                return radios;
            });
        }
    }
}
