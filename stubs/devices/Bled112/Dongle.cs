// Stand-in: the BGAPI side of a Bluegiga BLED112 dongle (central role) with the simulated TLC BLE
// gauges it can reach (ble/<name> files, see StandInFolder.cs).
//
// Commands (class/id) answered, each with its response first, then the events that follow it:
//   0/0x06 system get connections     -> maxconn (3)
//   3/0x00 connection disconnect      -> connection, result; event 3/0x04 disconnected
//   3/0x01 connection get rssi        -> connection, rssi (the gauge file's Rssi)
//   4/0x01 attclient read by group    -> connection, result; events 4/0x02 group found per primary
//          type                          service, then 4/0x01 procedure completed (handle 0)
//   4/0x03 attclient find information -> connection, result; events 4/0x04 find information found
//                                         per handle, then procedure completed (handle end + 1)
//   4/0x04 attclient read by handle   -> connection, result; event 4/0x05 attribute value (type 0),
//                                         or procedure completed with the ATT error
//   4/0x05 attclient attribute write  -> connection, result; procedure completed (the handle)
//   6/0x02 gap discover               -> result; while discovering, every 500 ms per advertising
//                                         gauge event 6/0x00 scan response: packet type 0 (flags,
//                                         TLC service), and with active scanning packet type 4
//                                         (manufacturer data [length][reference][length][serial],
//                                         local name)
//   6/0x03 gap connect direct         -> result, connection handle; event 3/0x00 connection status
//                                         (flags 0x05) once the gauge advertises; when the gauge
//                                         refuses (Link=0) the new link fails at once: event
//                                         disconnected, reason 0x023E (failed to be established)
//   6/0x04 gap end procedure          -> result (ends discovery or a connection attempt)
//   6/0x07 gap set scan parameters    -> result
// Any other command gets event 0/0x06 protocol error. A GAP command that does not fit the current
// procedure answers 0x0181 (device in wrong state); a command on a free handle 0x0186 (not
// connected). A connection attempt ends a running discovery.
//
// GATT of a gauge (handles): 1 TLC service (ServiceUuid) to 6: 2 RX declaration, 3 RX value (write:
// the command goes to the gauge's TlcGauge, its reply is notified on TX in 20-byte pieces), 4 TX
// declaration, 5 TX value (notify), 6 TX client configuration 2902; 7 battery service 180F to 10:
// 8 declaration, 9 battery level 2A19 (read, notify on a BatteryPercent change), 10 its 2902
// (not listed by service discovery with BatteryService=0).
// Raising the gauge file's Press notifies its value on TX unasked; Link=0 (or a removed file) drops
// the link with event disconnected (reason 0x0208, supervision timeout). A connected gauge does not
// advertise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StandIn.Bluetooth;

namespace StandIn.Devices
{
    internal sealed class Dongle : IDisposable
    {
        public const byte MaxConnections = 3;

        private const int TickMs = 100;
        private const int ScanPeriodMs = 500;
        private const int NotificationSize = 20;
        private const int NotificationPeriodMs = 15;

        private const ushort Success = 0x0000;
        private const ushort InvalidParameter = 0x0180;
        private const ushort WrongState = 0x0181;
        private const ushort CommandNotRecognized = 0x0184;
        private const ushort NotConnected = 0x0186;
        private const ushort ConnectionTimeout = 0x0208;
        private const ushort ConnectionFailed = 0x023E;
        private const ushort LocalHostTerminated = 0x0216;
        private const ushort InvalidHandle = 0x0401;
        private const ushort ReadNotPermitted = 0x0402;
        private const ushort WriteNotPermitted = 0x0403;
        private const ushort AttributeNotFound = 0x040A;
        private const ushort UnsupportedGroupType = 0x0410;

        private const ushort TlcService = 1;
        private const ushort RxValue = 3;
        private const ushort TxValue = 5;
        private const ushort TxConfiguration = 6;
        private const ushort BatteryService = 7;
        private const ushort BatteryValue = 9;
        private const ushort BatteryConfiguration = 10;
        private const ushort LastHandle = 10;

