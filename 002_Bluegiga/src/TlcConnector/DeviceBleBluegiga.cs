using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TlcConnectorApi;
using NLog;

namespace TlcConnector
{
    /// <summary>
    /// Connection is done in a chain of events: connect, connection accepted, service discovery,
    /// TLC characteristic discovery, TX notification subscribe, then optionally the battery
    /// service. IsConnecting stays true until that chain finishes or fails.
    /// </summary>
    public class DeviceBleBluegiga : DeviceBle
    {
        #region public members

        /// <summary>
        ///     The Bluegiga connection
        /// </summary>
        private BluegigaConnection _connection;

        /// <summary>
        ///     True if the notification for measurement value was subscribed
        /// </summary>
        private bool _subscribed;

        /// <summary>
        ///     Constructor
        /// </summary>
        public DeviceBleBluegiga()
        {
        }

        #endregion

        #region properties


        #region private properties

        /// <summary>
        ///     UART service of the device
        ///     this service is discovered when connecting to the device
        /// </summary>
        private BluegigaService _uartService;

        /// <summary>
        ///     TX characteristic of the device
        ///     this characteristic is discovered when connecting to the device
        /// </summary>
        private BluegigaCharacteristic _txCharacteristic;

        /// <summary>
        ///     Configuration for TX
        ///     this characteristic is discovered when connecting to the device
        /// </summary>
        private BluegigaCharacteristic _txConfigCharacteristic;

        /// <summary>
        ///     RX characteristic of the device
        ///     this characteristic is discovered when connecting to the device
        /// </summary>
        private BluegigaCharacteristic _rxCharacteristic;

        /// <summary>
        ///     Battery service of the device
        ///     this service is discovered when connecting to the device
        /// </summary>
        private BluegigaService _batteryService;


        /// <summary>
        ///     Battery level characteristic of the device
        ///     this characteristic is discovered when connecting to the device
        /// </summary>
        private BluegigaCharacteristic _batteryLevelCharacteristic;

        private BluegigaCharacteristic _batteryLevelConfigCharacteristic;

        #endregion

        #region public properties

        protected string LogPrefix => $"{Name} {Label} :";
        public override double Rssi { get; protected set; }
        public override bool HasRssi => true;
        /// <summary>
        /// The first 6 bytes of the little-endian ulong form the BLE address; the upper 2 bytes are
        /// padding.
        /// </summary>
        public byte[] AddressArray => BitConverter.GetBytes(BluetoothAddress).Take(6).ToArray();

        #endregion


        #region getters

        /// <summary>
        ///     Gets the characteristics
        ///     the device is connected when it is connected, it subscribed
        ///     and the characteristics are found
        /// </summary>
        public override bool IsConnected => _connection != null
                                            && _connection.IsConnected
                                            && _subscribed
                                            && _rxCharacteristic != null
                                            && _txCharacteristic != null;


        #endregion

        #endregion

        #region private members

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();


        #endregion

        #region DeviceBLE members

        /// <summary>
        ///     Connect the device
        /// </summary>
        public override Task ConnectAsync()
        {
            Logger.Trace($"{LogPrefix} ConnectAsync()");
            // The lock together with IsConnecting keeps more than one connection attempt from
            // running at the same time.
            lock (this)
            {
                if (!IsConnected && !IsConnecting)
                {
                    IsConnecting = true;
                    Logger.Info($"{LogPrefix} Trying to connect...");
                    // Unsubscribe to avoid unintentional trigger
                    BleUnsubscibe(false);

                    // Set connection accepted event and address
                    BluegigaWorker.Instance.ConnectionAccepted -= OnConnectionAccepted;
                    BluegigaWorker.Instance.ConnectionAccepted += OnConnectionAccepted;

                    // Try async connection
                    // The result will be in OnConnectionAccepted 
                    Task.Run(() =>
                    {
                        try
                        {
                            // This only sends the request. Success is reported later through
                            // ConnectionAccepted.
                            BluegigaWorker.Instance.Connect(AddressArray, AddressType, 100, 250, 1050, 1);
                        }
                        catch (DallavelException)
                        {
                            Logger.Error($"{LogPrefix} Connection failed");

                            BluegigaWorker.Instance.ConnectionAccepted -= OnConnectionAccepted;
                            IsConnecting = false;
                        }
                    });
                }
            }

            // This returns at once. Completion is only visible through IsConnecting and
            // IsConnected.
            return Task.FromResult<object>(null);
        }

