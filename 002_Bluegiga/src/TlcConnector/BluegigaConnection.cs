/*
 * Tracks one Bluegiga BLE connection and turns the adapter's ATT client events into higher-level
 * events. Each request (service or characteristic discovery, read, write) records a State in
 * _pendingProcedures under the handle its completion is expected to carry, then goes out through
 * BluegigaWorker.Instance. ProcedureCompletedHandler removes that entry and raises the matching
 * finished event, while found services and characteristics collect in lists until then. Reads end
 * in ValueChangedHandler instead, and values on subscribed handles go to their characteristic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Logger = NLog.Logger;

namespace TlcConnector
{
    public class BluegigaConnection
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public delegate void CaracteristicReadFinishedHandler(BluegigaConnection sender, string value);
        public delegate void CaracteristicWriteFinishedHandler(BluegigaConnection sender);
        public delegate void CharacteristicDisoveryFinishedHandler(object sender, IEnumerable<BluegigaCharacteristic> characteristics);
        public delegate void ConnectedHandler(BluegigaConnection sender);
        public delegate void DisconnectedHandler(BluegigaConnection sender);
        public delegate void ServiceDisoveryFinishedHandler(object sender, IEnumerable<BluegigaService> services);

        /// <summary>
        /// Identifies this link in every BluegigaWorker call and in log lines.
        /// </summary>
        private readonly byte _connectionId;
        private readonly List<BluegigaService> _discoveredServices;
        private readonly List<BluegigaCharacteristic> _discoveredCharacteristics;
        private readonly List<BluegigaCharacteristic> _subscribedCharacteristics;
        /// <summary>
        /// Maps the handle a completion event will carry to the procedure waiting on it. Only one
        /// procedure per handle can be tracked, so a new request on the same handle replaces the
        /// older entry.
        /// </summary>
        private readonly Dictionary<int, State> _pendingProcedures;

        public enum State
        {
            Standby = 0,
            FindingServices = 3,
            FindingCharacteristic = 4,
            WriteCharacteristic = 5,
            ReadCharacteristic = 6
        }

        public event ServiceDisoveryFinishedHandler ServiceDiscoveryFinished;
        public event CharacteristicDisoveryFinishedHandler CharacteristicDiscoveryFinished;
        public event ConnectedHandler Connected;
        public event DisconnectedHandler Disconnected;
        public event CaracteristicWriteFinishedHandler CaracteristicWriteFinished;
        public event CaracteristicReadFinishedHandler CaracteristicReadFinished;

        /// <summary>
        /// True while any request still awaits its completion or value event.
        /// </summary>
        public bool OperationPending => _pendingProcedures.Count > 0;

        private string LogPrefix => $"BluegigaConnection {_connectionId}: ";
        public byte[] Address { get; set; }
        public bool IsConnected { get; set; }

        public BluegigaConnection(byte[] address, byte connectionId)
        {
            Address = address;
            _connectionId = connectionId;
            _discoveredServices = new List<BluegigaService>();
            _discoveredCharacteristics = new List<BluegigaCharacteristic>();
            _subscribedCharacteristics = new List<BluegigaCharacteristic>();
            _pendingProcedures = new Dictionary<int, State>();
        }

        public void Disconnect()
        {
            BluegigaWorker.Instance.Disconnect(_connectionId);
        }

        public void ServiceDiscovery()
        {
            Logger.Trace($"{LogPrefix} Starting service discovery");
            // Key 0 is the handle ProcedureCompletedHandler must see for service discovery to end;
            // without this entry the completion is only logged as unexpected.
            _pendingProcedures[0] = State.FindingServices;
            // Searches the whole handle range 0x0001 to 0xFFFF for groups of type 0x2800, the GATT
            // primary service UUID, written little-endian.
            BluegigaWorker.Instance.StartServiceDiscovery(_connectionId, 0x0001, 0xFFFF, new byte[]{0x00,0x28});
        }

        public void ServiceFoundHandler(object sender, Bluegiga.BLE.Events.ATTClient.GroupFoundEventArgs e)
        {
            // The UUID arrives least significant byte first, so reversing it gives the usual
            // reading order before hex conversion.
            string uuid = Utils.ByteArrayToHexString(e.uuid.Reverse().ToArray());
            Logger.Trace($"{LogPrefix} Service found : start={e.start}, end={e.end}, uuid=[{uuid}]");
            // Services collect here until ProcedureCompletedHandler hands the list to
            // ServiceDiscoveryFinished.
            _discoveredServices.Add(new BluegigaService(uuid, e.start,e.end));
        }
        
        public void CharacteristicDiscovery(BluegigaService service)
        {
            Logger.Trace($"{LogPrefix} Starting characteristic discovery");
            // Keyed on one past the service's last handle: for a service spanning 0x0010 to
            // 0x0015, the entry sits at 0x0016, the handle the completion must carry to end this
            // discovery.
            _pendingProcedures[service.CharacteristicStop+1] = State.FindingCharacteristic;
            BluegigaWorker.Instance.StartCharacteristicDiscovery(_connectionId, service.CharacteristicStart, service.CharacteristicStop);
        }

        public void CharacteristicFoundHandler(object sender, Bluegiga.BLE.Events.ATTClient.FindInformationFoundEventArgs e)
        {
            string uuid = Utils.ByteArrayToHexString(e.uuid.Reverse().ToArray());
            Logger.Trace($"{LogPrefix} Characteristic found : chrhandle={e.chrhandle}, uuid=[{uuid}]");
            // Characteristics collect here until the completion hands them to
            // CharacteristicDiscoveryFinished.
            _discoveredCharacteristics.Add(new BluegigaCharacteristic(uuid, e.chrhandle));
        }

        public void SubscribeNotification(BluegigaCharacteristic characteristic, BluegigaCharacteristic configurationCharacteristic)
        {
            Logger.Trace($"{LogPrefix} Subscribing to characteristic {characteristic.Uuid}");
            // Writing 0x0001, little-endian, to the configuration descriptor enables notifications
            // in the GATT client configuration format. The characteristic is then recorded so that
            // incoming values reach it.
            WriteCharacteristic(configurationCharacteristic, new byte[]{0x01, 0x00});
            // The check keeps a characteristic from being listed twice when it is subscribed
            // again.
            if (!_subscribedCharacteristics.Contains(characteristic))
            {
                _subscribedCharacteristics.Add(characteristic);
            }
        }

        public void UnsubscribeNotification(BluegigaCharacteristic characteristic, BluegigaCharacteristic configurationCharacteristic)
        {
            Logger.Trace($"{LogPrefix} Subscribing to characteristic {characteristic.Uuid}");
            // Writing 0x0000 turns notifications off; later values on that handle are then only
            // logged as unsubscribed.
            WriteCharacteristic(configurationCharacteristic, new byte[]{0x00, 0x00});
            if (_subscribedCharacteristics.Contains(characteristic))
            {
                _subscribedCharacteristics.Remove(characteristic);
            }
        }

        public void WriteCharacteristic(BluegigaCharacteristic characteristic, byte[] value)
        {
            // The completion for this handle raises CaracteristicWriteFinished.
            _pendingProcedures[characteristic.Handle] = State.WriteCharacteristic;
            BluegigaWorker.Instance.AttributeWrite(_connectionId, characteristic.Handle, value);
        }

        public void ReadCharacteristic(BluegigaCharacteristic characteristic)
        {
            // Ends when the value arrives in ValueChangedHandler; if only a completion comes,
            // ProcedureCompletedHandler ends it with just a trace log.
            _pendingProcedures[characteristic.Handle] = State.ReadCharacteristic;
            BluegigaWorker.Instance.AttributeRead(_connectionId, characteristic.Handle);
        }
        
        public void ValueChangedHandler(object sender, Bluegiga.BLE.Events.ATTClient.AttributeValueEventArgs e)
        {
            Logger.Trace($"{LogPrefix} New attribute value : atthandle={e.atthandle}, type={e.type}, value=[{Utils.ByteArrayToHexString(e.value)}]");
            // The value of a pending read ends it and goes to the read listeners as its
            // little-endian unsigned value, e.g. a battery level byte 0x55 gives "85".
            if (_pendingProcedures.TryGetValue(e.atthandle, out State pending) && pending == State.ReadCharacteristic)
            {
                _pendingProcedures.Remove(e.atthandle);
                // Reversing and shifting builds the unsigned number, so bytes 0x34 0x12 become
                // 0x1234 and are sent as "4660". With more than eight bytes, the most significant
                // ones are shifted out.
                CaracteristicReadFinished?.Invoke(this, $"{e.value.Reverse().Aggregate(0UL, (value, b) => (value << 8) | b)}");
                return;
            }
            // Notification path: the value goes to the subscribed characteristic with this handle,
            // or to the first one if several share it.
            var characteristic = _subscribedCharacteristics.FirstOrDefault(c => c.Handle == e.atthandle);
            if (characteristic != null)
            {
                characteristic.FireValueUpdated(e.value);
            }
            else
            {
                Logger.Warn($"{LogPrefix} Received a changed value on a cahracteristic, but the connection is not subscribed");
            }
        }

        public void ProcedureCompletedHandler(object sender, Bluegiga.BLE.Events.ATTClient.ProcedureCompletedEventArgs e)
        {
            Logger.Trace($"{LogPrefix} Procedure completed : result={e.result}, chrhandle={e.chrhandle}");
            // Entries are removed before the events fire, so a handler may start a new request on
            // the same handle.
            if (_pendingProcedures.ContainsKey(e.chrhandle))
            {
                State state = _pendingProcedures[e.chrhandle];
                _pendingProcedures.Remove(e.chrhandle);

                // A failed procedure is logged but still raises its finished event, along with
                // whatever was gathered so far.
                if (e.result != 0x0000)
                {
                    Logger.Error($"BG procedure errored : state={state} error={e.result}");
                }

                switch (state)
                {
                    case State.Standby:
                        Logger.Warn($"{LogPrefix} Procedure complete event received when no procedure is running. This should not happen.");
                        break;
                    case State.FindingServices:
                        Logger.Trace($"{LogPrefix} End of service discovery");
                        // Listeners get a copy, and the working list is emptied afterward so the
                        // next discovery starts fresh.
                        var services = new List<BluegigaService>(_discoveredServices);
                        ServiceDiscoveryFinished?.Invoke(this, services);
                        _discoveredServices.Clear();
                        break;
                    case State.FindingCharacteristic:
                        Logger.Trace($"{LogPrefix} End of characteristic discovery");
                        var characteristics= new List<BluegigaCharacteristic>(_discoveredCharacteristics);
                        CharacteristicDiscoveryFinished?.Invoke(this, characteristics);
                        _discoveredCharacteristics.Clear();
                        break;
                    case State.WriteCharacteristic:
                        Logger.Trace($"{LogPrefix} Characteristic has been written");
                        CaracteristicWriteFinished?.Invoke(this);
                        break;
                    // A read that completes here failed; a value read is delivered through
                    // ValueChangedHandler.
                    case State.ReadCharacteristic:
                        Logger.Trace($"{LogPrefix} Characteristic has been read");
                        break;
                    default:
                        break;
                }
            }
            else
            {
                Logger.Warn($"{LogPrefix} Procedure complete event received when no procedure is running. This should not happen.");
            }
        }

        /// <summary>
        /// Marks the link down before notifying, so listeners already see IsConnected as false.
        /// </summary>
        public void OnConnectionDisconnected(object sender)
        {
            IsConnected = false;
            Disconnected?.Invoke(this);
        }

        public int GetRssi()
        {
            return BluegigaWorker.Instance.GetRssi(_connectionId);
        }

        public void ConnectionStatusEvent(Bluegiga.BLE.Events.Connection.StatusEventArgs statusEventArgs)
        {
            // Each flag bit is tested separately: 0x01 connected, 0x02 encrypted, 0x08 parameters
            // changed. One status event can carry several, and other bits are ignored.
            if ((statusEventArgs.flags & 0x01) > 0)
            {
                // Raises Connected for every status event with bit 0x01 set, not only the first.
                IsConnected = true;
                Logger.Trace($"{LogPrefix} Connected to {Utils.ByteArrayToHexString(Address)}");
                Connected?.Invoke(this);
            }
            if ((statusEventArgs.flags & 0x02) > 0)
            {
                Logger.Trace($"{LogPrefix} Connection is encrypted");
            }
            if ((statusEventArgs.flags & 0x08) > 0)
            {
                Logger.Trace($"{LogPrefix} Parameters changed");
            }
        }

        public void AttributeReadResponse(object sender, ushort result)
        {
            // Only the request's result; the value read comes with the attribute value event.
            Logger.Trace($"{LogPrefix} Read requested : result={result}");
        }
    }
}