        private static readonly byte[] PrimaryService = Uuid16(0x2800);
        private static readonly byte[] Characteristic = Uuid16(0x2803);
        private static readonly byte[] ClientConfiguration = Uuid16(0x2902);
        private static readonly byte[] BatteryServiceUuid = Uuid16(0x180F);
        private static readonly byte[] BatteryLevelUuid = Uuid16(0x2A19);

        private enum Gap
        {
            Standby,
            Discovering,
            Connecting
        }

        private readonly object _lock = new object();
        private readonly Stream _output;
        private readonly Link[] _links = new Link[MaxConnections];
        private readonly Timer _timer;
        private Gap _gap = Gap.Standby;
        private bool _activeScan;
        private byte _discoverMode;
        private DateTime _nextScan;
        private ConnectRequest _request;

        public Dongle(Stream output)
        {
            _output = output;
            _timer = new Timer(_ => Tick(), null, TickMs, TickMs);
        }

        /// <summary>Carries out one command packet.</summary>
        public void Command(byte classId, byte commandId, byte[] payload)
        {
            var p = new Reader(payload);
            lock (_lock)
            {
                switch ((classId << 8) | commandId)
                {
                    case 0x0006:
                        Respond(0, 0x06, new Writer().U8(MaxConnections));
                        break;
                    case 0x0300:
                        Disconnect(p.U8());
                        break;
                    case 0x0301:
                        byte connection = p.U8();
                        Respond(3, 0x01, new Writer().U8(connection).U8((byte)(Find(connection)?.Rssi ?? 0)));
                        break;
                    case 0x0401:
                        ReadByGroupType(p.U8(), p.U16(), p.U16(), p.Array());
                        break;
                    case 0x0403:
                        FindInformation(p.U8(), p.U16(), p.U16());
                        break;
                    case 0x0404:
                        ReadByHandle(p.U8(), p.U16());
                        break;
                    case 0x0405:
                        AttributeWrite(p.U8(), p.U16(), p.Array());
                        break;
                    case 0x0602:
                        Discover(p.U8());
                        break;
                    case 0x0603:
                        ConnectDirect(new ConnectRequest(p.Bytes(6), p.U8(), p.U16(), p.U16(), p.U16(), p.U16()));
                        break;
                    case 0x0604:
                        EndProcedure();
                        break;
                    case 0x0607:
                        SetScanParameters(p.U16(), p.U16(), p.U8());
                        break;
                    default:
                        Send(true, 0, 0x06, new Writer().U16(CommandNotRecognized));
                        break;
                }
            }
        }

        #region GAP

        private void SetScanParameters(ushort interval, ushort window, byte active)
        {
            if (_gap != Gap.Standby)
            {
                Respond(6, 0x07, new Writer().U16(WrongState));
                return;
            }
            _activeScan = active != 0;
            Respond(6, 0x07, new Writer().U16(Success));
        }

        /// <summary>Mode 0 finds limited discoverable advertisers only (no gauge), 1 general, 2 all.</summary>
        private void Discover(byte mode)
        {
            ushort result = mode > 2 ? InvalidParameter : _gap != Gap.Standby ? WrongState : Success;
            if (result == Success)
            {
                _gap = Gap.Discovering;
                _discoverMode = mode;
                _nextScan = DateTime.Now;
            }
            Respond(6, 0x02, new Writer().U16(result));
        }

        private void EndProcedure()
        {
            ushort result = _gap == Gap.Standby ? WrongState : Success;
            _gap = Gap.Standby;
            _request = null;
            Respond(6, 0x04, new Writer().U16(result));
        }

        private void ConnectDirect(ConnectRequest request)
        {
            int free = Array.IndexOf(_links, null);
            if (_gap == Gap.Connecting || free < 0)
            {
                Respond(6, 0x03, new Writer().U16(WrongState).U8(0));
                return;
            }
            _gap = Gap.Connecting;
            _request = request;
            Respond(6, 0x03, new Writer().U16(Success).U8((byte)free));
            TryConnect();
        }

