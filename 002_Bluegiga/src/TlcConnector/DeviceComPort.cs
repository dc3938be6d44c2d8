/*
 * Joins a linked device to its virtual COM channel, with explicit interface members exposing the
 * device's reference and the channel through TlcConnectorApi interfaces.
 */
using TlcConnectorApi;
using Concept.Model;
using NLog;
using Logger = NLog.Logger;

namespace TlcConnector
{
    public class DeviceComPort : DallavelComponent, IDeviceComPort
    {
        [ConceptAutoCreate]
        public ConceptSingleLink<Device> Device { get; set; }

        [ConceptAutoCreate]
        public IoChannelVirtualCom VirtualCom { get; set; }

        IDevice IDeviceComPort.Device => Device.Reference;
        IIoChannelVirtualCom IDeviceComPort.VirtualCom => VirtualCom;
    }
}
