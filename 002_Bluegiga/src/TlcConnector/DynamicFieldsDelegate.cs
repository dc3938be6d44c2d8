namespace TlcConnector
{
    /// <summary>
    /// Signature for a callback that takes an InstrumentTlc and an argument string and returns a
    /// string.
    /// </summary>
    public delegate string DynamicFieldsDelegate(InstrumentTlc instrument, string args);
}
