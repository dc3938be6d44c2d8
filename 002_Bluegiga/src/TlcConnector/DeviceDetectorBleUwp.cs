using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;
using NLog;

namespace TlcConnector
{
    /// <summary>
    /// BLE discovery through the Windows advertisement watcher. The watcher is built once and
    /// reused across start and stop.
    /// </summary>
    public class DeviceDetectorBleUwp : DeviceDetectorBle
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly BluetoothLEAdvertisementWatcher _watcher;

        public DeviceDetectorBleUwp()
        {
            // Active scanning makes the adapter request scan responses. OnAdvertisementReceived
            // acts only on ScanResponse, so passive scanning would find nothing.
            _watcher = new BluetoothLEAdvertisementWatcher
            {
                ScanningMode = BluetoothLEScanningMode.Active
            };

            // Only devices advertising company ID 0x053D reach OnAdvertisementReceived.
            AddManufacturerFilter(_watcher);

            _watcher.Received += OnAdvertisementReceived;
            _watcher.Stopped += OnAdvertisementWatcherStopped;
        }

        protected override IEnumerable<Device> SpecificDevices => TlcConnector.Devices.Where(d => d is DeviceBleUwp);

        /// <summary>
        /// Running state is read from the watcher itself rather than a field, so it also turns
        /// false when the watcher stops or aborts on its own.
        /// </summary>
        public override bool IsRunning => _watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started;

        /// <summary>
        /// Fixed default limit of 8. Unlike the Bluegiga detector, it is not asked of the adapter.
        /// </summary>
        public override int MaxConnectionsCount { get; protected set; } = 8;

        protected override void InternalStart()
        {
            // The guard makes repeated Start calls harmless, and it only clears the available list
            // on a real start.
            if (!IsRunning)
            {
                Logger.Debug($"{LogPrefix} Starting BLE devices discovery");
                _watcher.Start();
                // Discovered devices from a previous run are dropped each time scanning restarts.
                AvailableDevices.Clear();
            }
        }

        protected override void InternalStop()
        {
            // Stop is only passed to a watcher that reports Started.
            if (IsRunning)
            {
                Logger.Debug($"{LogPrefix} Stopping BLE devices discovery");
                _watcher.Stop();
            }
        }

        public override bool IsAutoStartEnabled => false;

        public override bool IsAutoInstallEnabled => false;

        /// <summary>
        /// Invoked when BluetoothLEAdvertisementWatcher receives a "Advertisement received" event.
        /// </summary>
        protected void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs advertisementArguments)
        {
            var type = advertisementArguments.AdvertisementType;
            var rssi = advertisementArguments.RawSignalStrengthInDBm;
            var name = advertisementArguments.Advertisement.LocalName;
            Logger.Trace($"{LogPrefix} BLE advertisement received : type={type}, rssi={rssi}, name={name}, address={advertisementArguments.BluetoothAddress}");

            // Advertising packets are only logged. Device creation uses scan responses, where the
            // manufacturer section is read.
            if (type == BluetoothLEAdvertisementType.ScanResponse)
            {
                // Only the first manufacturer section is used. Its company ID becomes
                // ManufacturerId and its payload becomes ManufacturerData.
                var manufacturerData = advertisementArguments.Advertisement.ManufacturerData[0];
                var manufacturerDataArray = new byte[manufacturerData.Data.Length];

                using (var dataReader = DataReader.FromBuffer(manufacturerData.Data))
                {
                    dataReader.ReadBytes(manufacturerDataArray);
                }

                var ble = new BleAdvertisement
                {
                    Address = advertisementArguments.BluetoothAddress,
                    ManufacturerId = manufacturerData.CompanyId,
                    ManufacturerData = manufacturerDataArray,
                    Rssi = advertisementArguments.RawSignalStrengthInDBm,
                    DeviceName = advertisementArguments.Advertisement.LocalName
                };
                HandleAdvertisement(ble, new DeviceBleUwpFactory());
            }
        }

        /// <summary>
        /// Invoked as an event handler when the Watcher Stopped event is triggered.
        /// </summary>
        protected void OnAdvertisementWatcherStopped(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementWatcherStoppedEventArgs eventArgs)
        {
            // Error holds the reason when the watcher aborts, such as the radio being turned off.
            Logger.Debug($"{LogPrefix} Watcher stopped or aborted: {eventArgs.Error}");
        }

        /// <summary>
        /// Add device filter to accept only BLE devices from manufacturer id 0x053D
        /// </summary>
        protected void AddManufacturerFilter(BluetoothLEAdvertisementWatcher watcher)
        {
            // Company ID of the instrument manufacturer (https://www.bluetooth.com/specifications/assigned-numbers/company-identifiers)
            var manufacturerData = new BluetoothLEManufacturerData() { CompanyId = 0x053D };

            // Add the manufacturer data to match with any devices sending this as part of their advertisement packet
            watcher.AdvertisementFilter.Advertisement.ManufacturerData.Add(manufacturerData);
        }

        /// <summary>
        /// Add device filter to ignore all BLE devices with RSSI below -70DBm
        /// </summary>
        protected void AddProximityFilter(BluetoothLEAdvertisementWatcher watcher)
        {
            // InRangeThresholdInDBm defines the RSSI threshold for the Proximity pairing feature of the OS. This field normally contains a value as close to zero as possible, unless you're targeting a proximity scenario where the radio needs to be extremely close to the receiving adapter. The valid range of values for this is -127 -> +127
            watcher.SignalStrengthFilter.InRangeThresholdInDBm = -70;

            // This value defines the RSSI threshold to determine that a watcher is no longer in range with a bluetooth device. The field OutOfRangeTimeout can be set to determine how long to wait before sending the "lost" signal, and normally contains value that is quite far away from zero. The valid range of values for this is -127 -> +127
            watcher.SignalStrengthFilter.OutOfRangeThresholdInDBm = -75;

            // This property specifies the amount of time for the radio to wait after an advertisement is received before the Out of Range event is raised. This field can be used to avoid a quickly disconnecting and reconnecting to the radio. A valid value for the lifetime is between 1 milliseconds and 1 hour. By default, a value of 2 seconds will be used.
            watcher.SignalStrengthFilter.OutOfRangeTimeout = TimeSpan.FromMilliseconds(2000);
        }

        /// <summary>
        /// Add device filter to ignore all BLE devices with wrong 16-bit service uuid
        /// </summary>
        protected void AddServicesFilter(BluetoothLEAdvertisementWatcher watcher)
        {
            // Add filter to accept only Tlc device
            watcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(DallavelBle.TlcServiceUuid);
        }

        /// <summary>
        /// Add device filter to ignore all BLE devices with name different from "TLC-BLE"
        /// </summary>
        protected void AddNameFilter(BluetoothLEAdvertisementWatcher watcher)
        {
            // Local name at 07/09/2018 is only assigned to Tlc device
            watcher.AdvertisementFilter.Advertisement.LocalName = "TLC-BLE";
        }
    }
}
