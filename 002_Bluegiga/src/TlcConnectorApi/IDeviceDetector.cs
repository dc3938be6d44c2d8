using System.Collections.Generic;

namespace TlcConnectorApi
{
    /// <summary>
    /// Finds instruments of one kind (USB or Bluetooth LE) and installs them.
    /// </summary>
    public interface IDeviceDetector
    {
        bool IsRunning { get; }

        bool IsDiscoveryRunning { get; }

        bool CanAddDevice { get; }

        /// <summary>Detected devices that are not installed yet.</summary>
        IEnumerable<IDevice> AvailableDevices { get; }

        void Start();

        void Stop();

        void InstallDevice(string deviceName);
    }

    public interface IDeviceDetectorManager
    {
        IDeviceDetector DeviceDetectorUsb { get; }

        IDeviceDetector DeviceDetectorBle { get; }

        bool HasBle { get; }
    }
}
