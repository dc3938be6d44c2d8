/*
 * A persisted pair of a device name and a COM port number.
 */
using Concept.Model;

namespace TlcConnector
{
    public class DeviceComPortHistory : DallavelComponent
    {
        [ConceptSerialized]
        public string DeviceId { get; set; }

        [ConceptSerialized]
        public uint ComPortIndex { get; set; }
    }
}
