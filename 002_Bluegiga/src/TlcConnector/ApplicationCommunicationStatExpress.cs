/*
 * Sends each instrument reading as a text line to a virtual COM port assigned to that reading's
 * device. Devices get ports from COM20 to COM254 that neither the system nor another device uses.
 * RemoveDevice records a device's port in a serialized history, so AddDevice can give the same
 * port back when a device of that name returns. Start and Stop enable and disable the device
 * ports, and a "?" received on a port makes the matching instrument refresh its value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using Concept.Model;
using NLog;
using TlcConnectorApi;

namespace TlcConnector
{
    public class ApplicationCommunicationStatExpress : ApplicationCommunicationMultiChannel, IApplicationCommunicationStatExpress
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Unlike the history below, not marked ConceptSerialized.
        /// </summary>
        [ConceptAutoCreate]
        public ConceptStaticList<DeviceComPort> DevicesComPort { get; set; }

        [ConceptSerialized, ConceptAutoCreate]
        public ConceptStaticList<DeviceComPortHistory> DevicesComPortHistory { get; set; }

        public override string TypeModelFullName => typeof(IApplicationCommunicationStatExpress).FullName;

        IEnumerable<IDeviceComPort> IApplicationCommunicationStatExpress.DevicesPortIndex => DevicesComPort;

        /// <summary>
        /// ToArray takes a snapshot, because the sequence is recomputed each time it is enumerated.
        /// </summary>
        uint[] IApplicationCommunicationStatExpress.AvailableComPorts => AvailableComPorts.ToArray();

        /// <summary>
        /// A lazy iterator that reads the system port names again on each enumeration. With COM20
        /// present on the system and a device on COM21, the first value yielded is 22.
        /// </summary>
        public IEnumerable<uint> AvailableComPorts
        {
            get
            {
                var existingPorts = SerialPort.GetPortNames().ToList();

                for (uint i = 20; i <= 254; i++)
                {
                    if (!existingPorts.Contains($"COM{i}"))
                    {
                        if (!DevicesComPort.Select(icp => icp.VirtualCom.PortIndex).Contains(i))
                        {
                            yield return i;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows the manager's virtual COM probe; the cast requires this output to sit two
        /// containers below an ApplicationCommunicationManager.
        /// </summary>
        public override bool Available => ((ApplicationCommunicationManager)Container.Container).HasVirtualCom;


        /// <summary>
        /// Looks the device up by its Name and returns its port as text, such as "COM21", or null
        /// when the device has no port.
        /// </summary>
        public override string GetApplicationInfo(string deviceId)
        {
            var instrumentComPort = DevicesComPort.FirstOrDefault(p =>
            {
                return p.Device.CheckedReference.Name == deviceId;
            });
            if (instrumentComPort != null)
            {
                return $"COM{instrumentComPort.VirtualCom.PortIndex}";
            }
            return null;
        }

        public override string GetString(InstrumentTlc instrument)
        {
            // Rounds to the device's precise decimal count in invariant culture and ends the line
            // with CRLF: 3 decimals and a value of 1.5 give "1.500\r\n".
            return string.Format(CultureInfo.InvariantCulture, "{0:F" + instrument.DeviceValuePreciseDecimals + "}\r\n", instrument.Value);
        }

        /// <summary>
        /// Does nothing while disabled. Once enabled, a reading whose instrument has no port
        /// mapping throws NoVirtualComDefinedException to the caller.
        /// </summary>
        public override void Write(InstrumentTlc instrument)
        {
            if (Enabled)
            {
                var instrumentComPort = DevicesComPort.FirstOrDefault(dcp => dcp.Device.Reference.Instrument == instrument);

                if (instrumentComPort == null)
                {
                    throw new NoVirtualComDefinedException(instrument);
                }

                var data = GetString(instrument);
                Logger.Info($"{LogPrefix} Sending to StatExpress on port COM{instrumentComPort.VirtualCom.PortIndex} from instrument '{instrument.SerialNumber}' : '{data}'");
                instrumentComPort.VirtualCom.Write(data);
            }
        }


        /// <summary>
        /// A device that already has a port is left unchanged. A returning device name takes over
        /// its history entry, which is then removed so it is used only once.
        /// </summary>
        public override void AddDevice(Device device)
        {
            if (!DevicesComPort.Any(instrumentComPort => instrumentComPort.Device.Reference == device))
            {
                uint index;
                var history = DevicesComPortHistory.FirstOrDefault(deviceComPortHistory => deviceComPortHistory.DeviceId == device.Name);
                if (history != null)
                {
                    index = history.ComPortIndex;
                    DevicesComPortHistory.Remove(history);
                    // Goes through the used ports in rising order and steps past each clash:
                    // wanting 21 with 21 and 22 used gives 23.
                    foreach (var deviceComPort in DevicesComPort.OrderBy(dcp => dcp.VirtualCom.PortIndex))
                    {
                        if (index == deviceComPort.VirtualCom.PortIndex)
                        {
                            index++;
                        }
                    }
                    // A port the system already has, or one past COM254, gives the next free one.
                    var freePorts = AvailableComPorts.ToList();
                    if (!freePorts.Contains(index))
                    {
                        // The default is the lowest free port, so with no free port above the
                        // wanted one the search wraps around: wanting 254 while a device holds it
                        // steps to 255 and ends on the lowest free port.
                        index = freePorts.Where(i => i > index).DefaultIfEmpty(freePorts.First()).First();
                    }
                }
                else
                {
                    // When no port in the range is free, First throws InvalidOperationException.
                    index = AvailableComPorts.First();
                }
                var instrumentComPort = DevicesComPort.AddNew<DeviceComPort>();
                instrumentComPort.Device.Reference = device;
                instrumentComPort.VirtualCom.SetPortIndex(index);
                // Subscribed per port so that requests reach OnVirtualComDataReceived;
                // RemoveDevice unsubscribes.
                instrumentComPort.VirtualCom.DataReceived += OnVirtualComDataReceived;
                // A device added while the output is running gets its port enabled at once;
                // otherwise Start enables it later.
                if (Enabled)
                {
                    instrumentComPort.VirtualCom.Enable();
                }
            }
        }

        /// <summary>
        /// The port number and device name go into the history before the mapping leaves the list.
        /// </summary>
        public override void RemoveDevice(Device device)
        {
            var instrumentComPort = DevicesComPort.FirstOrDefault(deviceComPort => deviceComPort.Device.Reference == device);

            if (instrumentComPort != null)
            {
                if (Enabled)
                {
                    instrumentComPort.VirtualCom.Disable();
                }
                var history = DevicesComPortHistory.AddNew<DeviceComPortHistory>();
                history.ComPortIndex = instrumentComPort.VirtualCom.PortIndex;
                history.DeviceId = instrumentComPort.Device.Reference.Name;
                DevicesComPort.Remove(instrumentComPort);
                instrumentComPort.VirtualCom.DataReceived -= OnVirtualComDataReceived;
            }
        }

        /// <summary>
        /// Each port is enabled separately, so a failure is logged and the remaining ports still
        /// start. Enabled becomes true even if some ports failed, and Enabling is raised only while
        /// this runs.
        /// </summary>
        public override void Start()
        {
            Logger.Debug($"{LogPrefix} Enabling...");
            Enabling = true;
            try
            {
                foreach (var instrumentComPort in DevicesComPort)
                {
                    try
                    {
                        instrumentComPort.VirtualCom.Enable();
                    }
                    catch
                    {
                        Logger.Error($"{LogPrefix} Could not enable port COM{instrumentComPort.VirtualCom.PortIndex} for device '{instrumentComPort.Device.Reference?.Name}'");
                    }
                }
                Enabled = true;
                Logger.Info($"{LogPrefix} Enabled");
            }
            finally
            {
                Enabling = false;
            }

        }

        /// <summary>
        /// Works like Start: only ports that are currently enabled get disabled, failures are
        /// logged per port, and Enabled ends false regardless.
        /// </summary>
        public override void Stop()
        {
            Logger.Debug($"{LogPrefix} Disabling...");
            Disabling = true;
            try
            {
                foreach (var instrumentComPort in DevicesComPort)
                {
                    try
                    {
                        if (instrumentComPort.VirtualCom.IsEnabled)
                        {
                            instrumentComPort.VirtualCom.Disable();
                        }
                    }
                    catch
                    {
                        Logger.Error($"{LogPrefix} Could not disable port COM{instrumentComPort.VirtualCom.PortIndex} for device '{instrumentComPort.Device.Reference?.Name}'");
                    }
                }
                Enabled = false;
                Logger.Info($"{LogPrefix} Disabled");
            }
            finally
            {
                Disabling = false;
            }

        }

        /// <summary>
        /// Finds the instrument through the port that raised the event; only an exact "?" triggers
        /// a value refresh, and anything else is logged and ignored.
        /// </summary>
        private void OnVirtualComDataReceived(IoChannelVirtualCom virtualPort, string data)
        {
            // The port already cut the request at its "\r"; the "\n" of a "\r\n" ending comes
            // before the next request and is removed here.
            data = data.Replace("\n", "");
            Logger.Trace($"{LogPrefix} Data received from STAT-EXPRESS : '{data}'");
            var instrument = DevicesComPort.FirstOrDefault(icp => icp.VirtualCom == virtualPort)?.Device.Reference?.Instrument;
            if (instrument != null)
            {
                if (data == "?")
                {
                    instrument.RefreshInstrumentValue();
                }
                else
                {
                    Logger.Warn($"{LogPrefix} only command '?' is supported");
                }
            }
            else
            {
                Logger.Warn($"{LogPrefix} Data received from Q-DAS to a non-existant instrument");
            }
        }
    }
}
