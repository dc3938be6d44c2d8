/*
 * Base for outputs that send every reading as text through one abstract Write(string); a missing
 * reading becomes "n/a" followed by the subclass's entry separator.
 */
namespace TlcConnector
{
    public abstract class ApplicationCommunicationSingleChannel : ApplicationCommunication
    {
        public abstract void Write(string data);

        protected abstract string GetEntrySeparator();

        public override void Write(InstrumentTlc instrument)
        {
            Write(GetString(instrument));
        }

        public override string GetEmptyEntry(InstrumentTlc instrument)
        {
            return $"n/a{GetEntrySeparator()}";
        }
    }
}
