namespace TlcConnectorApi
{
    /// <summary>
    /// Where an output writes: a file, a virtual COM port or the keyboard.
    /// </summary>
    public interface IIoChannel
    {
        string TypeModelFullName { get; }

        bool IsEnabled { get; }
    }

    public interface IIoChannelFile : IIoChannel
    {
        string FilePath { get; set; }
    }

    public interface IIoChannelVirtualCom : IIoChannel
    {
        uint PortIndex { get; set; }
    }

    public interface IIoChannelVirtualKeyboard : IIoChannel
    {
    }

    /// <summary>The virtual COM port an output gives a device.</summary>
    public interface IDeviceComPort
    {
        IDevice Device { get; }

        IIoChannelVirtualCom VirtualCom { get; }
    }

    /// <summary>The channel number an output gives a device.</summary>
    public interface IDeviceChannelConfig
    {
        IDevice Device { get; }

        uint Channel { get; set; }
    }
}
