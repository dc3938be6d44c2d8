/*
 * Holds the shared logic for a TLC device link and the instrument reached through it, with a BLE
 * layer on top. ConnectInstrument identifies the instrument on an open link by serial number. It
 * reuses a known instrument object from the owner's disconnected or installed lists, or reads and
 * resolves the model reference of a new one, then attaches it and raises InstrumentConnected;
 * RemoveInstrument undoes this and parks the instrument in the disconnected list.
 * SendDeviceCommand writes an '@'-prefixed request and waits for an '@' reply. DeviceBle routes
 * incoming text to InternalDataReceived always, and to DataReceived only while subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Concept.Model;
using Concept.Utils;
using TlcConnectorApi;
using NLog;

namespace TlcConnector
{
    public abstract class Device : DallavelComponent, IDevice
    {
        protected Device()
        {
        }


        /// <summary>
        /// Handler types for the instrument attach and detach events, for raw text from the link,
        /// and for the owner's uninstall callback.
        /// </summary>
        public delegate void OnInstrumentConnected(InstrumentTlc instrument);

        public delegate void OnInstrumentDisconnected(InstrumentTlc instrument);

        public delegate void OnValueUpdated(string str);

        public delegate void UninstallDeviceDelegate(Device device);


        /// <summary>
        /// Serializes ConnectInstrument, which can be started at once from DataReceived,
        /// OnConnected and RefreshInstrument on different threads.
        /// </summary>
        private readonly object _connectInstrumentLock = new object();

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Holds the attached instrument; Instrument, HasInstrument and RemoveInstrument all read
        /// or clear this component.
        /// </summary>
        [ConceptAutoCreate]
        public ConceptDynamicComponent<InstrumentTlc> InstrumentTlcComponent { get; set; }

        public abstract string Label { get; }
        public abstract string TypeModelFullName { get; }


        /// <summary>
        ///     True if the device is trying to connect the BLE dongle, right no other BLE connection trials will be accepted.
        ///     This flag is to avoid having several concurrent connection trials that never end with instrument connection.
        /// </summary>
        public virtual bool IsConnecting { get; protected set; }

        /// <summary>
        ///     True if the device is connected to the dongle (and ready to use). See also IsConnecting. IsConnecting may be true
        ///     without IsConnected if the device is connecting the dongle.
        /// </summary>
        public virtual bool IsConnected { get; protected set; }

        /// <summary>
        ///     True if this device is trying to connect to the instrument. ConnectInstrument is blocking so this will only stay
        ///     for a short while and when that method has ended, the state is ambiguous, so this flag tells if the instrument
        ///     connection is tried by this device and has not ended yet.
        /// </summary>
        public bool IsInstrumentConnecting { get; protected set; }

        public string Name
        {
            get { return base.Name; }
            set { base.Name = value; }
        }

        public UninstallDeviceDelegate UninstallDevice { get; set; }


        public InstrumentTlc Instrument
        {
            get { return InstrumentTlcComponent.Component; }
            set { InstrumentTlcComponent.Component = value; }
        }


        public bool HasInstrument => Instrument != null;

        /// <summary>
        /// Found on the owner two container levels up, cast to TlcConnector; a different container
        /// type gives an InvalidCastException.
        /// </summary>
        protected ConceptDynamicList<InstrumentTlc> DisconnectedInstruments => ((TlcConnector) Container.Container).DisconnectedInstruments;


        /// <summary>
        /// Enumerated lazily from the owner, so ConnectInstrument copies it with ToList before
        /// searching it.
        /// </summary>
        protected IEnumerable<InstrumentTlc> InstalledInstruments => ((TlcConnector) Container.Container).Instruments;

        public event OnInstrumentConnected InstrumentConnected;
        public event OnInstrumentDisconnected InstrumentDisconnected;

        public void ConnectInstrument()
        {
            Logger.Trace($"{LogPrefix} ConnectInstrument");
            lock (_connectInstrumentLock)
            {
                // Without an open link no command can reach an instrument, so the call quietly
                // does nothing.
                if (!IsConnected)
                {
                    return;
                }

                // Reset in the finally block, so it is cleared even when serial or reference
                // reading throws or returns early.
                IsInstrumentConnecting = true;
                try
                {
                    Logger.Debug($"{LogPrefix} Connecting instrument");
                    InstrumentTlc instrument;

                    var serialRead = true;
                    // Stays true for an advertisement-based instrument that already has a serial
                    // number, with no read. Otherwise it is true only when an instrument is
                    // attached and the serial read now equals the stored one; a read that throws
                    // leaves the method.
                    serialRead = (Instrument?.AdvertisementBased ?? false) && Instrument?.SerialNumber != null
                        ? serialRead
                        : Instrument != null && Instrument.SerialNumber == Instrument.ReadSerialNumber();

                    // A fresh identification is needed when there is no instrument, the serial
                    // changed, or the instrument is advertisement-based. For example, a stored
                    // serial "A" and a read "B" give serialRead false, so the attached object is
                    // reused and its serial is overwritten.
                    if (Instrument == null || !serialRead || (Instrument?.AdvertisementBased ?? false))
                    {
                        // A new instrument is bound to this device before the read, since
                        // ReadSerialNumber talks through its Device.
                        instrument = Instrument ?? new InstrumentTlc {Device = this};

                        if (!serialRead)
                            try
                            {
                                instrument.SerialNumber = instrument.ReadSerialNumber();
                                instrument.HasSerialNumber = true;
                            }
                            catch (InstrumentCommunicationTimeoutException)
                            {
                                // A timeout means nothing answers on the link, so it is rethrown
                                // and no instrument is attached.
                                Logger.Warn($"{LogPrefix} No instrument connected");
                                throw;
                            }
                            catch (Exception e)
                            {
                                // An unreadable or malformed serial still lets the instrument
                                // attach, under a random GUID with HasSerialNumber false, so it
                                // never matches a known instrument. Any other error is rethrown.
                                if (e is InvalidSerialNumber || e is InstrumentCommunicationProtocolException)
                                {
                                    Logger.Warn($"{LogPrefix} Invalid serial number '{instrument.SerialNumber}' for instrument on device {Label}.");
                                    instrument.SerialNumber = Guid.NewGuid().ToString();
                                    instrument.HasSerialNumber = false;
                                }
                                else
                                {
                                    Logger.Error($"{LogPrefix} Could not read serial number for instrument on device {Label}.");
                                    Logger.Trace($"{LogPrefix} Details : {e.Message}");
                                    throw;
                                }
                            }
                        else
                        {
                            instrument.HasSerialNumber = true;
                        }
                    }
                    else
                    {
                        instrument = Instrument;
                    }

                    // An instrument seen earlier keeps its object. The disconnected list is
                    // searched first, then the instruments installed on devices.
                    var connectedInstrumentOnOtherDevice = DisconnectedInstruments.FirstOrDefault(i => i.SerialNumber == instrument.SerialNumber);

                    if (connectedInstrumentOnOtherDevice == null)
                    {
                        connectedInstrumentOnOtherDevice =
                            InstalledInstruments.ToList().FirstOrDefault(i => i.SerialNumber == instrument.SerialNumber);

                        if (connectedInstrumentOnOtherDevice != null)
                        {
                            Logger.Info($"{LogPrefix} Instrument {instrument.SerialNumber} is connected to another device, disconnecting.");
                            // Detaching it moves it into DisconnectedInstruments, and the branch
                            // below then takes it out again for this device.
                            connectedInstrumentOnOtherDevice.Device.RemoveInstrument();
                        }
                    }

                    if (connectedInstrumentOnOtherDevice != null)
                    {
                        Logger.Info($"{LogPrefix} Instrument {instrument.SerialNumber} was once connected before");
                        // The known object replaces the freshly built one, but keeps the last
                        // command time recorded on the fresh one.
                        connectedInstrumentOnOtherDevice.LastSentCommandTime = instrument.LastSentCommandTime;
                        instrument = connectedInstrumentOnOtherDevice;
                        instrument.Device = this;
                        DisconnectedInstruments.Remove(instrument);
                    }
                    else
                    {
                        Logger.Info($"{LogPrefix} Instrument {instrument.SerialNumber} has never been connected before");
                        // The reference is read unless the attached instrument is
                        // advertisement-based and already has one. A failed read leaves the method
                        // without attaching anything.
                        if (!(Instrument?.AdvertisementBased ?? false) || instrument.Reference == null)
                            try
                            {
                                instrument.Reference = instrument.ReadReference();
                            }
                            catch (Exception e)
                            {
                                Logger.Error($"{LogPrefix} Could not read model reference for instrument {instrument.SerialNumber} on device {Label}.");
                                Logger.Trace($"{LogPrefix} Details : {e.Message}");
                                return;
                            }

                        try
                        {
                            // Family and English label come from the reference; an unknown
                            // reference keeps the reference text, stripped of Unicode "other"
                            // category characters such as control codes, as the label, with family
                            // "UNKNOWN".
                            var modelReferenceInformation = DeviceDetector.GetInfoFromReference(instrument.Reference);
                            instrument.Family = modelReferenceInformation.Family;
                            instrument.Label = modelReferenceInformation.NameEn;
                        }
                        catch (ReferenceNotFound)
                        {
                            Logger.Warn($"{LogPrefix} Model reference '{instrument.Reference}' of instrument {instrument.SerialNumber} is not supported.");
                            instrument.Label = Regex.Replace(instrument.Reference, @"\p{C}+", string.Empty);
                            instrument.Family = "UNKNOWN";
                        }
                    }

                    // Attaching happens only here, after identification, so event handlers and the
                    // refresh calls below see a complete instrument.
                    InstrumentTlcComponent.Component = instrument;

                    InstrumentConnected?.Invoke(Instrument);

                    Instrument?.RefreshInstrumentValueSilent();
                    Instrument?.RefreshInstrumentUnit(false);

                    // Refresh sleep delay
                    if (this is DeviceBle bleDevice)
                    {
                        if (bleDevice.IsConnected)
                            bleDevice.RefreshSleepDelay();
                    }
                }
                finally
                {
                    IsInstrumentConnecting = false;
                }
            }
        }

        /// <summary>
        /// Asks the instrument whether it still answers; errors from the check are ignored, and the
        /// outcome is judged only from Instrument.IsConnected afterwards.
        /// </summary>
        public void CheckInstrumentConnected()
        {
            Logger.Trace($"{LogPrefix} CheckInstrumentConnected");
            if (Instrument != null)
            {
                Logger.Debug($"{LogPrefix} Check instrument connected and not changed");

                string cmd = null;
                try
                {
                    Instrument.CheckIsConnected(out cmd);
                }
                catch
                {
                }

                if (!Instrument.IsConnected)
                {
                    RemoveInstrument();
                }
            }
        }

        /// <summary>
        /// Explicit interface member returning the same attached instrument.
        /// </summary>
        IInstrumentTlc IDevice.Instrument => Instrument;

        /// <summary>
        /// Fire-and-forget wrapper: the caller returns at the first await and cannot wait for or
        /// observe the connection result.
        /// </summary>
        public async void Connect()
        {
            Logger.Trace($"{LogPrefix} Connect");
            await ConnectAsync();
        }

        public abstract Task ConnectAsync();

        public abstract void Disconnect();

        public abstract void SendCommand(string command);

        public abstract string ReadResponse();

        /// <summary>
        ///     Check instrument is still connected, or try to connect it
        /// </summary>
        public void RefreshInstrument()
        {
            Logger.Trace($"{LogPrefix} RefreshInstrument");
            try
            {
                // Nothing is done while the link is down. An answering instrument is only checked,
                // and otherwise a connection attempt is made. Failures are logged at trace level
                // and not rethrown.
                if (IsConnected)
                {
                    if (Instrument?.IsConnected ?? false)
                        CheckInstrumentConnected();
                    else
                        ConnectInstrument();
                }
            }
            catch (Exception e)
            {
                Logger.Trace($"Details : {e.Message}");
            }
        }

        public void RemoveInstrument()
        {
            Logger.Trace($"{LogPrefix} RemoveInstrument");
            // Takes a different lock from ConnectInstrument, which calls this method on other
            // devices while holding its own lock.
            lock (this)
            {
                if (Instrument != null)
                {
                    Logger.Info($"{LogPrefix} Removing instrument {Instrument.SerialNumber}");
                    // Raised while Instrument and its Device are still set, so handlers can still
                    // see which device held it.
                    InstrumentDisconnected?.Invoke(Instrument);
                    Instrument.Device = null;


                    // This puts the instrument at the end of the sorted list
                    var newInstrument = DisconnectedInstruments.FirstOrDefault(i => i.SerialNumber == Instrument.SerialNumber);
                    if (newInstrument != null)
                        DisconnectedInstruments.Remove(newInstrument);

                    DisconnectedInstruments.Add(Instrument);


                    InstrumentTlcComponent.Clear();
                }
            }
        }

        /// <summary>
        /// Requires the owner to have set UninstallDevice; the device passes itself so the owner
        /// can drop it.
        /// </summary>
        public void Uninstall()
        {
            Logger.Trace($"{LogPrefix} Uninstall");
            UninstallDevice(this);
        }

        /// <summary>
        ///     IMPORTANT: this method works synchronously when it returns no state has changed on the instrument, however sub-calls
        ///     may change the instrument state.
        /// </summary>
        /// <param name="commandId"></param>
        /// <param name="argument"></param>
        /// <returns></returns>
        public string SendDeviceCommand(DallavelTlc.TlcDeviceCommands commandId, string argument = "")
        {
            Logger.Trace($"{LogPrefix} SendDeviceCommand");
            // An unknown command id yields a CommandNotFoundException before anything is sent.
            var command = DallavelTlc.DeviceCommands[commandId];
            if (command == null) throw new CommandNotFoundException();


            // Pauses forwarding of incoming text to DataReceived while waiting for the reply, so
            // the reply is not also treated as instrument activity; the finally block resumes it.
            Unsubscibe();

            try
            {
                // The request is '@', then the command key, then the argument with no separator;
                // an empty argument sends just '@' and the key.
                var request = $"@{command.Key}{argument}";

                Logger.Trace($"{LogPrefix} Sending command '{request}' to device");

                SendCommand(request);

                string response;
                var isResponse = false;
                // Reads until a line starting with '@' arrives. Any other text is passed to the
                // instrument as unsolicited data and the wait continues; each read has its own
                // timeout.
                do
                {
                    try
                    {
                        response = ReadResponse();
                    }
                    catch (InstrumentCommunicationTimeoutException)
                    {
                        Subscribe();
                        throw;
                    }

                    // Any text received shows the link answers, so the device is marked connected.
                    IsConnected = true;
                    if (response.StartsWith("@"))
                    {
                        // The leading '@' is removed before pattern matching and before returning:
                        // a reply "@X" is returned as "X".
                        response = response.Substring(1);
                        isResponse = true;

                        if (command.ResponsePattern != null && !command.ResponsePattern.Match(response).Success)
                        {
                            throw new InstrumentBadResponseFormatException();
                        }
                    }
                    else
                    {
                        // Instrument sent something instead of a response
                        Instrument?.DeviceDataReceived(response);
                    }
                } while (!isResponse);

                Logger.Debug($"{LogPrefix} Command '{request}' - response '{response}' (Success)");
                return response;
            }
            finally
            {
                Subscribe();
            }
        }

        public abstract void Unsubscibe();
        public abstract void Subscribe();

        /// <summary>
        /// Runs on the thread pool so the link's receive callback returns at once. Activity with no
        /// attached instrument and no attempt running starts a connection attempt, whose errors are
        /// ignored.
        /// </summary>
        protected void DataReceived(string data)
        {
            Task.Run(() =>
            {
                Instrument?.DeviceDataReceived(data);
                if (Instrument == null && !IsInstrumentConnecting)
                {
                    Logger.Info($"{LogPrefix} Instrument activity detected, trying to connect the instrument...");
                    try
                    {
                        ConnectInstrument();
                    }
                    catch
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Attaches an instrument as soon as the link is ready, off the calling thread; failures
        /// are only logged.
        /// </summary>
        protected void OnConnected()
        {
            Task.Run(() =>
            {
                try
                {
                    ConnectInstrument();
                }
                catch
                {
                    Logger.Info($"{LogPrefix} Could not connect an instrument");
                }
            });
        }

        /// <summary>
        ///     The link is closed (online: on request) or lost; the instrument cannot be reached until the device
        ///     connects again, which then identifies it anew.
        /// </summary>
        protected void OnDisconnected(bool online)
        {
            Logger.Info($"{LogPrefix} Link {(online ? "closed" : "lost")}");
            if (Instrument != null)
            {
                // Only the flag is cleared; the instrument stays attached, so RefreshInstrument
                // later tries ConnectInstrument instead of checking it.
                Instrument.IsConnected = false;
            }
        }
    }

    public abstract class DeviceBle : Device, IDeviceBle
    {
        protected DeviceBle()
        {
            // Forwarding of incoming text to DataReceived starts enabled; only SendDeviceCommand
            // turns it off for the span of one command.
            _triggerValueReceivedEnabled = true;
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private int _sleepDelayMin;
        /// <summary>
        /// Gates TriggerDataReceived's call to DataReceived; InternalDataReceived is raised
        /// regardless.
        /// </summary>
        private bool _triggerValueReceivedEnabled;

        public abstract double Rssi { get; protected set; }
        public abstract bool HasRssi { get; }

        /// <summary>
        ///     Low level acces to the charactistic and subscriptions, unsubscribe immediately and without timeout.
        /// </summary>
        /// <param name="online"></param>
        public abstract void BleUnsubscibe(bool online);

        /// <summary>
        /// All eight bytes of the address in BitConverter order, as hex joined by ':'. On a
        /// little-endian machine, 0x0000AABBCCDDEEFF gives "FF:EE:DD:CC:BB:AA:00:00", padding
        /// included.
        /// </summary>
        public string BluetoothAddressLabel => $"{string.Join(":", BitConverter.GetBytes(BluetoothAddress).Select(z => z.ToString("X2")))}";

        public override string TypeModelFullName => typeof(IDeviceBle).FullName;

        public override string Label => $"TLC-BLE {BluetoothAddressLabel}";

        public double BatteryLevel { get; set; }

        /// <summary>
        ///     Property proxy : forwards the value to the SetSleepDelay(_sleepDelayMin) method that sends the command to the real
        ///     device. RefreshSleepDelay reads the value back from the real device.
        /// </summary>
        public int SleepDelayMin
        {
            get { return _sleepDelayMin; }
            // The getter returns the cached value; the setter sends commands to the device and can
            // throw like SendDeviceCommand.
            set { SetSleepDelay(value); }
        }

        /// <summary>
        ///     BluetoothAddress is a 6 bytes long address + 2 padding bytes so it works for Bluegiga and Windows
        /// </summary>
        [ConceptSerialized]
        public ulong BluetoothAddress { get; set; }

        /// <summary>
        /// 0:Public or 1:Private
        /// </summary>
        [ConceptSerialized]
        public byte AddressType { get; set; }


        public void SetSleepDelay(int sleepDelayMin)
        {
            // The cache is updated only after the set command gets its reply, and the value is
            // then persisted by a second command.
            SendDeviceCommand(DallavelTlc.TlcDeviceCommands.SetSleepDelay, $"{sleepDelayMin}");
            _sleepDelayMin = sleepDelayMin;

            Logger.Info($"{LogPrefix} Sleep delay is set to {SleepDelayMin} m");

            SendDeviceCommand(DallavelTlc.TlcDeviceCommands.PersistSleepDelay);
        }

        public void RefreshSleepDelay()
        {
            // A reply that is not an integer is reported as a bad response format, and the cached
            // delay is left unchanged.
            var str = SendDeviceCommand(DallavelTlc.TlcDeviceCommands.ReadSleepDelay);
            try
            {
                _sleepDelayMin = int.Parse(str);
                Logger.Info($"{LogPrefix} Read sleep delay : {SleepDelayMin} m");
            }
            catch
            {
                Logger.Trace($"{LogPrefix} Could not read sleep delay, response has bad format : '{str}'");
                throw new InstrumentBadResponseFormatException();
            }
        }

        public virtual void RefreshRssi()
        {
        }

        /// <summary>
        /// Disable the onValueReceived event
        /// </summary>
        public override void Unsubscibe()
        {
            _triggerValueReceivedEnabled = false;
        }

        /// <summary>
        /// Enable the onValueReceived event
        /// </summary>
        public override void Subscribe()
        {
            _triggerValueReceivedEnabled = true;
        }

        public override void SendCommand(string command)
        {
            // Refuses to send on a closed link, before anything reaches InternalSend.
            if (!IsConnected)
                throw new DeviceNotConnectedException();
            InternalSend(command);
        }

        public override string ReadResponse()
        {
            var value = "";
            var valueReceived = false;


            // Captures the latest value raised on InternalDataReceived while the wait is running;
            // values raised before the handler is attached are not seen.
            void OnResponseReceived(string receivedValue)
            {
                value = receivedValue;
                valueReceived = true;
            }

            // Checks every 50 ms for up to 750 ms; without a value, timeout becomes true and the
            // loop ends.
            var timeoutDate = DateTime.Now + TimeSpan.FromMilliseconds(750);
            var timeout = false;
            InternalDataReceived += OnResponseReceived;
            while (!valueReceived && !(timeout = DateTime.Now > timeoutDate))
            {
                Thread.Sleep(50);
            }

            InternalDataReceived -= OnResponseReceived;

            // A lost link is reported before a timeout, so a wait that ended by dropping the link
            // gives DeviceNotConnectedException.
            if (!IsConnected)
                throw new DeviceNotConnectedException();
            if (timeout)
                throw new InstrumentCommunicationTimeoutException();
            return value;
        }

        public event OnValueUpdated InternalDataReceived;


        protected abstract void InternalSend(string command);

        protected void TriggerDataReceived(string value)
        {
            // Raised first and on every value, so a pending ReadResponse sees replies even while
            // forwarding to DataReceived is paused.
            InternalDataReceived?.Invoke(value);

            if (_triggerValueReceivedEnabled)
            {
                DataReceived(value);
            }
        }
    }
}