        /// <summary>
        ///     Disconnect the device
        /// </summary>
        public override void Disconnect()
        {
            Logger.Trace($"{LogPrefix} Disconnect()");
            IsConnecting = false;
            if (_connection != null)
                Task.Run(() =>
                {
                    try
                    {
                        // Unsubscribing online writes to the device, so it is done in the
                        // background and failures are ignored.
                        BleUnsubscibe(true);
                    }
                    catch
                    {
                    }

                    // Disconnect
                    try
                    {
                        _connection.Disconnect();
                    }
                    catch
                    {
                    }

                    // This is cleared only after disconnecting, and it runs on the worker thread,
                    // so _connection may still be set briefly after Disconnect returns.
                    _connection = null;
                });
        }


        /// <summary>
        ///     Unsubscibe characteristics if needed
        /// </summary>
        /// <param name="online"></param>
        public override void BleUnsubscibe(bool online)
        {
            if (_txCharacteristic != null && _txConfigCharacteristic != null)
            {
                try
                {
                    // When offline, only local handlers and references are dropped, and nothing is
                    // written over the link.
                    if (online) _connection.UnsubscribeNotification(_txCharacteristic, _txConfigCharacteristic);
                }
                catch
                {
                }

                _txCharacteristic.CharacteristicValueUpdated -= OnTxCharacteristicValueUpdated;
                _txCharacteristic = null;
                _txConfigCharacteristic = null;
            }

            // RX has no subscription, so it is always cleared.
            _rxCharacteristic = null;
            if (_batteryLevelCharacteristic != null && _batteryLevelConfigCharacteristic != null)
            {
                try
                {
                    if (online) _connection.UnsubscribeNotification(_batteryLevelCharacteristic, _batteryLevelConfigCharacteristic);
                }
                catch
                {
                }

                _batteryLevelCharacteristic.CharacteristicValueUpdated -= OnBatteryLevelCharacteristicValueUpdated;
                _batteryLevelCharacteristic = null;
                _batteryLevelConfigCharacteristic = null;
            }

            _subscribed = false;
        }
        

        public override void RefreshRssi()
        {
            try
            {
                Rssi = _connection?.GetRssi() ?? 0;
            }
            catch
            {
            }
        }

        #endregion

        #region private methods

        /// <summary>
        ///     Uses the connection accepted event to attach it to the device
        ///     actually discovers services
        /// </summary>
        /// <param name="connection"></param>
        private void OnConnectionAccepted(BluegigaConnection connection)
        {
            Logger.Trace($"{LogPrefix} OnConnectionAccepted(BluegigaConnection connection)");
            // Check if the connection accepted event +
            // is for this device (address of the device is specified in the connection request)
            if (connection.Address.SequenceEqual(AddressArray))
            {
                // Remove the event
                BluegigaWorker.Instance.ConnectionAccepted -= OnConnectionAccepted;

                // Handlers on a previous connection object are detached so its events cannot
                // affect this device.
                if (_connection != null)
                {
                    _connection.Connected -= OnConnected;
                    _connection.Disconnected -= OnDisconnected;
                }

                _connection = connection;
                // Connection has been accepted
                if (IsConnecting)
                {
                    // Capture the device connection
                    Logger.Info($"{LogPrefix} Connection accepted for " + Utils.ByteArrayToHexString(connection.Address));
                    _connection.Connected += OnConnected;
                    _connection.Disconnected += OnDisconnected;

                    // Check that this event is removed already
                    _connection.ServiceDiscoveryFinished -= OnServiceDiscoveryFinished;

                    try
                    {
                        // Attach the event
                        _connection.ServiceDiscoveryFinished += OnServiceDiscoveryFinished;

                        // Discover services
                        _connection.ServiceDiscovery();
                    }
                    catch
                    {
                        _connection.ServiceDiscoveryFinished -= OnServiceDiscoveryFinished;
                        Logger.Error($"{LogPrefix} Error discovering services");

                        // Finished the connection process
                        IsConnecting = false;

                        // Disconnect
                        Disconnect();
                    }
                }
                else
                {
                    // Disconnect if not connecting
                    Disconnect();
                }
            }
        }

        /// <summary>
        ///     After connecting, nothing more to do besides than wait for the discovery of services
        /// </summary>
        /// <param name="sender"></param>
        private void OnConnected(BluegigaConnection sender)
        {
            Logger.Info($"{LogPrefix} Connected");
        }