        /// <summary>Links up with the requested gauge once it advertises; a gauge that refuses lets the link fail.</summary>
        private void TryConnect()
        {
            Peripheral peripheral = Peripheral.Find(_request.BluetoothAddress);
            if (peripheral == null || !peripheral.Advertising || Peripheral.IsConnected(peripheral.Address))
            {
                return;
            }
            var link = new Link((byte)Array.IndexOf(_links, null), peripheral);
            _links[link.Handle] = link;
            Peripheral.CountConnection(peripheral.Address, 1);
            link.Gauge.Spontaneous += reply => OnSpontaneous(link, reply);
            ConnectRequest request = _request;
            _request = null;
            _gap = Gap.Standby;
            // flags: connected (bit 0) and connection completed (bit 2).
            Send(true, 3, 0x00, new Writer().U8(link.Handle).U8(0x05).Bytes(request.Address).U8(request.AddressType)
                .U16(request.IntervalMin).U16(request.Timeout).U16(request.Latency).U8(0xFF));
            if (!peripheral.Link)
            {
                Drop(link, ConnectionFailed);
            }
        }

        private void Scan()
        {
            foreach (Peripheral peripheral in Peripheral.All())
            {
                if (!peripheral.Advertising || Peripheral.IsConnected(peripheral.Address) || _discoverMode == 0)
                {
                    continue;
                }
                byte[] address = BitConverter.GetBytes(peripheral.Address).Take(6).ToArray();
                var advertisement = new List<byte> { 2, 0x01, 0x06, 17, 0x07 };
                advertisement.AddRange(Uuid128(peripheral.ServiceUuid));
                Send(true, 6, 0x00, new Writer().U8((byte)peripheral.Rssi).U8(0).Bytes(address).U8(0).U8(0xFF).Array(advertisement.ToArray()));
                if (_activeScan)
                {
                    Send(true, 6, 0x00, new Writer().U8((byte)peripheral.Rssi).U8(4).Bytes(address).U8(0).U8(0xFF).Array(ScanResponse(peripheral)));
                }
            }
        }

        /// <summary>Manufacturer data (company id little-endian, then the TLC data) and as much of the name as fits in 31 bytes.</summary>
        private static byte[] ScanResponse(Peripheral peripheral)
        {
            byte[] data = peripheral.ManufacturerData();
            var response = new List<byte> { (byte)(data.Length + 3), 0xFF, (byte)peripheral.CompanyId, (byte)(peripheral.CompanyId >> 8) };
            response.AddRange(data);
            byte[] name = Encoding.ASCII.GetBytes(peripheral.LocalName);
            int room = 31 - response.Count - 2;
            if (room > 0 && name.Length > 0)
            {
                response.Add((byte)(Math.Min(room, name.Length) + 1));
                response.Add((byte)(name.Length <= room ? 0x09 : 0x08));
                response.AddRange(name.Take(room));
            }
            return response.ToArray();
        }

        #endregion

        #region Connections and ATT client

        private void Disconnect(byte connection)
        {
            Link link = Find(connection);
            Respond(3, 0x00, new Writer().U8(connection).U16(link == null ? NotConnected : Success));
            if (link != null)
            {
                Drop(link, LocalHostTerminated);
            }
        }

        private void Drop(Link link, ushort reason)
        {
            _links[link.Handle] = null;
            link.Gauge.Dispose();
            Peripheral.CountConnection(link.BluetoothAddress, -1);
            Send(true, 3, 0x04, new Writer().U8(link.Handle).U16(reason));
        }

        private void ReadByGroupType(byte connection, ushort start, ushort end, byte[] type)
        {
            Link link = Find(connection);
            Respond(4, 0x01, new Writer().U8(connection).U16(link == null ? NotConnected : Success));
            if (link == null)
            {
                return;
            }
            ushort result = AttributeNotFound;
            if (!type.SequenceEqual(PrimaryService) && !type.SequenceEqual(Uuid16(0x2801)))
            {
                result = UnsupportedGroupType;
            }
            else if (type.SequenceEqual(PrimaryService))
            {
                foreach (var group in new[] { Tuple.Create(TlcService, TxConfiguration, Uuid128(link.Service)), Tuple.Create(BatteryService, LastHandle, BatteryServiceUuid) })
                {
                    if (group.Item1 >= start && group.Item1 <= end && (group.Item1 != BatteryService || link.HasBatteryService))
                    {
                        Send(true, 4, 0x02, new Writer().U8(connection).U16(group.Item1).U16(group.Item2).Array(group.Item3));
                        result = Success;
                    }
                }
            }
            Send(true, 4, 0x01, new Writer().U8(connection).U16(result).U16(0));
        }

