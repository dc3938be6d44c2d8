using Concept.Model;
using NLog;
using TlcConnectorApi;

namespace TlcConnector
{
    /// <summary>
    /// Types each reading into the active window (Excel), followed by Enter or Tab so the cursor
    /// moves down or right to the next cell.
    /// </summary>
    public class ApplicationCommunicationExcel : ApplicationCommunicationSingleChannel, IApplicationCommunicationExcel
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [ConceptAutoCreate]
        public IoChannelVirtualKeyboard Keyboard { get; set; }

        [ConceptSerialized, ConceptDefaultValue(IoChannelVirtualKeyboardDirection.Down)]
        public IoChannelVirtualKeyboardDirection Direction { get; set; }

        public override bool Available => true;

        public override string TypeModelFullName => typeof(IApplicationCommunicationExcel).FullName;

        /// <summary>
        /// The value as the user's culture writes it, so the spreadsheet reads it as a number.
        /// </summary>
        public override string GetString(InstrumentTlc instrument)
        {
            return DataFormatter.GetFinalString(instrument, "[value]") + GetEntrySeparator();
        }

        protected override string GetEntrySeparator()
        {
            return Direction == IoChannelVirtualKeyboardDirection.Right ? "<TAB>" : "<ENTER>";
        }

        public override void Write(string data)
        {
            if (Enabled)
            {
                Keyboard.Write(data);
            }
        }

        public override void Start()
        {
            Logger.Debug($"{LogPrefix} Enabling...");
            Keyboard.Enable();
            Enabled = true;
        }

        public override void Stop()
        {
            Logger.Debug($"{LogPrefix} Disabling...");
            Keyboard.Disable();
            Enabled = false;
        }
    }
}
