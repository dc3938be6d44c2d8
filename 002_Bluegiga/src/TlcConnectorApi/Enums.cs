namespace TlcConnectorApi
{
    public enum InstrumentUnit
    {
        Millimeter,
        Inches
    }

    public enum InstrumentBatteryLevel
    {
        Unknown,
        Low,
        Ok
    }

    public enum InstrumentError
    {
        None
    }

    /// <summary>
    /// Where the cursor goes after a value is typed: down (Enter) or right (Tab).
    /// </summary>
    public enum IoChannelVirtualKeyboardDirection
    {
        Down,
        Right
    }
}

namespace TlcConnectorApi.Models
{
    /// <summary>
    /// The viewer imports this namespace; no public type of the API lives in it yet, and a
    /// namespace only exists in an assembly through a type.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