        /// <summary>
        ///     When disconnected event is received, device must be flagged as disconnected
        /// </summary>
        /// <param name="sender"></param>
        private void OnDisconnected(BluegigaConnection sender)
        {
            Logger.Trace($"{LogPrefix} OnDisconnected(BluegigaConnection sender)");
            BleUnsubscibe(false);
            IsConnecting = false;
            Logger.Info($"{LogPrefix} Disconnected");
        }

        /// <summary>
        ///     Handles the service discovery finished event
        ///     to find the TLC service and the characteristics within
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="services"></param>
        private void OnServiceDiscoveryFinished(object sender, IEnumerable<BluegigaService> services)
        {
            // Discovery events are shared on the connection, so each handler detaches itself
            // before doing anything else.
            _connection.ServiceDiscoveryFinished -= OnServiceDiscoveryFinished;

            // Find the TLC service and discover the characteristics
            foreach (BluegigaService service in services)
            {
                if (service.Uuid.Equals(DallavelBle.TlcServiceUuidRaw, StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.Trace($"{LogPrefix} Found attribute group for TLC service");
                    // TLC service is found
                    _uartService = service;
                }
                else if (service.Uuid.Equals("180f", StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.Trace($"{LogPrefix} Found attribute group for battery service");
                    // Battery service found
                    _batteryService = service;
                }
            }

            // Check if services were found
            if (_uartService != null)
            {
                _connection.CharacteristicDiscoveryFinished += OnTlcServiceCharacteristicDiscoveryFinished;
                try
                {
                    _connection.CharacteristicDiscovery(_uartService);
                }
                catch
                {
                    Disconnect();
                }
            }
            else
            {
                // The link is of no use without the service, so it is closed.
                Logger.Error($"{LogPrefix} Could not find TLC UART service");
                lock (this)
                {
                    IsConnecting = false;
                }
                Disconnect();
            }
        }

        /// <summary>
        ///     Handle the characteristic discovery finished event
        ///     to get the TX, TX configuration and RX characteristic
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="characteristics"></param>
        private void OnTlcServiceCharacteristicDiscoveryFinished(object sender, IEnumerable<BluegigaCharacteristic> characteristics)
        {
            _connection.CharacteristicDiscoveryFinished -= OnTlcServiceCharacteristicDiscoveryFinished;

            // Find the TX and RX characteristics and the TX configuration
            foreach (BluegigaCharacteristic characteristic in characteristics)
            {
                if (characteristic.Uuid.Equals(DallavelBle.TlcTxCharacteristicUuidRaw, StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.Trace($"{LogPrefix} Found TX characteristic");
                    // TX characteristic is found

                    _txCharacteristic = characteristic;
                    _txCharacteristic.CharacteristicValueUpdated += OnTxCharacteristicValueUpdated;
                }
                else if (characteristic.Uuid.Equals("2902",
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.Trace($"{LogPrefix} Found TX configuration characteristic");
                    // Configuration for TX is found
                    _txConfigCharacteristic = characteristic;
                }
                else if (characteristic.Uuid.Equals(DallavelBle.TlcRxCharacteristicUuidRaw, StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.Trace($"{LogPrefix} Found RX characteristic");
                    // RX characteristic is found
                    _rxCharacteristic = characteristic;
                }
            }

            // Check if TX and TX configuration and RX were found
            if (_txConfigCharacteristic != null && _txCharacteristic != null && _rxCharacteristic != null)
            {
                // Subscription finishes when the CCCD write completes, which is handled in
                // TxConfigCharacteristicOnWriteFinished.
                _connection.CaracteristicWriteFinished += TxConfigCharacteristicOnWriteFinished;
                try
                {
                    _connection.SubscribeNotification(_txCharacteristic, _txConfigCharacteristic);
                }
                catch
                {
                    Disconnect();
                }
            }
            else
            {
                // This branch runs when TX, its configuration or RX is missing; the link is of no
                // use then, so it is closed.
                Logger.Error($"{LogPrefix} Could not find RX characteristic");
                lock (this)
                {
                    IsConnecting = false;
                }
                Disconnect();
            }
        }

        /// <summary>
        ///     Handle the characteristic discovery finished event
        ///     to get the Battery level characteristic
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="characteristics"></param>
        private void OnBatteryServiceCharacteristicDiscoveryFinished(object sender, IEnumerable<BluegigaCharacteristic> characteristics)
        {
            _connection.CharacteristicDiscoveryFinished -= OnBatteryServiceCharacteristicDiscoveryFinished;

            // Find the battery level characteristic and its configuration
            foreach (BluegigaCharacteristic characteristic in characteristics)
            {
                // This is the standard GATT battery level characteristic.
                if (characteristic.Uuid.Equals("2A19", StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.Trace($"{LogPrefix} Found battery level characteristic");
                    // Battery level characteristic is found

                    _batteryLevelCharacteristic = characteristic;
                    _batteryLevelCharacteristic.CharacteristicValueUpdated += OnBatteryLevelCharacteristicValueUpdated;
                }
                else if (characteristic.Uuid.Equals("2902",
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.Trace($"{LogPrefix} Found battery level configuration characteristic");
                    // Configuration for battery level is found
                    _batteryLevelConfigCharacteristic = characteristic;
                }
            }

            // Check if battery level and its configuration were found
            if (_batteryLevelConfigCharacteristic != null && _batteryLevelCharacteristic != null)
            {
                _connection.CaracteristicWriteFinished += BatteryLevelOnSubscribed;
                try
                {
                    _connection.SubscribeNotification(_batteryLevelCharacteristic, _batteryLevelConfigCharacteristic);
                }
                catch
                {
                    _connection.CaracteristicWriteFinished -= BatteryLevelOnSubscribed;
                    OnConnected();
                }
            }
            else
            {
                OnConnected();
            }
        }

        /// <summary>
        ///     Handles the characteristic write finished event of characteristic TX configuration: the device is
        ///     subscribed, then the battery service characteristics are discovered
        /// </summary>
        /// <param name="sender"></param>
        private void TxConfigCharacteristicOnWriteFinished(BluegigaConnection sender)
        {
            _connection.CaracteristicWriteFinished -= TxConfigCharacteristicOnWriteFinished;

            Logger.Info($"{LogPrefix} Subscribed, ready to use");
            // This marks the device usable, and IsConnecting is released before the optional
            // battery setup.
            _subscribed = true;
            lock (this)
            {
                IsConnecting = false;
            }

            // Battery discovery failures are ignored because battery data is optional: without
            // it the instrument is attached at once.
            if (_batteryService != null)
            {
                _connection.CharacteristicDiscoveryFinished += OnBatteryServiceCharacteristicDiscoveryFinished;
                try
                {
                    _connection.CharacteristicDiscovery(_batteryService);
                }
                catch
                {
                    _connection.CharacteristicDiscoveryFinished -= OnBatteryServiceCharacteristicDiscoveryFinished;
                    OnConnected();
                }
            }
            else
            {
                OnConnected();
            }
        }

        /// <summary>
        /// This handler also fires OnConnected to attach the instrument; without a working battery
        /// service, the battery steps fire it instead.
        /// </summary>
        private void BatteryLevelOnSubscribed(BluegigaConnection sender)
        {
            _connection.CaracteristicWriteFinished -= BatteryLevelOnSubscribed;
            Logger.Info($"{LogPrefix} Battery level characteristic subscribed");
            _connection.CaracteristicReadFinished += BatteryLevelOnCaracteristicReadFinished;
            OnConnected();
        }

        private void BatteryLevelOnCaracteristicReadFinished(BluegigaConnection sender, string value)
        {
            // This throws if the value read is not an integer.
            BatteryLevel = int.Parse(value);
        }

        /// <summary>
        ///     Handle characteristic value updated event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="value"></param>
        private void OnTxCharacteristicValueUpdated(object sender, byte[] value)
        {
            // Notification bytes are decoded with the system ANSI code page. Commands are sent as
            // ASCII.
            TriggerDataReceived(Encoding.Default.GetString(value));
        }

        /// <summary>
        ///     Handle characteristic value updated event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="value"></param>
        private void OnBatteryLevelCharacteristicValueUpdated(object sender, byte[] value)
        {
            // The battery level is the first byte of the notification.
            BatteryLevel = value[0];
        }


        /// <summary>
        ///     Writes the command to the RX characteristic
        /// </summary>
        /// <param name="command"></param>
        protected override void InternalSend(string command)
        {
            try
            {
                _connection.WriteCharacteristic(_rxCharacteristic, Encoding.ASCII.GetBytes(command));
            }
            catch (BluegigaWorkerNoDongle)
            {
                // When the dongle is missing, the failure is not passed on. Clearing the
                // characteristics makes IsConnected false, so the next send throws
                // DeviceNotConnectedException and a reply read ends with it after waiting.
                Logger.Error("Bluegiga dongle is not connected, device is therefore disconnected");
                _subscribed = false;
                _rxCharacteristic = null;
                _txCharacteristic = null;
                _txConfigCharacteristic = null;
                _batteryLevelCharacteristic = null;
                _batteryLevelConfigCharacteristic = null;
            }
        }

        #endregion
    }
}