        private void FindInformation(byte connection, ushort start, ushort end)
        {
            Link link = Find(connection);
            Respond(4, 0x03, new Writer().U8(connection).U16(link == null ? NotConnected : Success));
            if (link == null)
            {
                return;
            }
            ushort result = AttributeNotFound;
            for (ushort handle = Math.Max(start, (ushort)1); handle <= Math.Min(end, LastHandle); handle++)
            {
                Send(true, 4, 0x04, new Writer().U8(connection).U16(handle).Array(link.Type(handle)));
                result = Success;
            }
            Send(true, 4, 0x01, new Writer().U8(connection).U16(result).U16((ushort)(end + 1)));
        }

        private void ReadByHandle(byte connection, ushort handle)
        {
            Link link = Find(connection);
            Respond(4, 0x04, new Writer().U8(connection).U16(link == null ? NotConnected : Success));
            if (link == null)
            {
                return;
            }
            ushort result = link.Read(handle, out byte[] value);
            if (result == Success)
            {
                Send(true, 4, 0x05, new Writer().U8(connection).U16(handle).U8(0).Array(value));
            }
            else
            {
                Send(true, 4, 0x01, new Writer().U8(connection).U16(result).U16(handle));
            }
        }

        private void AttributeWrite(byte connection, ushort handle, byte[] data)
        {
            Link link = Find(connection);
            Respond(4, 0x05, new Writer().U8(connection).U16(link == null ? NotConnected : Success));
            if (link == null)
            {
                return;
            }
            ushort result;
            string reply = null;
            switch (handle)
            {
                case RxValue:
                    reply = link.Gauge.Answer(Encoding.ASCII.GetString(data));
                    result = Success;
                    break;
                case TxConfiguration:
                case BatteryConfiguration:
                    bool notify = data.Length > 0 && (data[0] & 0x01) != 0;
                    if (handle == TxConfiguration)
                    {
                        link.TxNotify = notify;
                    }
                    else
                    {
                        link.BatteryNotify = notify;
                    }
                    result = Success;
                    break;
                default:
                    result = handle == 0 || handle > LastHandle ? InvalidHandle : WriteNotPermitted;
                    break;
            }
            Send(true, 4, 0x01, new Writer().U8(connection).U16(result).U16(handle));
            if (reply != null)
            {
                Notify(link, TxValue, Encoding.ASCII.GetBytes(reply));
            }
        }

        /// <summary>
        /// Queues a notification after those already queued, in 20-byte pieces (the ATT payload of
        /// the default MTU), one per connection event; sent only while the client configuration
        /// asks for it.
        /// </summary>
        private void Notify(Link link, ushort handle, byte[] value)
        {
            for (int i = 0; i < value.Length || i == 0; i += NotificationSize)
            {
                byte[] piece = value.Skip(i).Take(NotificationSize).ToArray();
                link.Notifications = link.Notifications.ContinueWith(async _ =>
                {
                    await Task.Delay(NotificationPeriodMs);
                    lock (_lock)
                    {
                        if (_links[link.Handle] == link && (handle == TxValue ? link.TxNotify : link.BatteryNotify))
                        {
                            Send(true, 4, 0x05, new Writer().U8(link.Handle).U16(handle).U8(1).Array(piece));
                        }
                    }
                }, TaskScheduler.Default).Unwrap();
            }
        }

        private void OnSpontaneous(Link link, string reply)
        {
            lock (_lock)
            {
                if (_links[link.Handle] == link)
                {
                    Notify(link, TxValue, Encoding.ASCII.GetBytes(reply));
                }
            }
        }

