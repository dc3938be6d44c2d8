/*
 * Connects to a Bluetooth LE device by its address through the Windows GATT API and exchanges
 * ASCII text with it over two characteristics of one service, and also tracks its battery level.
 * ConnectAsync looks up the device and hooks its connection-status event, then BleSubscribe finds
 * the service, stores the RX characteristic used for writes and enables notifications on the TX
 * characteristic. Only after that does it mark the device subscribed and connected and raise
 * OnConnected, with the battery lookup running last. Incoming notifications are decoded and handed
 * to TriggerDataReceived, while outgoing commands go out through InternalSend. IsConnecting is
 * changed under a lock on the instance, and IsConnected needs both the link flag and the
 * subscription flag.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;
using NLog;


namespace TlcConnector
{
    /// <summary>
    /// Keeps the device object and the services and characteristics it finds as fields, so that
    /// later sends, unsubscription and reconnection reuse them.
    /// </summary>
    public class DeviceBleUwp : DeviceBle
    {
        #region Attributes

        /// <summary>
        ///     Logger
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Replaced on every ConnectAsync; the previous instance is detached from the status
        /// handler and disposed first.
        /// </summary>
        private BluetoothLEDevice _bluetoothLeDevice;
        /// <summary>
        /// Set true only after the TX notification subscription succeeded in BleSubscribe, and
        /// false again in BleUnsubscibe; a call to BleUnsubscibe made after it is cleared returns
        /// without raising OnDisconnected.
        /// </summary>
        private bool _isSubscribed;
        /// <summary>
        /// Tracks the radio link as reported by the status event and by BleSubscribe; IsConnected
        /// also needs _isSubscribed.
        /// </summary>
        private bool _isConnected;
        private GattDeviceService _tlcService;
        /// <summary>
        /// Source of the device's outgoing text, received as notifications handled by
        /// TxGattCharacteristicOnValueChanged.
        /// </summary>
        private GattCharacteristic _txGattCharacteristic;
        /// <summary>
        /// Target of InternalSend writes; while it is null, sends are skipped and logged as
        /// unreachable.
        /// </summary>
        private GattCharacteristic _rxGattCharacteristic;
        private GattDeviceService _batteryService;
        private GattCharacteristic _batteryCharacteristic;
        private GattDeviceService _txPowerService;
        private GattCharacteristic _txPowerCharacteristic;

        #endregion

        public DeviceBleUwp()
        {
            _isSubscribed = false;
        }

        /// <summary>
        /// Built on each read, so it reflects the current BluetoothAddress.
        /// </summary>
        protected string LogPrefix
        {
            get
            {
                string logPrefixStr = $"DeviceCommunicationBleStd {BluetoothAddress} :";
                return logPrefixStr;
            }
        }

        #region DeviceBase

        /// <summary>
        /// This path reports no signal strength: reads give 0 and writes are ignored, in line with
        /// HasRssi being false.
        /// </summary>
        public override double Rssi
        {
            get { return 0d; }
            protected set { }
        }

        public override bool HasRssi
        {
            get { return false; }
        }

        /// <summary>
        /// The status handler is attached before BleSubscribe, so link changes that happen during
        /// service discovery already update _isConnected.
        /// </summary>
        public override async Task ConnectAsync()
        {
            // The device object of an earlier connection is released with its handler, so its
            // status no longer reaches this device.
            if (_bluetoothLeDevice != null)
            {
                _bluetoothLeDevice.ConnectionStatusChanged -= BluetoothLeDeviceOnConnectionStatusChanged;
                _bluetoothLeDevice.Dispose();
            }
            try
            {
                _bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(BluetoothAddress);
                // The lookup gives null when the device is absent or out of range.
                if (_bluetoothLeDevice == null)
                {
                    throw new TlcConnectorApi.DeviceCommunicationBleUnreachableException();
                }
            }
            catch
            {
                // IsConnecting is shared state guarded by a lock on this instance, the same lock
                // used in Disconnect and BleSubscribe.
                lock (this)
                {
                    IsConnecting = false;
                }
                Logger.Error($"{LogPrefix} Could not connect");
                // A bare throw keeps the original exception and stack, so the caller sees the
                // unreachable exception or whatever the lookup itself raised.
                throw;
            }

            _bluetoothLeDevice.ConnectionStatusChanged += BluetoothLeDeviceOnConnectionStatusChanged;

            await BleSubscribe();
        }

        /// <summary>
        /// BleUnsubscibe is async void, so it returns at its first await; the flags below are
        /// cleared before its descriptor writes and OnDisconnected have finished.
        /// </summary>
        public override async void Disconnect()
        {
            Logger.Trace($"{LogPrefix} Disconnecting");

            BleUnsubscibe(true);
            lock (this)
            {
                IsConnecting = false;
            }
            _isConnected = false;

            Logger.Trace($"{LogPrefix} Disconnected");
        }

        /// <summary>
        /// For each characteristic the notification descriptor is set back to None and its handler
        /// detached, then the subscription flag is cleared and online is passed on to
        /// OnDisconnected unchanged.
        /// </summary>
        public override async void BleUnsubscibe(bool online)
        {
            if (!_isSubscribed)
            {
                return;
            }

            Logger.Warn($"{LogPrefix} BleUnsubscibe");

            // Disable events
            if (_rxGattCharacteristic != null)
            {
                await UnsubscribeCharacteristic(_txGattCharacteristic, TxGattCharacteristicOnValueChanged);
            }

            if (_batteryCharacteristic != null)
            {
                await
                    UnsubscribeCharacteristic(_batteryCharacteristic,
                        BatteryLevelCharacteristicOnValueChanged);
            }

            _isSubscribed = false;
            OnDisconnected(online);
        }

        /// <summary>
        /// A link that is up but whose TX subscription is missing or removed counts as not
        /// connected.
        /// </summary>
        public override bool IsConnected
        {
            get { return (_isConnected && _isSubscribed); }
        }

        #endregion

        #region Device events

        /// <summary>
        /// Only updates _isConnected and logs; it neither unsubscribes nor raises OnDisconnected,
        /// so a dropped link shows up only as IsConnected turning false.
        /// </summary>
        private void BluetoothLeDeviceOnConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            switch (sender.ConnectionStatus)
            {
                case BluetoothConnectionStatus.Disconnected:
                    _isConnected = false;
                    Logger.Info($"{LogPrefix} Disconnected");
                    break;
                case BluetoothConnectionStatus.Connected:
                    _isConnected = true;
                    Logger.Info($"{LogPrefix} Connected");
                    break;
                default:
                    Logger.Warn($"{LogPrefix} Unhandled device status : '{sender.ConnectionStatus}'");
                    break;
            }
        }

        #endregion

        #region TX Characteristic events

        /// <summary>
        /// Each notification is decoded on its own, so text split over several notifications
        /// reaches TriggerDataReceived in pieces. Encoding.ASCII turns bytes above 127 into '?'.
        /// </summary>
        private void TxGattCharacteristicOnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            if (args.CharacteristicValue.Length > 0)
            {
                var data = Encoding.ASCII.GetString(args.CharacteristicValue.ToArray());
                Logger.Trace($"{LogPrefix} TX Data received : '{data}'");
                TriggerDataReceived(data);
            }
            else
            {
                Logger.Trace($"{LogPrefix} TX empty message received");
                TriggerDataReceived("");
            }
        }

        #endregion

        #region Battery Characteristic events

        /// <summary>
        /// Uses only the first byte of the value, which the standard Battery Level characteristic
        /// defines as a percentage from 0 to 100.
        /// </summary>
        private void BatteryLevelCharacteristicOnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            Logger.Trace($"{LogPrefix} Battery level updated : '{args.CharacteristicValue.ToArray()[0]}'");
            BatteryLevel = args.CharacteristicValue.ToArray()[0];
        }

        #endregion

        #region Send messages

        /// <summary>
        /// Encoding.ASCII maps every character outside 0–127 to the single byte '?', so the buffer
        /// length always equals the string length; for example "é1" becomes two bytes, 0x3F 0x31.
        /// </summary>
        protected override async void InternalSend(string command)
        {
            // Convert command to binary data. If set as UTF8, some char will be countend as 2 instead of 1
            var characteristicBinaryValue = Encoding.ASCII.GetBytes(command).AsBuffer();

            // Starts as Unreachable so that a missing RX characteristic falls through to the error
            // log without any write being attempted.
            GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
            if (_rxGattCharacteristic != null)
            {
                status = await _rxGattCharacteristic.WriteValueAsync(characteristicBinaryValue);
            }

            if (status != GattCommunicationStatus.Success)
            {
                // This method is async void: an exception thrown here would end the process, so the
                // failure is only logged; the reply read that follows ends with
                // DeviceNotConnectedException once the link is seen down, or with a timeout.
                Logger.Error($"{LogPrefix} Error writing BLE device. Command '{command}'. Device not reachable.");
            }
        }

        #endregion

        /// <summary>
        /// A failure in the TLC service setup stops the connect and propagates to ConnectAsync. A
        /// missing battery service or characteristic is only logged, because that lookup runs after
        /// OnConnected.
        /// </summary>
        private async Task BleSubscribe()
        {
            // Find TLC service
            try
            {
                await InitializeTlcService();
            }
            catch
            {
                Logger.Error($"{LogPrefix} Could not initialize TLC service");
                throw;
            }

            // The flags are set before OnConnected so that its handlers already see IsConnected as
            // true.
            _isSubscribed = true;
            _isConnected = true;
            lock (this)
            {
                IsConnecting = false;
            }
            OnConnected();

            // Find battery service
            await InitializeBatteryService();
        }

        /// <summary>
        /// Takes the first service matching the UUID. Unreachable maps to the unreachable exception
        /// and any other failing status to the connection exception. RX is set up before TX, so if
        /// RX cannot be found, notifications are never enabled.
        /// </summary>
        private async Task InitializeTlcService()
        {
            var services = await _bluetoothLeDevice.GetGattServicesForUuidAsync(DallavelBle.TlcServiceUuid);
            switch (services.Status)
            {
                case GattCommunicationStatus.Success:
                    _tlcService = services.Services.First();
                    Logger.Trace($"{LogPrefix} TLC service available");
                    break;
                case GattCommunicationStatus.Unreachable:
                    Logger.Error($"{LogPrefix} Could not connect to BLE TLC service : {services.Status}");
                    throw new TlcConnectorApi.DeviceCommunicationBleUnreachableException();
                default:
                    Logger.Error($"{LogPrefix} Could not connect to BLE TLC service : {services.Status}");
                    throw new TlcConnectorApi.DeviceCommunicationBleConnectionException();
            }

            try
            {
                await InitializeRxCharacteristic(_tlcService);
            }
            catch (Exception ex)
            {
                Logger.Error($"{LogPrefix} Could not initialize UART RX characteristic");
                Logger.Trace($"Details : {ex.Message}");
                throw;
            }

            try
            {
                await InitializeTxCharacteristic(_tlcService);
            }
            catch (Exception ex)
            {
                Logger.Error($"{LogPrefix} Could not initialize UART TX characteristic");
                Logger.Trace($"Details : {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Only locates and stores the characteristic, using the first match for the UUID; nothing
        /// checks here that it accepts writes.
        /// </summary>
        private async Task InitializeRxCharacteristic(GattDeviceService service)
        {
            var characteristics = await service.GetCharacteristicsForUuidAsync(DallavelBle.TlcRxCharacteristicUuid);
            switch (characteristics.Status)
            {
                case GattCommunicationStatus.Success:
                    _rxGattCharacteristic = characteristics.Characteristics.First();
                    Logger.Trace($"{LogPrefix} TLC RX characteristic available");
                    break;
                case GattCommunicationStatus.Unreachable:
                    Logger.Error($"{LogPrefix} Could not connect to BLE TLC RX characteristic : {characteristics.Status}");
                    throw new TlcConnectorApi.DeviceCommunicationBleUnreachableException();
                default:
                    Logger.Error($"{LogPrefix} Could not connect to BLE TLC RX characteristic : {characteristics.Status}");
                    throw new TlcConnectorApi.DeviceCommunicationBleConnectionException();
            }
        }

        /// <summary>
        /// Besides locating the characteristic, this step enables notifications, which is what
        /// makes incoming data flow. It runs last in InitializeTlcService, after RX is known.
        /// </summary>
        private async Task InitializeTxCharacteristic(GattDeviceService service)
        {
            var characteristics = await service.GetCharacteristicsForUuidAsync(DallavelBle.TlcTxCharacteristicUuid);
            switch (characteristics.Status)
            {
                case GattCommunicationStatus.Success:
                    _txGattCharacteristic = characteristics.Characteristics.First();
                    Logger.Trace($"{LogPrefix} TLC TX characteristic available");
                    break;
                case GattCommunicationStatus.Unreachable:
                    Logger.Error($"{LogPrefix} Could not connect to BLE TLC TX characteristic : {characteristics.Status}");
                    throw new TlcConnectorApi.DeviceCommunicationBleUnreachableException();
                default:
                    Logger.Error($"{LogPrefix} Could not connect to BLE TLC TX characteristic : {characteristics.Status}");
                    throw new TlcConnectorApi.DeviceCommunicationBleConnectionException();
            }

            // Ensure that uart TX supports notify.
            if (!_txGattCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            {
                Logger.Error(
                    $"{LogPrefix} Device has the TX caracteristic but it " +
                    "doesn't notify. Please update the device to be compatible with notify property.");
                throw new TlcConnectorApi.DeviceCommunicationBleConnectionException();
            }

            // Subscribe to notify events from the uart tx characteristic; without them no data
            // would ever arrive.
            if (await SubscribeCharacteristic(_txGattCharacteristic, TxGattCharacteristicOnValueChanged) != GattCommunicationStatus.Success)
            {
                Logger.Error($"{LogPrefix} Could not subscribe to BLE TLC TX characteristic");
                throw new TlcConnectorApi.DeviceCommunicationBleConnectionException();
            }
        }

        private async Task<GattCommunicationStatus> SubscribeCharacteristic(GattCharacteristic characteristic, TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> handler)
        {
            // The status is returned to the caller. The handler is attached even if the descriptor
            // write failed.
            var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify);

            characteristic.ValueChanged += handler;
            return status;
        }

        /// <summary>
        /// The handler is removed whatever status the descriptor write returns.
        /// </summary>
        private async Task UnsubscribeCharacteristic(GattCharacteristic characteristic, TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> handler)
        {
            var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.None);

            characteristic.ValueChanged -= handler;
        }

        /// <summary>
        /// Each lookup failure here is logged and returns without throwing, leaving BatteryLevel as
        /// it was. On success it reads the current level once and then subscribes, so later changes
        /// arrive through BatteryLevelCharacteristicOnValueChanged; the status of that subscription
        /// is discarded.
        /// </summary>
        private async Task InitializeBatteryService()
        {
            var services = await _bluetoothLeDevice.GetGattServicesForUuidAsync(GattServiceUuids.Battery);
            // A device without the service answers Success with an empty list.
            if (services.Status == GattCommunicationStatus.Success && services.Services.Any())
            {
                _batteryService = services.Services.First();
                Logger.Trace($"{LogPrefix} battery service available");
            }
            else
            {
                Logger.Error($"{LogPrefix} Could not connect to BLE battery service : {services.Status}");
                return;
            }

            var characteristics = await _batteryService.GetCharacteristicsForUuidAsync(GattCharacteristicUuids.BatteryLevel);
            if (characteristics.Status == GattCommunicationStatus.Success && characteristics.Characteristics.Any())
            {
                _batteryCharacteristic = characteristics.Characteristics.First();
                Logger.Trace($"{LogPrefix} battery characteristic available");
            }
            else
            {
                Logger.Error($"{LogPrefix} Could not connect to BLE battery characteristic : {characteristics.Status}");
                return;
            }

            // This first read fills BatteryLevel before any notification arrives, taking the first
            // byte just as the change handler does.
            BatteryLevel =
                (await _batteryCharacteristic.ReadValueAsync()).Value.ToArray()[0];

            await SubscribeCharacteristic(_batteryCharacteristic,
                BatteryLevelCharacteristicOnValueChanged);
        }

        /// <summary>
        /// Locates the standard Tx Power service and its Tx Power Level characteristic and stores
        /// them, taking the first match of each. Failures are logged and return without throwing,
        /// and no value is read or subscribed.
        /// </summary>
        private async Task InitializeTxPowerService()
        {
            var services = await _bluetoothLeDevice.GetGattServicesForUuidAsync(GattServiceUuids.TxPower);
            if (services.Status == GattCommunicationStatus.Success)
            {
                _txPowerService = services.Services.First();
                Logger.Trace($"{LogPrefix} TX power service available");
            }
            else
            {
                Logger.Error($"{LogPrefix} Could not connect to BLE TX power service : {services.Status}");
                return;
            }

            var characteristics = await _txPowerService.GetCharacteristicsForUuidAsync(GattCharacteristicUuids.TxPowerLevel);
            if (characteristics.Status == GattCommunicationStatus.Success)
            {
                _txPowerCharacteristic = characteristics.Characteristics.First();
                Logger.Trace($"{LogPrefix} TX power characteristic available");
            }
            else
            {
                Logger.Error($"{LogPrefix} Could not connect to BLE TX power characteristic");
            }
        }
    }
}
