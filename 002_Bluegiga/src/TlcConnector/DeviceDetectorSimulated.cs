/*
 * Simulates device discovery. Start fills AvailableDevices with one simulated device per entry in
 * DeviceSimulated.SimulatedInstruments, plus a fixed extra device. Because auto-install is on,
 * Start then installs each of them and tries to connect it.
 */
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace TlcConnector
{
    public class DeviceDetectorSimulated : DeviceDetector
    {
        public DeviceDetectorSimulated()
        {
            IsRunning = false;
        }

        protected override IEnumerable<Device> SpecificDevices => TlcConnector.Devices.Where(d => d is DeviceSimulated);

        public override bool CanAddDevice => true;

        public override bool IsAutoStartEnabled => false;

        public override bool IsAutoInstallEnabled => true;

        public override void Start()
        {
            IsRunning = true;
            AvailableDevices.Clear();

            foreach (var deviceSimulated in DeviceSimulated.SimulatedInstruments)
            {
                var deviceSimulated2 = new DeviceSimulated { Name = deviceSimulated.Key };
                AvailableDevices.Add(deviceSimulated2);
            }

            DeviceSimulated device = new DeviceSimulated { Name = "DeviceSimulated20" };
            AvailableDevices.Add(device);

            if (IsAutoInstallEnabled)
            {
                // The loop runs from last to first, so the fixed extra device is installed first.
                for (var i = AvailableDevices.Count - 1; i >= 0; --i)
                {
                    Device discoveredDevice = AvailableDevices[i];
                    TlcConnector.Install(discoveredDevice);
                    //on essaie de connecter si possible (eg device simulé)
                    try
                    {
                        // Any exception from either connect call is swallowed. The device stays
                        // installed whether or not it connects.
                        discoveredDevice.Connect();
                        discoveredDevice.ConnectInstrument();
                    }
                    catch { }
                }
            }
        }

        public override void Stop()
        {
            // Only the flag is cleared; AvailableDevices and the installed devices are left as
            // they are.
            IsRunning = false;
        }
    }
}
