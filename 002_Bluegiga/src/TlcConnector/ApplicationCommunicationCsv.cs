/*
 * Formats instrument readings as delimited text lines and writes them through an auto-created file
 * channel. GetString builds one line from whichever Export flags are set, in a fixed column order,
 * and ends it with the entry separator. Start and Stop only toggle Enabled, which Write checks
 * before passing data to the file, so nothing is written until Start has been called.
 */
using Concept.Model;
using NLog;
using System;
using System.IO;
using TlcConnectorApi;

namespace TlcConnector
{
    public class ApplicationCommunicationCsv : ApplicationCommunicationSingleChannel, IApplicationCommunicationCsv
    {
        /// <summary>
        /// Every included column gets this delimiter in front of it, and the first one is cut off
        /// at the end of GetString.
        /// </summary>
        private const string ColumnDelimiter = ";";

        /// <summary>
        /// Reads and writes the path on the File channel, so the path lives there and not in this
        /// object.
        /// </summary>
        public string FilePath
        {
            get
            {
                return File.FilePath;
            }
            set
            {
                File.FilePath = value;
            }
        }

        [ConceptSerialized, ConceptDefaultValue(true)]
        public bool ExportValue { get; set; }

        [ConceptSerialized, ConceptDefaultValue(true)]
        public bool ExportDate { get; set; }

        [ConceptSerialized, ConceptDefaultValue(true)]
        public bool ExportTime { get; set; }

        [ConceptSerialized, ConceptDefaultValue(true)]
        public bool ExportInstrumentName { get; set; }

        [ConceptSerialized, ConceptDefaultValue(false)]
        public bool ExportSerialNumber { get; set; }

        [ConceptSerialized, ConceptDefaultValue(false)]
        public bool ExportReference { get; set; }

        [ConceptAutoCreate]
        public IoChannelFile File { get; set; }

        public override bool Available { get { return true; } }


        public override string TypeModelFullName => typeof(IApplicationCommunicationCsv).FullName;

        public override string GetString(InstrumentTlc instrument)
        {
            var sb = "";
            if (ExportValue)
            {
                // Builds a fixed-point format from the instrument's decimal count, e.g. 2 gives
                // "{0:F2}" and turns 3.14159 into "3.14".
                var format = "{0:F" + instrument.DeviceValuePreciseDecimals + "}";
                // The value uses the invariant culture, so its decimal point is always "."; the
                // date and time columns below use the current culture.
                sb = string.Format("{0}{1}{2}", sb, ColumnDelimiter, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, instrument.Value));
            }
            if (ExportDate)
            {
                // DateTime.Now is read separately for the date and the time, so the two columns
                // can come from slightly different moments.
                sb = string.Format("{0}{1}{2:d}", sb, ColumnDelimiter, DateTime.Now);
            }
            if (ExportTime)
            {
                sb = string.Format("{0}{1}{2:T}", sb, ColumnDelimiter, DateTime.Now);
            }
            if (ExportInstrumentName)
            {
                sb = string.Format("{0}{1}{2}", sb, ColumnDelimiter, instrument.Label);
            }
            if (ExportSerialNumber)
            {
                sb = string.Format("{0}{1}{2}", sb, ColumnDelimiter, instrument.SerialNumber);
            }
            if (ExportReference)
            {
                sb = string.Format("{0}{1}{2}", sb, ColumnDelimiter, instrument.Reference);
            }
            // Drops the leading delimiter: ";3.14;01/02" becomes "3.14;01/02" followed by the
            // separator. With every flag off, the line is only the separator.
            return string.Format("{0}{1}", sb.Length > 0 ? sb.Substring(1) : sb, GetEntrySeparator());
        }

        protected override string GetEntrySeparator()
        {
            // Returns the literal text "<ENTER>", not a newline character.
            return "<ENTER>";
        }

        /// <summary>
        /// Data is dropped without error while the output is disabled.
        /// </summary>
        public override void Write(string data)
        {
            if (Enabled)
            {
                File.Write(data);
            }
        }
        /// <summary>
        /// Only sets the flag and logs; no file is opened here.
        /// </summary>
        public override void Start()
        {
            Logger.Debug(string.Format("{0} Enabling...", LogPrefix));
            Enabled = true;
        }
        public override void Stop()
        {
            Logger.Debug(string.Format("{0} Disabling...", LogPrefix));
            Enabled = false;
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        string IApplicationCommunication.Name => Name;
    }
}