        private Link Find(byte connection)
        {
            return connection < MaxConnections ? _links[connection] : null;
        }

        #endregion

        /// <summary>Follows the gauge files: dropped links, battery changes, a pending connection, the scan period.</summary>
        private void Tick()
        {
            lock (_lock)
            {
                try
                {
                    Follow();
                }
                catch (IOException)
                {
                    // The stand-in folder changed meanwhile; the next tick reads it again.
                }
            }
        }

        private void Follow()
        {
            foreach (Link link in _links.Where(l => l != null).ToList())
            {
                // A file being written says nothing new.
                if (!Peripheral.TryLoad(link.File, out Peripheral peripheral))
                {
                    continue;
                }
                if (peripheral == null || !peripheral.Link)
                {
                    Drop(link, ConnectionTimeout);
                    continue;
                }
                link.Rssi = peripheral.Rssi;
                if (peripheral.BatteryPercent != link.BatteryPercent)
                {
                    link.BatteryPercent = peripheral.BatteryPercent;
                    Notify(link, BatteryValue, new[] { (byte)link.BatteryPercent });
                }
            }
            if (_gap == Gap.Connecting)
            {
                TryConnect();
            }
            if (_gap == Gap.Discovering && DateTime.Now >= _nextScan)
            {
                _nextScan = DateTime.Now.AddMilliseconds(ScanPeriodMs);
                Scan();
            }
        }

        private void Respond(byte classId, byte commandId, Writer payload)
        {
            Send(false, classId, commandId, payload);
        }

        private void Send(bool isEvent, byte classId, byte messageId, Writer payload)
        {
            byte[] body = payload.ToArray();
            var packet = new byte[4 + body.Length];
            packet[0] = (byte)((isEvent ? 0x80 : 0) | ((body.Length >> 8) & 0x07));
            packet[1] = (byte)body.Length;
            packet[2] = classId;
            packet[3] = messageId;
            Buffer.BlockCopy(body, 0, packet, 4, body.Length);
            try
            {
                _output.Write(packet, 0, packet.Length);
                _output.Flush();
            }
            catch (IOException)
            {
                // The port is gone; the input ends as well and the program with it.
            }
        }

        private static byte[] Uuid16(ushort uuid)
        {
            return new[] { (byte)uuid, (byte)(uuid >> 8) };
        }

        /// <summary>A 128-bit UUID as BLE carries it, least significant byte first.</summary>
        private static byte[] Uuid128(Guid uuid)
        {
            string hex = uuid.ToString("N");
            return Enumerable.Range(0, 16).Select(i => Convert.ToByte(hex.Substring(30 - 2 * i, 2), 16)).ToArray();
        }

        public void Dispose()
        {
            _timer.Dispose();
            lock (_lock)
            {
                foreach (Link link in _links.Where(l => l != null))
                {
                    link.Gauge.Dispose();
                }
            }
        }

        private sealed class ConnectRequest
        {
            public ConnectRequest(byte[] address, byte addressType, ushort intervalMin, ushort intervalMax, ushort timeout, ushort latency)
            {
                Address = address;
                AddressType = addressType;
                IntervalMin = intervalMin;
                Timeout = timeout;
                Latency = latency;
            }

            public byte[] Address { get; }

            public ulong BluetoothAddress => BitConverter.ToUInt64(Address.Concat(new byte[2]).ToArray(), 0);

            public byte AddressType { get; }

            public ushort IntervalMin { get; }

            public ushort Timeout { get; }

            public ushort Latency { get; }
        }

        /// <summary>One link to a gauge: its GATT attributes and their state.</summary>
        private sealed class Link
        {
            public Link(byte handle, Peripheral peripheral)
            {
                Handle = handle;
                File = peripheral.File;
                BluetoothAddress = peripheral.Address;
                Service = peripheral.ServiceUuid;
                Rx = peripheral.RxUuid;
                Tx = peripheral.TxUuid;
                Rssi = peripheral.Rssi;
                BatteryPercent = peripheral.BatteryPercent;
                HasBatteryService = peripheral.BatteryService;
                Gauge = new TlcGauge(peripheral.File);
            }

