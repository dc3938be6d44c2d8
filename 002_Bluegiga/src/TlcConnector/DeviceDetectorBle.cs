using Concept.Model;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace TlcConnector {

    /// <summary>
    /// Class managing the BLE (Bluetooth Low Energy) technology. It allows to look up for BLE instruments, to install them in the application, and providing the instruments management.
    /// </summary>
    public abstract class DeviceDetectorBle : DeviceDetector{
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Timer used to automatically stop the discovering process
        /// </summary>
        private readonly Timer _autoStop;

        /// <summary>
        /// Indicate that the device detector looks for instruments
        /// </summary>
        private bool _discoveryMode;

        /// <summary>
        /// Maximum connections count
        /// </summary>
        public abstract int MaxConnectionsCount { get; protected set; }

        /// <summary>
        /// Start the scanning process
        /// </summary>
        protected abstract void InternalStart();

        /// <summary>
        /// Stop the scanning process
        /// </summary>
        protected abstract void InternalStop();

        protected DeviceDetectorBle () {
            // Discovery stops itself 20 s after Start, even if Stop is never called.
            _autoStop = new Timer(20000); // 20 s maximum
            // Calls this detector's Stop, so InternalStop runs on the timer thread.
            _autoStop.Elapsed += (sender, e) => Stop();
            _autoStop.AutoReset = false;
        }

        protected override IEnumerable<Device> SpecificDevices {
            get { return TlcConnector.Devices.Where(d => d is DeviceBle); }
        }

        public override bool IsAutoStartEnabled {
            get { return false; }
        }

        public override bool IsAutoInstallEnabled {
            get { return false; }
        }

        public override bool IsDiscoveryRunning {
            get { return IsRunning && _discoveryMode; }
        }

        public override bool CanAddDevice {
            get { return MaxConnectionsCount > SpecificDevices.Count(); }
        }

        /// <summary>
        /// Method invoked when an advertisement is received. Extract instrument information out of it, and handle it, including instantiation.
        /// </summary>
        /// <param name="advertisement">Received advertisement</param>
        /// <param name="deviceBleFactory">Factory for instantiation</param>
        public void HandleAdvertisement(BleAdvertisement advertisement, DeviceBleFactory deviceBleFactory) {
            // Advertisements from any other manufacturer ID are ignored.
            if (advertisement.ManufacturerId == 1341) {

                System.Threading.Tasks.Task.Run(() => {
                    // Ensures no BLE devices is being created concurrently to handle the case of more than 1 Advertisement being received per BLE instrument
                    lock (AvailableDevices) {
                        var devices = SpecificDevices;
                        Device installed = devices.FirstOrDefault(device => ((DeviceBle) device).BluetoothAddress == advertisement.Address);
                        Device discovered = AvailableDevices.FirstOrDefault(device => ((DeviceBle) device).BluetoothAddress == advertisement.Address);
                        Device existing = installed ?? discovered;
                        // New devices are created only during discovery; outside it,
                        // advertisements only reconnect installed devices.
                        if (_discoveryMode && existing == null) {

                            DeviceBle deviceBle = deviceBleFactory.GetDeviceBle();
                            // The address appended to the name makes each BLE device name unique.
                            deviceBle.Name = $"{deviceBle.Name}{advertisement.Address}";
                            deviceBle.BluetoothAddress = advertisement.Address;
                            deviceBle.AddressType = advertisement.AddressType;
                            deviceBle.Container = AvailableDevices;

                            AvailableDevices.Add(deviceBle);

                            string reference, serialNumber;
                            ExtractTlcData(advertisement.ManufacturerData, out reference, out serialNumber);

                            if (!string.IsNullOrEmpty(reference)) {

                                bool hasSerialNumber = true;
                                if (string.IsNullOrEmpty(serialNumber)) {
                                    // Instruments without a serial number get a random GUID so
                                    // they still have a distinct identifier; HasSerialNumber marks
                                    // it as made up.
                                    serialNumber = Guid.NewGuid().ToString();
                                    hasSerialNumber = false;
                                }

                                ModelReferenceInformation info;
                                try {
                                    info = GetInfoFromReference(reference);
                                }
                                catch {
                                    Logger.Error($"{LogPrefix} Device {serialNumber} has unknown reference '{reference}'.");
                                    // Unknown references still produce a device, with the
                                    // reference used as the family and label.
                                    info = new ModelReferenceInformation("", new List<string>(), "", $"{reference}", $"{reference}", $"{reference}");
                                }

                                var instrumentTlc = new InstrumentTlc {
                                    SerialNumber = serialNumber,
                                    HasSerialNumber = hasSerialNumber,
                                    Reference = reference,
                                    Family = info.Family,
                                    Label = info.NameEn,
                                    Device = deviceBle,
                                    AdvertisementBased = true
                                };
                                deviceBle.InstrumentTlcComponent.Component = instrumentTlc;

                            }

                            if (IsAutoInstallEnabled) {
                                TlcConnector.Install(deviceBle);
                            }
                        }

                        // Outside discovery, an advertisement from an installed instrument
                        // triggers a reconnect; ConnectAsync is not awaited.
                        if (installed != null && !_discoveryMode) {
                            Logger.Info($"{LogPrefix} Already installed, connecting");
                            installed.ConnectAsync();
                        }
                    }
                });

            }
        }

        /// <summary>
        /// Extracts the TLC device ID informations, reference and serial number.
        /// </summary>
        /// <param name="data">Binary data received on the BLE broadcast</param>
        /// <param name="reference">Instrument reference</param>
        /// <param name="serialNumber">Instrument serial number</param>
        protected void ExtractTlcData(byte[] data, out string reference, out string serialNumber) {
            try {
                // Manufacturer data holds two length-prefixed strings: reference, then serial. For
                // example, {3,'A','B','C',2,'1','2'} gives "ABC" and "12".
                int length = data[0];
                data = data.Skip(1).ToArray();
                reference = Encoding.Default.GetString(data.Take(length).ToArray());
                data = data.Skip(length).ToArray();
            }
            catch {
                Logger.Warn($"{LogPrefix} Could not get instrument reference");
                // A failure gives "-", not empty, so HandleAdvertisement still treats the
                // reference as present.
                reference = "-";
            }
            try {
                int length = data[0];
                data = data.Skip(1).ToArray();
                serialNumber = Encoding.Default.GetString(data.Take(length).ToArray());
            }
            catch {
                // No serial number section: the instrument gets a made-up one.
                Logger.Warn($"{LogPrefix} Could not get instrument serial number");
                serialNumber = null;
            }          
        }


        /// <summary>
        /// Starts the scanning process
        /// </summary>
        public override void Start() {
            // Restarting resets the 20 s window and clears devices from the previous scan.
            _autoStop.Stop();
            lock (AvailableDevices) {
                AvailableDevices.Clear();
            }
            _autoStop.Start();
            _discoveryMode = true;
            InternalStart();
        }

        /// <summary>
        /// Stops the scanning process
        /// </summary>
        public override void Stop() {
            // The 20 s timer ends with the discovery, so it cannot stop a later connection scan.
            _autoStop.Stop();
            InternalStop();
            _discoveryMode = false;
        }

        /// <summary>
        /// Start the connection process
        /// </summary>
        public void StartConnect() {
            // During discovery the scan is already running, so connect start and stop leave it
            // alone.
            if (!_discoveryMode) {
                InternalStart();
            }
        }

        /// <summary>
        /// Stop the connection process
        /// </summary>
        public void StopConnect() {
            if (!_discoveryMode) {
                InternalStop();
            }
        }

    }
}
