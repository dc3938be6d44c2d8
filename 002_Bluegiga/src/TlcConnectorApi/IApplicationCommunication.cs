using System.Collections.Generic;

namespace TlcConnectorApi
{
    /// <summary>
    /// An output the readings go to (CSV, Excel, Q-DAS, STAT-EXPRESS, Custom).
    /// </summary>
    public interface IApplicationCommunication
    {
        string Name { get; }

        /// <summary>Full name of the output's interface type.</summary>
        string TypeModelFullName { get; }

        bool Available { get; }

        bool Enabled { get; }

        /// <summary>What the output tells about one device (e.g. its port), or null.</summary>
        string GetApplicationInfo(string deviceId);
    }

    public interface IApplicationCommunicationManager
    {
        /// <summary>The available outputs.</summary>
        IEnumerable<IApplicationCommunication> ApplicationCommunications { get; }

        IApplicationCommunication CurrentApplicationCommunication { get; }

        /// <summary>Index of the active output among the available ones; setting it switches the output.</summary>
        int SelectedApplicationCommunicationIndex { get; set; }

        string ActiveApplicationCommunication { get; }

        bool ActiveApplicationCommunicationIsChanging { get; }

        bool OutputEnabled { get; set; }

        bool HasVirtualCom { get; }

        /// <summary>Throws the oldest error of an output switch, if any.</summary>
        void DequeueActiveApplicationCommunicationChangeError();

        IApplicationCommunicationCsv ApplicationCommunicationCsv { get; }

        IApplicationCommunicationExcel ApplicationCommunicationExcel { get; }

        IApplicationCommunicationQdas ApplicationCommunicationQdas { get; }

        IApplicationCommunicationStatExpress ApplicationCommunicationStatExpress { get; }

        IApplicationCommunicationCustom ApplicationCommunicationCustom { get; }
    }

    public interface IApplicationCommunicationCsv : IApplicationCommunication
    {
        string FilePath { get; set; }

        bool ExportValue { get; set; }

        bool ExportDate { get; set; }

        bool ExportTime { get; set; }

        bool ExportInstrumentName { get; set; }

        bool ExportSerialNumber { get; set; }

        bool ExportReference { get; set; }
    }

    public interface IApplicationCommunicationExcel : IApplicationCommunication
    {
        IoChannelVirtualKeyboardDirection Direction { get; set; }
    }

    public interface IApplicationCommunicationQdas : IApplicationCommunication
    {
        /// <summary>Number of the virtual COM port Q-DAS reads (1 to 254).</summary>
        uint PortIndex { get; set; }

        IEnumerable<IDeviceChannelConfig> DevicesChannel { get; }
    }

    public interface IApplicationCommunicationStatExpress : IApplicationCommunication
    {
        IEnumerable<IDeviceComPort> DevicesPortIndex { get; }

        uint[] AvailableComPorts { get; }
    }

    public interface IApplicationCommunicationCustom : IApplicationCommunication
    {
        /// <summary>Text with fields such as [value], [unit], [date], &lt;TAB&gt;, &lt;ENTER&gt;.</summary>
        string Format { get; set; }

        string DecimalSeparator { get; set; }

        /// <summary>The channels the format can be written to: keyboard, virtual COM port, file.</summary>
        IEnumerable<IIoChannel> IoChannels { get; }

        int SelectedIoChannelIndex { get; set; }

        IIoChannel IoChannel { get; }
    }
}
