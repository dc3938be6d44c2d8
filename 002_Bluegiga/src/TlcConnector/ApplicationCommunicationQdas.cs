using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Concept.Model;
using NLog;
using TlcConnectorApi;

namespace TlcConnector
{
    /// <summary>
    /// Sends every instrument's readings to one virtual COM port that Q-DAS reads, each line
    /// carrying the channel number the device has: "channel;value" then CR LF.
    /// </summary>
    public class ApplicationCommunicationQdas : ApplicationCommunicationMultiChannel, IApplicationCommunicationQdas
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [ConceptAutoCreate]
        public IoChannelVirtualCom VirtualCom { get; set; }

        [ConceptAutoCreate]
        public ConceptStaticList<DeviceChannelConfig> DevicesChannel { get; set; }

        /// <summary>
        /// Channel last used by a device id, so a device that comes back gets it again.
        /// </summary>
        [ConceptSerialized, ConceptAutoCreate]
        public ConceptStaticList<DeviceChannelConfigHistory> DevicesChannelHistory { get; set; }

        public uint PortIndex
        {
            get { return VirtualCom.PortIndex; }
            set { VirtualCom.PortIndex = value; }
        }

        IEnumerable<IDeviceChannelConfig> IApplicationCommunicationQdas.DevicesChannel => DevicesChannel;

        public override string TypeModelFullName => typeof(IApplicationCommunicationQdas).FullName;

        public override bool Available => ((ApplicationCommunicationManager)Container.Container).HasVirtualCom;

        public override string GetApplicationInfo(string deviceId)
        {
            return DevicesChannel.FirstOrDefault(c => c.Device.Reference?.Name == deviceId)?.Channel.ToString(CultureInfo.InvariantCulture);
        }

        public override string GetString(InstrumentTlc instrument)
        {
            var channelConfig = DevicesChannel.FirstOrDefault(c => c.Device.Reference?.Instrument == instrument);
            if (channelConfig == null)
            {
                throw new NoVirtualComDefinedException(instrument);
            }
            return string.Format(CultureInfo.InvariantCulture, "{0};{1:F" + instrument.DeviceValuePreciseDecimals + "}\r\n", channelConfig.Channel, instrument.Value);
        }

        public override void Write(InstrumentTlc instrument)
        {
            if (Enabled)
            {
                var data = GetString(instrument);
                Logger.Info($"{LogPrefix} Sending to Q-DAS on port COM{PortIndex} from instrument '{instrument.SerialNumber}' : '{data}'");
                VirtualCom.Write(data);
            }
        }

        /// <summary>
        /// A new device gets the channel it had before, or the lowest free one from 1.
        /// </summary>
        public override void AddDevice(Device device)
        {
            if (DevicesChannel.Any(c => c.Device.Reference == device))
            {
                return;
            }
            var used = DevicesChannel.Select(c => c.Channel).ToList();
            uint channel = 1;
            var history = DevicesChannelHistory.FirstOrDefault(h => h.DeviceId == device.Name);
            if (history != null)
            {
                DevicesChannelHistory.Remove(history);
                if (!used.Contains(history.Channel))
                {
                    channel = history.Channel;
                }
            }
            while (used.Contains(channel))
            {
                channel++;
            }
            var channelConfig = DevicesChannel.AddNew<DeviceChannelConfig>();
            channelConfig.Device.Reference = device;
            channelConfig.Channel = channel;
        }

        public override void RemoveDevice(Device device)
        {
            var channelConfig = DevicesChannel.FirstOrDefault(c => c.Device.Reference == device);
            if (channelConfig != null)
            {
                var history = DevicesChannelHistory.AddNew<DeviceChannelConfigHistory>();
                history.DeviceId = device.Name;
                history.Channel = channelConfig.Channel;
                DevicesChannel.Remove(channelConfig);
            }
        }

        public override void Start()
        {
            Logger.Debug($"{LogPrefix} Enabling...");
            Enabling = true;
            try
            {
                VirtualCom.DataReceived -= OnVirtualComDataReceived;
                VirtualCom.DataReceived += OnVirtualComDataReceived;
                VirtualCom.Enable();
                Enabled = true;
                Logger.Info($"{LogPrefix} Enabled");
            }
            finally
            {
                Enabling = false;
            }
        }

        public override void Stop()
        {
            Logger.Debug($"{LogPrefix} Disabling...");
            Disabling = true;
            try
            {
                VirtualCom.DataReceived -= OnVirtualComDataReceived;
                if (VirtualCom.IsEnabled)
                {
                    VirtualCom.Disable();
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
        /// As STAT-EXPRESS does, "?" asks for a reading: every installed instrument reads its value,
        /// which comes back on the port with its channel.
        /// </summary>
        private void OnVirtualComDataReceived(IoChannelVirtualCom virtualPort, string data)
        {
            data = data.Replace("\n", "");
            Logger.Trace($"{LogPrefix} Data received from Q-DAS : '{data}'");
            if (data != "?")
            {
                Logger.Warn($"{LogPrefix} only command '?' is supported");
                return;
            }
            foreach (var instrument in DevicesChannel.Select(c => c.Device.Reference?.Instrument).Where(i => i != null).ToList())
            {
                instrument.RefreshInstrumentValue();
            }
        }
    }
}
