// Stand-in for WinRT Windows.Devices.Bluetooth.GenericAttributeProfile: the GATT services and
// characteristics of a simulated peripheral (see BluetoothLEDevice in Bluetooth.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    /// <summary>
    /// Models the GATT services and characteristics of a simulated device, with every call run on a
    /// Task rather than a WinRT async operation; characteristic lookups and notification switching
    /// first connect through the device, so a failed connection gives Unreachable.
    /// </summary>
    public enum GattCommunicationStatus
    {
        /// <summary>
        /// Lacks the AccessDenied status that WinRT has.
        /// </summary>
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        /// <summary>
        /// Lacks the Indicate value that WinRT has, so only notifications can be switched on.
        /// </summary>
        None = 0,
        Notify = 1
    }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        /// <summary>
        /// A subset of the WinRT flags, without Broadcast, Indicate and others; the values kept
        /// match WinRT.
        /// </summary>
        None = 0,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16
    }

    public static class GattServiceUuids
    {
        public static Guid Battery { get; } = new Guid("0000180f-0000-1000-8000-00805f9b34fb");

        public static Guid TxPower { get; } = new Guid("00001804-0000-1000-8000-00805f9b34fb");
    }

    public static class GattCharacteristicUuids
    {
        public static Guid BatteryLevel { get; } = new Guid("00002a19-0000-1000-8000-00805f9b34fb");

        public static Guid TxPowerLevel { get; } = new Guid("00002a07-0000-1000-8000-00805f9b34fb");
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }

        /// <summary>The services with the requested UUID; empty (with Success) when the device has none.</summary>
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }

        /// <summary>The characteristics with the requested UUID; empty (with Success) when the service has none.</summary>
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, IBuffer value)
        {
            Status = status;
            Value = value;
        }

        public GattCommunicationStatus Status { get; }

        /// <summary>The value read; null when the read failed.</summary>
        public IBuffer Value { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattDeviceService
    {
        private readonly List<GattCharacteristic> _characteristics = new List<GattCharacteristic>();

        internal GattDeviceService(BluetoothLEDevice device, Guid uuid)
        {
            Device = device;
            Uuid = uuid;
        }

        public BluetoothLEDevice Device { get; }

        public Guid Uuid { get; }

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            return Task.Run(() => Device.Connect()
                ? new GattCharacteristicsResult(GattCommunicationStatus.Success, _characteristics.Where(c => c.Uuid == characteristicUuid).ToList())
                : new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new List<GattCharacteristic>()));
        }

        internal GattCharacteristic Add(Guid uuid, GattCharacteristicProperties properties)
        {
            var characteristic = new GattCharacteristic(this, uuid, properties);
            _characteristics.Add(characteristic);
            return characteristic;
        }
    }

    public sealed class GattCharacteristic
    {
        private bool _notifying;

        internal GattCharacteristic(GattDeviceService service, Guid uuid, GattCharacteristicProperties properties)
        {
            Service = service;
            Uuid = uuid;
            CharacteristicProperties = properties;
        }

        public GattDeviceService Service { get; }

        public Guid Uuid { get; }

        public GattCharacteristicProperties CharacteristicProperties { get; }

        /// <summary>Raised for each notification once notifications are switched on.</summary>
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>Notifications are on and someone handles them (the link is then kept up).</summary>
        internal bool IsListened => _notifying && ValueChanged != null;

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            byte[] bytes = value.ToArray();
            return Task.Run(() => Service.Device.Write(this, bytes));
        }

        public Task<GattReadResult> ReadValueAsync()
        {
            return Task.Run(() => Service.Device.Read(this));
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return Task.Run(() =>
            {
                if (!Service.Device.Connect())
                {
                    return GattCommunicationStatus.Unreachable;
                }
                bool notify = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
                if (notify && (CharacteristicProperties & GattCharacteristicProperties.Notify) == 0)
                {
                    return GattCommunicationStatus.ProtocolError;
                }
                _notifying = notify;
                return GattCommunicationStatus.Success;
            });
        }

        internal void Notify(byte[] value)
        {
            if (_notifying)
            {
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(value.AsBuffer()));
            }
        }
    }
}
