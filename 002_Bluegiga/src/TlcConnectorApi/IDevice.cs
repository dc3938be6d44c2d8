namespace TlcConnectorApi
{
    /// <summary>
    /// A link to an instrument: a USB port, a Bluetooth LE connection or a simulation.
    /// </summary>
    public interface IDevice
    {
        string Name { get; }

        string Label { get; }

        /// <summary>Full name of the device's interface type (IDeviceUsb, IDeviceBle, IDeviceSimulated).</summary>
        string TypeModelFullName { get; }

        bool IsConnected { get; }

        bool HasInstrument { get; }

        IInstrumentTlc Instrument { get; }

        void Uninstall();
    }

    public interface IDeviceUsb : IDevice
    {
        string PortName { get; }
    }

    public interface IDeviceSimulated : IDevice
    {
    }

    public interface IDeviceBle : IDevice
    {
        string BluetoothAddressLabel { get; }

        double Rssi { get; }

        bool HasRssi { get; }

        void RefreshRssi();

        double BatteryLevel { get; }

        int SleepDelayMin { get; set; }

        void SetSleepDelay(int sleepDelayMin);

        void RefreshSleepDelay();
    }
}
