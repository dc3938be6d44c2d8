// Stand-in for WinRT Windows.Devices.Bluetooth.Advertisement: a watcher that, while started, reports
// every 500 ms each advertising simulated peripheral of the stand-in machine folder (ble/<name>,
// see StandInFolder.cs) that passes its filters. It aborts with RadioNotAvailable when the
// Bluetooth radio (bluetooth/radio) is absent or off.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using StandIn.Bluetooth;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive = 0,
        Active = 1
    }

    /// <summary>
    /// Only two of the WinRT advertisement types are defined in this stub; WinRT also has directed,
    /// scannable, non-connectable and extended kinds.
    /// </summary>
    public enum BluetoothLEAdvertisementType
    {
        ConnectableUndirected = 0,
        ScanResponse = 4
    }

    /// <summary>
    /// WinRT also has Stopping (2), which this stub never uses: Stop goes straight from Started to
    /// Stopped.
    /// </summary>
    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created = 0,
        Started = 1,
        Stopped = 3,
        Aborted = 4
    }

    public sealed class BluetoothLEManufacturerData
    {
        public ushort CompanyId { get; set; }

        public IBuffer Data { get; set; } = new byte[0].AsBuffer();
    }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; } = "";

        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();

        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
    }

    public sealed class BluetoothLEAdvertisementFilter
    {
        /// <summary>
        /// What an advertisement must carry: this local name if set, manufacturer data of each
        /// company (starting with the given bytes), each service UUID.
        /// </summary>
        public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(BluetoothLEAdvertisementType type, ulong address, short rssi, BluetoothLEAdvertisement advertisement)
        {
            AdvertisementType = type;
            BluetoothAddress = address;
            RawSignalStrengthInDBm = rssi;
            Advertisement = advertisement;
        }

        public BluetoothLEAdvertisementType AdvertisementType { get; }

        public ulong BluetoothAddress { get; }

        public short RawSignalStrengthInDBm { get; }

        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        internal BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error)
        {
            Error = error;
        }

        public BluetoothError Error { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private const int ScanPeriodMs = 500;

        private readonly object _lock = new object();
        private Timer _timer;

        public BluetoothLEScanningMode ScanningMode { get; set; } = BluetoothLEScanningMode.Passive;

        public BluetoothLEAdvertisementFilter AdvertisementFilter { get; } = new BluetoothLEAdvertisementFilter();

        public BluetoothSignalStrengthFilter SignalStrengthFilter { get; } = new BluetoothSignalStrengthFilter();

        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            lock (_lock)
            {
                if (Status == BluetoothLEAdvertisementWatcherStatus.Started)
                {
                    return;
                }
                if (!StandInFolder.RadioOn)
                {
                    Status = BluetoothLEAdvertisementWatcherStatus.Aborted;
                    RaiseStopped(BluetoothError.RadioNotAvailable);
                    return;
                }
                Status = BluetoothLEAdvertisementWatcherStatus.Started;
                _timer = new Timer(_ => Scan(), null, 0, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (Status != BluetoothLEAdvertisementWatcherStatus.Started)
                {
                    return;
                }
                Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
                _timer.Dispose();
                _timer = null;
                RaiseStopped(BluetoothError.Success);
            }
        }

        /// <summary>Raised on a pool thread, as WinRT raises its events on its own threads.</summary>
        private void RaiseStopped(BluetoothError error)
        {
            var args = new BluetoothLEAdvertisementWatcherStoppedEventArgs(error);
            ThreadPool.QueueUserWorkItem(_ => Stopped?.Invoke(this, args));
        }

        private void Scan()
        {
            if (!StandInFolder.RadioOn)
            {
                lock (_lock)
                {
                    if (Status == BluetoothLEAdvertisementWatcherStatus.Started)
                    {
                        Status = BluetoothLEAdvertisementWatcherStatus.Aborted;
                        _timer.Dispose();
                        _timer = null;
                        RaiseStopped(BluetoothError.RadioNotAvailable);
                    }
                }
                return;
            }

            foreach (Peripheral peripheral in Peripheral.All())
            {
                if (!peripheral.Advertising || Peripheral.IsConnected(peripheral.Address))
                {
                    continue;
                }
                BluetoothLEAdvertisement advertisement = Advertise(peripheral);
                // Only the in-range threshold is applied here; the out-of-range threshold and
                // timeout, which WinRT uses to decide that a device has gone, are ignored.
                short? threshold = SignalStrengthFilter.InRangeThresholdInDBm;
                if ((threshold.HasValue && peripheral.Rssi < threshold.Value) || !Passes(advertisement))
                {
                    continue;
                }
                // Active scanning asks for the scan response, which carries name and manufacturer data.
                var type = ScanningMode == BluetoothLEScanningMode.Active
                    ? BluetoothLEAdvertisementType.ScanResponse
                    : BluetoothLEAdvertisementType.ConnectableUndirected;
                if (Status != BluetoothLEAdvertisementWatcherStatus.Started)
                {
                    return;
                }
                // In active mode WinRT reports the advertisement and its scan response as separate
                // events; this stub raises a single event per peripheral and scan, typed
                // ScanResponse.
                Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(type, peripheral.Address, peripheral.Rssi, advertisement));
            }

            lock (_lock)
            {
                _timer?.Change(ScanPeriodMs, Timeout.Infinite);
            }
        }

        private static BluetoothLEAdvertisement Advertise(Peripheral peripheral)
        {
            var advertisement = new BluetoothLEAdvertisement { LocalName = peripheral.LocalName };
            advertisement.ManufacturerData.Add(new BluetoothLEManufacturerData
            {
                CompanyId = peripheral.CompanyId,
                Data = peripheral.ManufacturerData().AsBuffer()
            });
            advertisement.ServiceUuids.Add(peripheral.ServiceUuid);
            return advertisement;
        }

        private bool Passes(BluetoothLEAdvertisement advertisement)
        {
            BluetoothLEAdvertisement filter = AdvertisementFilter.Advertisement;
            if (!string.IsNullOrEmpty(filter.LocalName) && filter.LocalName != advertisement.LocalName)
            {
                return false;
            }
            foreach (BluetoothLEManufacturerData wanted in filter.ManufacturerData)
            {
                byte[] prefix = wanted.Data.ToArray();
                if (!advertisement.ManufacturerData.Any(d => d.CompanyId == wanted.CompanyId
                    && d.Data.ToArray().Take(prefix.Length).SequenceEqual(prefix)))
                {
                    return false;
                }
            }
            return filter.ServiceUuids.All(advertisement.ServiceUuids.Contains);
        }
    }
}
