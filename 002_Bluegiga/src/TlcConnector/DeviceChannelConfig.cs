using System.Linq;
using Concept.Model;
using TlcConnectorApi;

namespace TlcConnector
{
    public class DeviceChannelConfig : DallavelComponent, IDeviceChannelConfig
    {
        private uint _channel;

        [ConceptAutoCreate]
        public ConceptSingleLink<Device> Device { get; set; }

        [ConceptSerialized]
        public uint Channel
        {
            get
            {
                return _channel;
            }
            set
            {
                // A channel number must be unique within the containing list; with no container
                // any value is accepted. This instance may keep the channel it already holds.
                ConceptStaticList<DeviceChannelConfig> container = (ConceptStaticList<DeviceChannelConfig>)Container;
                if (container == null || container.All(config => config == this || config.Channel != value))
                {
                    _channel = value; 
                }
                else
                {
                    throw new ChannelAlreadyInUseException();
                }
            }
        }

        IDevice IDeviceChannelConfig.Device => Device.Reference;
    }
}
