using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Concept.Model;
using HidLibrary;
using NLog;
using TlcConnectorApi;

namespace TlcConnector
{
    /// <summary>
    /// Root of the service model: the installed devices, the instruments seen before, the device
    /// detectors and the outputs.
    /// </summary>
    public class TlcConnector : DallavelComponent, ITlcConnector
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly List<FootSwitch> _footSwitches = new List<FootSwitch>();

        public TlcConnector()
        {
            InstrumentsConnector = new InstrumentsConnector(this);
        }

        /// <summary>Installed devices, in the order the user arranged them.</summary>
        [ConceptAutoCreate]
        public ConceptStaticList<Device> Devices { get; set; }

        /// <summary>Instruments seen before and not attached to a device now, with their settings.</summary>
        [ConceptAutoCreate, ConceptSerialized]
        public ConceptDynamicList<InstrumentTlc> DisconnectedInstruments { get; set; }

        [ConceptAutoCreate]
        public DeviceDetectorManager DeviceDetectorManager { get; set; }

        [ConceptAutoCreate]
        public ApplicationCommunicationManager ApplicationCommunicationManager { get; set; }

        public InstrumentsConnector InstrumentsConnector { get; }

        /// <summary>The instruments of the installed devices.</summary>
        public IEnumerable<InstrumentTlc> Instruments => Devices.ToList().Where(d => d.Instrument != null).Select(d => d.Instrument);

        public bool IsRunning { get; private set; }

        IEnumerable<IDevice> ITlcConnector.Devices => Devices;

        IDeviceDetectorManager ITlcConnector.DeviceDetectorManager => DeviceDetectorManager;

        IApplicationCommunicationManager ITlcConnector.ApplicationCommunicationManager => ApplicationCommunicationManager;

        /// <summary>
        /// The outputs come first, so that the devices the detectors install at once are handed to
        /// every output.
        /// </summary>
        public void Initialize()
        {
            ApplicationCommunicationManager.Initialize(Devices);
            DeviceDetectorManager.Initialize();
        }

        public void Start()
        {
            DeviceDetectorManager.StartDetectors();
            ApplicationCommunicationManager.Start();
            InstrumentsConnector.Start();
            foreach (HidDevice pedal in HidDevices.Enumerate(Configuration.FootSwitchVendorId, Configuration.FootSwitchProductIds))
            {
                var footSwitch = new FootSwitch(pedal);
                footSwitch.Pressed += OnFootSwitchPressed;
                _footSwitches.Add(footSwitch);
            }
            IsRunning = true;
            Logger.Info($"{LogPrefix} Started");
        }

        public void Stop()
        {
            IsRunning = false;
            foreach (FootSwitch footSwitch in _footSwitches)
            {
                footSwitch.Pressed -= OnFootSwitchPressed;
                footSwitch.Terminate();
                footSwitch.Dispose();
            }
            _footSwitches.Clear();
            InstrumentsConnector.Stop();
            DeviceDetectorManager.StopDetectors();
            DeviceDetectorManager.Stop();
            ApplicationCommunicationManager.Stop();
            // The instruments join the disconnected ones, whose settings are saved.
            foreach (Device device in Devices.ToList())
            {
                device.RemoveInstrument();
            }
            Logger.Info($"{LogPrefix} Stopped");
        }

        public void Terminate()
        {
            DeviceDetectorManager.Terminate();
            foreach (Device device in Devices.ToList())
            {
                device.Disconnect();
            }
        }

        public void Install(Device device)
        {
            lock (Devices)
            {
                if (Devices.Contains(device))
                {
                    return;
                }
                Devices.Add(device);
            }
            Logger.Info($"{LogPrefix} Installing device {device.Label}");
            device.UninstallDevice = Uninstall;
            device.InstrumentConnected += OnInstrumentConnected;
            device.InstrumentDisconnected += OnInstrumentDisconnected;
            if (device.Instrument != null)
            {
                OnInstrumentConnected(device.Instrument);
            }
            foreach (ApplicationCommunication applicationCommunication in ApplicationCommunicationManager.ApplicationCommunications.ToList())
            {
                applicationCommunication.AddDevice(device);
            }
            // Device.Connect would lose a failure on the thread pool, where it ends the process.
            Task.Run(() => device.ConnectAsync()).ContinueWith(task => Logger.Warn($"{LogPrefix} Could not connect device {device.Label} : {task.Exception.GetBaseException().Message}"), TaskContinuationOptions.OnlyOnFaulted);
        }

        public void Uninstall(Device device)
        {
            Logger.Info($"{LogPrefix} Uninstalling device {device.Label}");
            device.RemoveInstrument();
            device.Disconnect();
            foreach (ApplicationCommunication applicationCommunication in ApplicationCommunicationManager.ApplicationCommunications.ToList())
            {
                applicationCommunication.RemoveDevice(device);
            }
            device.InstrumentConnected -= OnInstrumentConnected;
            device.InstrumentDisconnected -= OnInstrumentDisconnected;
            lock (Devices)
            {
                Devices.Remove(device);
            }
        }

        public void RefreshDevices()
        {
            InstrumentsConnector.RefreshInstruments();
        }

        /// <summary>
        /// Reads every installed instrument's value at once, one task per instrument; each value
        /// goes to the active output.
        /// </summary>
        public void RefreshInstrumentsValue()
        {
            Task.WaitAll(Instruments.ToList().Select(instrument => Task.Run(() =>
            {
                try
                {
                    instrument.RefreshInstrumentValue();
                }
                catch (Exception e)
                {
                    Logger.Error($"{LogPrefix} Could not read the value of instrument {instrument.SerialNumber} : {e.Message}");
                }
            })).ToArray());
        }

        public void UninstallInstrument(string serialNumber)
        {
            Device device = Devices.ToList().FirstOrDefault(d => d.Instrument?.SerialNumber == serialNumber);
            if (device == null)
            {
                throw new InstrumentNotFound();
            }
            device.Uninstall();
        }

        public void MoveDevice(string name, int index)
        {
            lock (Devices)
            {
                Device device = Devices.FirstOrDefault(d => d.Name == name);
                if (device == null)
                {
                    throw new InstrumentNotFound();
                }
                Devices.Move(device, Math.Max(0, Math.Min(index, Devices.Count - 1)));
            }
        }

        /// <summary>
        /// A pedal press reads every instrument's value, as the viewer's refresh-all does.
        /// </summary>
        private void OnFootSwitchPressed(object sender, EventArgs e)
        {
            Task.Run(() => RefreshInstrumentsValue());
        }

        private void OnInstrumentConnected(InstrumentTlc instrument)
        {
            instrument.ValueUpdated -= OnInstrumentValueUpdated;
            instrument.ValueUpdated += OnInstrumentValueUpdated;
        }

        private void OnInstrumentDisconnected(InstrumentTlc instrument)
        {
            instrument.ValueUpdated -= OnInstrumentValueUpdated;
        }

        private void OnInstrumentValueUpdated(InstrumentTlc instrument, double value)
        {
            if (instrument.OutputEnabled)
            {
                ApplicationCommunicationManager.InstrumentValueUpdated(instrument);
            }
        }
    }
}
