// Stand-in for WinRT Windows.Devices.Bluetooth: a simulated TLC BLE peripheral of the stand-in machine
// folder (ble/<name>, see StandInFolder.cs) reached by its Bluetooth address. The link comes up on
// the first GATT request and follows the file's Link key; while notifications are subscribed a
// dropped link comes back by itself when Link returns to 1. Commands written to the RX
// characteristic go to a TlcGauge; its replies are notified on TX in 20-byte pieces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StandIn.Bluetooth;
using StandIn.Devices;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1
    }

    /// <summary>
    /// Only two of the WinRT error values are defined in this stub; WinRT also has values such as
    /// ResourceInUse, DeviceNotConnected and OtherError.
    /// </summary>
    public enum BluetoothError
    {
        Success = 0,
        RadioNotAvailable = 1
    }

    public sealed class BluetoothSignalStrengthFilter
    {
        /// <summary>Advertisements weaker than this are not reported.</summary>
        public short? InRangeThresholdInDBm { get; set; }

        public short? OutOfRangeThresholdInDBm { get; set; }

        public TimeSpan? OutOfRangeTimeout { get; set; }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        /// <summary>
        /// The piece size is fixed at the payload of the default 23-byte ATT MTU; on real hardware
        /// the size of a notification follows the MTU negotiated with the peripheral.
        /// </summary>
        private const int NotificationSize = 20;
        private const int ConnectionIntervalMs = 15;

        private readonly object _lock = new object();
        private readonly string _file;
        private readonly TlcGauge _gauge;
        private readonly Timer _monitor;
        private readonly GattDeviceService[] _services;
        private readonly GattCharacteristic _rx;
        private readonly GattCharacteristic _tx;
        private readonly GattCharacteristic _battery;
        private Task _notifications = Task.CompletedTask;
        private int _lastBatteryPercent;
        private bool _disposed;

        private BluetoothLEDevice(Peripheral peripheral)
        {
            _file = peripheral.File;
            BluetoothAddress = peripheral.Address;
            _lastBatteryPercent = peripheral.BatteryPercent;

            var tlc = new GattDeviceService(this, peripheral.ServiceUuid);
            _rx = tlc.Add(peripheral.RxUuid, GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse);
            _tx = tlc.Add(peripheral.TxUuid, GattCharacteristicProperties.Notify);
            var battery = new GattDeviceService(this, GattServiceUuids.Battery);
            _battery = battery.Add(GattCharacteristicUuids.BatteryLevel, GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify);
            _services = peripheral.BatteryService ? new[] { tlc, battery } : new[] { tlc };

            _gauge = new TlcGauge(_file);
            _gauge.Spontaneous += OnSpontaneous;
            _monitor = new Timer(_ => Monitor(), null, 200, 200);
        }

        public ulong BluetoothAddress { get; }

        public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Disconnected;

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        /// <summary>The peripheral with this address, or null when there is none (or no radio that is on).</summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return Task.Run(() =>
            {
                if (!StandInFolder.RadioOn)
                {
                    return null;
                }
                Peripheral peripheral = Peripheral.Find(bluetoothAddress);
                return peripheral == null ? null : new BluetoothLEDevice(peripheral);
            });
        }

        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            return Task.Run(() => Connect()
                ? new GattDeviceServicesResult(GattCommunicationStatus.Success, _services.Where(s => s.Uuid == serviceUuid).ToList())
                : new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new List<GattDeviceService>()));
        }

        /// <summary>Brings the link up if the peripheral can be reached; false when it cannot.</summary>
        internal bool Connect()
        {
            bool? reachable = Reachable();
            bool up = reachable ?? ConnectionStatus == BluetoothConnectionStatus.Connected;
            SetConnected(up);
            return up;
        }

        internal GattCommunicationStatus Write(GattCharacteristic characteristic, byte[] value)
        {
            if (!Connect())
            {
                return GattCommunicationStatus.Unreachable;
            }
            if ((characteristic.CharacteristicProperties
                & (GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse)) == 0)
            {
                return GattCommunicationStatus.ProtocolError;
            }
            if (characteristic == _rx)
            {
                string reply = _gauge.Answer(Encoding.ASCII.GetString(value));
                if (reply != null)
                {
                    Notify(_tx, Encoding.ASCII.GetBytes(reply));
                }
            }
            return GattCommunicationStatus.Success;
        }

        internal GattReadResult Read(GattCharacteristic characteristic)
        {
            if (!Connect())
            {
                return new GattReadResult(GattCommunicationStatus.Unreachable, null);
            }
            if ((characteristic.CharacteristicProperties & GattCharacteristicProperties.Read) == 0)
            {
                return new GattReadResult(GattCommunicationStatus.ProtocolError, null);
            }
            Peripheral.TryLoad(_file, out Peripheral peripheral);
            int percent = peripheral?.BatteryPercent ?? _lastBatteryPercent;
            return new GattReadResult(GattCommunicationStatus.Success, new Storage.Streams.ByteBuffer(new[] { (byte)percent }));
        }

        /// <summary>
        /// Queues a value to notify after what is already queued, in 20-byte pieces, one per
        /// connection interval, so a reply follows the write that asked for it.
        /// </summary>
        private void Notify(GattCharacteristic characteristic, byte[] value)
        {
            lock (_lock)
            {
                _notifications = _notifications.ContinueWith(_ => SendPieces(characteristic, value), TaskScheduler.Default).Unwrap();
            }
        }

        private async Task SendPieces(GattCharacteristic characteristic, byte[] value)
        {
            for (int i = 0; i < value.Length || i == 0; i += NotificationSize)
            {
                await Task.Delay(ConnectionIntervalMs);
                if (ConnectionStatus != BluetoothConnectionStatus.Connected)
                {
                    return;
                }
                characteristic.Notify(value.Skip(i).Take(NotificationSize).ToArray());
            }
        }

        private void OnSpontaneous(string reply)
        {
            if (Reachable() == true)
            {
                Notify(_tx, Encoding.ASCII.GetBytes(reply));
            }
        }

        /// <summary>True or false when known, null when the file cannot be read just now.</summary>
        private bool? Reachable()
        {
            if (!StandInFolder.RadioOn)
            {
                return false;
            }
            if (!Peripheral.TryLoad(_file, out Peripheral peripheral))
            {
                return null;
            }
            return peripheral != null && peripheral.Link;
        }

        private void Monitor()
        {
            bool? reachable = Reachable();
            if (!reachable.HasValue)
            {
                return;
            }
            if (!reachable.Value)
            {
                SetConnected(false);
                return;
            }
            if (ConnectionStatus == BluetoothConnectionStatus.Disconnected && (_tx.IsListened || _battery.IsListened))
            {
                SetConnected(true);
            }
            if (ConnectionStatus == BluetoothConnectionStatus.Connected
                && Peripheral.TryLoad(_file, out Peripheral peripheral) && peripheral != null
                && peripheral.BatteryPercent != _lastBatteryPercent)
            {
                _lastBatteryPercent = peripheral.BatteryPercent;
                Notify(_battery, new[] { (byte)peripheral.BatteryPercent });
            }
        }

        private void SetConnected(bool connected)
        {
            var status = connected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;
            lock (_lock)
            {
                if (_disposed || ConnectionStatus == status)
                {
                    return;
                }
                ConnectionStatus = status;
                Peripheral.CountConnection(BluetoothAddress, connected ? 1 : -1);
            }
            ConnectionStatusChanged?.Invoke(this, null);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                if (ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    ConnectionStatus = BluetoothConnectionStatus.Disconnected;
                    Peripheral.CountConnection(BluetoothAddress, -1);
                }
            }
            _monitor.Dispose();
            _gauge.Dispose();
        }
    }
}
