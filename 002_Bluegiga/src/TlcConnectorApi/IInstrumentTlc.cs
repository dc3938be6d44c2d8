namespace TlcConnectorApi
{
    /// <summary>
    /// A TLC instrument (caliper, comparator, ...) connected through a device.
    /// </summary>
    public interface IInstrumentTlc
    {
        string SerialNumber { get; }

        string Reference { get; }

        string Label { get; }

        string Family { get; }

        string TypeModelFullName { get; }

        IDevice Device { get; }

        bool IsConnected { get; }

        /// <summary>Current value, with the preset applied when it is enabled.</summary>
        double Value { get; }

        /// <summary>
        /// DeviceValue has no preset applied, unlike Value.
        /// </summary>
        double DeviceValue { get; }

        /// <summary>
        /// This is the number of decimals the instrument reports, so a value can be shown without
        /// spurious digits.
        /// </summary>
        int DeviceValuePreciseDecimals { get; }

        InstrumentUnit Unit { get; set; }

        bool HasVirtualUnit { get; }

        InstrumentBatteryLevel BatteryLevel { get; }

        bool PresetEnabled { get; set; }

        /// <summary>
        /// PresetValue has no setter. It changes only through Preset, ZeroPreset and ResetPreset.
        /// </summary>
        double PresetValue { get; }

        double NominalValue { get; set; }

        double LowerTolerance { get; set; }

        double UpperTolerance { get; set; }

        bool OutputEnabled { get; set; }

        bool ActivityPulse { get; }

        bool HasTlcError { get; }

        string TlcError { get; }

        InstrumentError Error { get; }

        void Preset(double value);

        void ZeroPreset();

        void ResetPreset();

        void RefreshInstrumentValue();

        void RefreshInstrumentValueSilent();

        void RefreshInstrumentBatteryLevel();

        void ClearTlcError();
    }
}
