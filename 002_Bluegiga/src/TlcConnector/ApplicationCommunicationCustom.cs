using System.Collections.Generic;
using System.Linq;
using Concept.Model;
using NLog;
using TlcConnectorApi;

namespace TlcConnector
{
    /// <summary>
    /// Writes each reading in the user's own format to the channel the user chose: the keyboard, a
    /// virtual COM port or a file.
    /// </summary>
    public class ApplicationCommunicationCustom : ApplicationCommunicationSingleChannel, IApplicationCommunicationCustom
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private int _selectedIoChannelIndex;

        [ConceptSerialized, ConceptDefaultValue("[value]<ENTER>")]
        public string Format { get; set; }

        [ConceptSerialized, ConceptDefaultValue(".")]
        public string DecimalSeparator { get; set; }

        [ConceptAutoCreate]
        public IoChannelVirtualKeyboard Keyboard { get; set; }

        [ConceptAutoCreate]
        public IoChannelVirtualCom VirtualCom { get; set; }

        [ConceptAutoCreate]
        public IoChannelFile File { get; set; }

        public IEnumerable<IoChannel> IoChannels => new IoChannel[] { Keyboard, VirtualCom, File };

        /// <summary>
        /// Index of the chosen channel in IoChannels; while the output runs, the old channel is
        /// disabled and the new one enabled.
        /// </summary>
        [ConceptSerialized]
        public int SelectedIoChannelIndex
        {
            get { return _selectedIoChannelIndex; }
            set
            {
                if (value != _selectedIoChannelIndex)
                {
                    IoChannel old = IoChannel;
                    _selectedIoChannelIndex = value;
                    if (Enabled)
                    {
                        old.Disable();
                        IoChannel.Enable();
                    }
                }
            }
        }

        public IoChannel IoChannel => IoChannels.ElementAt(_selectedIoChannelIndex);

        IEnumerable<IIoChannel> IApplicationCommunicationCustom.IoChannels => IoChannels;

        IIoChannel IApplicationCommunicationCustom.IoChannel => IoChannel;

        public override bool Available => true;

        public override string TypeModelFullName => typeof(IApplicationCommunicationCustom).FullName;

        /// <summary>
        /// The format's fields filled in; [value] takes the output's decimal separator.
        /// </summary>
        public override string GetString(InstrumentTlc instrument)
        {
            return DataFormatter.GetFinalString(instrument, Format.Replace("[value]", $"[value:{DecimalSeparator}]"));
        }

        /// <summary>
        /// The format holds its own separators (&lt;ENTER&gt;, &lt;TAB&gt;).
        /// </summary>
        protected override string GetEntrySeparator()
        {
            return "";
        }

        public override void Write(string data)
        {
            if (Enabled)
            {
                IoChannel.Write(data);
            }
        }

        public override void Start()
        {
            Logger.Debug($"{LogPrefix} Enabling...");
            IoChannel.Enable();
            Enabled = true;
        }

        public override void Stop()
        {
            Logger.Debug($"{LogPrefix} Disabling...");
            IoChannel.Disable();
            Enabled = false;
        }
    }
}
