/*
 * Base for multi-channel outputs; a missing reading becomes an empty string.
 */
namespace TlcConnector
{
    public abstract class ApplicationCommunicationMultiChannel : ApplicationCommunication
    {
        public override string GetEmptyEntry(InstrumentTlc instrument)
        {
            return "";
        }
    }
}