            public byte Handle { get; }

            public string File { get; }

            public ulong BluetoothAddress { get; }

            public Guid Service { get; }

            public Guid Rx { get; }

            public Guid Tx { get; }

            public TlcGauge Gauge { get; }

            public short Rssi { get; set; }

            public int BatteryPercent { get; set; }

            public bool HasBatteryService { get; }

            public bool TxNotify { get; set; }

            public bool BatteryNotify { get; set; }

            public Task Notifications { get; set; } = Task.CompletedTask;

            /// <summary>The attribute type of a handle (1 to 10).</summary>
            public byte[] Type(ushort handle)
            {
                switch (handle)
                {
                    case TlcService:
                    case BatteryService:
                        return PrimaryService;
                    case RxValue:
                        return Uuid128(Rx);
                    case TxValue:
                        return Uuid128(Tx);
                    case BatteryValue:
                        return BatteryLevelUuid;
                    case TxConfiguration:
                    case BatteryConfiguration:
                        return ClientConfiguration;
                    default:
                        return Characteristic;
                }
            }

            public ushort Read(ushort handle, out byte[] value)
            {
                var properties = new Dictionary<ushort, Tuple<byte, byte[]>>
                {
                    [RxValue - 1] = Tuple.Create((byte)0x0C, Uuid128(Rx)),
                    [TxValue - 1] = Tuple.Create((byte)0x10, Uuid128(Tx)),
                    [BatteryValue - 1] = Tuple.Create((byte)0x12, BatteryLevelUuid)
                };
                value = null;
                switch (handle)
                {
                    case TlcService:
                        value = Uuid128(Service);
                        break;
                    case BatteryService:
                        value = BatteryServiceUuid;
                        break;
                    case BatteryValue:
                        value = new[] { (byte)BatteryPercent };
                        break;
                    case TxConfiguration:
                        value = new byte[] { (byte)(TxNotify ? 1 : 0), 0 };
                        break;
                    case BatteryConfiguration:
                        value = new byte[] { (byte)(BatteryNotify ? 1 : 0), 0 };
                        break;
                    case RxValue:
                    case TxValue:
                        return ReadNotPermitted;
                    default:
                        if (!properties.TryGetValue(handle, out var declaration))
                        {
                            return InvalidHandle;
                        }
                        // Characteristic declaration: properties, value handle, UUID.
                        value = new[] { declaration.Item1, (byte)(handle + 1), (byte)0 }.Concat(declaration.Item2).ToArray();
                        break;
                }
                return Success;
            }
        }

        /// <summary>Appends little-endian BGAPI fields.</summary>
        private sealed class Writer
        {
            private readonly List<byte> _bytes = new List<byte>();

            public Writer U8(byte value)
            {
                _bytes.Add(value);
                return this;
            }

            public Writer U16(ushort value)
            {
                _bytes.Add((byte)value);
                _bytes.Add((byte)(value >> 8));
                return this;
            }

            public Writer Bytes(byte[] value)
            {
                _bytes.AddRange(value);
                return this;
            }

            /// <summary>uint8array: a length byte, then the bytes.</summary>
            public Writer Array(byte[] value)
            {
                _bytes.Add((byte)value.Length);
                _bytes.AddRange(value);
                return this;
            }

            public byte[] ToArray()
            {
                return _bytes.ToArray();
            }
        }

        /// <summary>Reads little-endian BGAPI fields; past the end it gives zeros.</summary>
        private sealed class Reader
        {
            private readonly byte[] _payload;
            private int _position;

            public Reader(byte[] payload)
            {
                _payload = payload;
            }

            public byte U8()
            {
                return _position < _payload.Length ? _payload[_position++] : (byte)0;
            }

            public ushort U16()
            {
                return (ushort)(U8() | (U8() << 8));
            }

            public byte[] Bytes(int count)
            {
                var bytes = new byte[count];
                for (int i = 0; i < count; i++)
                {
                    bytes[i] = U8();
                }
                return bytes;
            }

            public byte[] Array()
            {
                return Bytes(U8());
            }
        }
    }
}
