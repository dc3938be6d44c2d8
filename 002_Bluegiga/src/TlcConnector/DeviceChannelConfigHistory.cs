/*
 * A persisted pair of a device name and a channel number.
 */
using Concept.Model;

namespace TlcConnector
{
    public class DeviceChannelConfigHistory : DallavelComponent
    {
        [ConceptSerialized]
        public string DeviceId { get; set; }

        [ConceptSerialized]
        public uint Channel { get; set; }
    }
}
