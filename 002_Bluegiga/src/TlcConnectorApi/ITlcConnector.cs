using System.Collections.Generic;

namespace TlcConnectorApi
{
    /// <summary>
    /// Root of the service model, as the viewer reaches it over HTTP.
    /// </summary>
    public interface ITlcConnector
    {
        bool IsRunning { get; }

        /// <summary>Installed devices, in the order the user arranged them.</summary>
        IEnumerable<IDevice> Devices { get; }

        IDeviceDetectorManager DeviceDetectorManager { get; }

        IApplicationCommunicationManager ApplicationCommunicationManager { get; }

        /// <summary>Checks every installed device's instrument, or tries to connect one.</summary>
        void RefreshDevices();

        /// <summary>Reads every installed instrument's value, each going to the active output.</summary>
        void RefreshInstrumentsValue();

        void UninstallInstrument(string serialNumber);

        void MoveDevice(string name, int index);
    }
}
