// Stand-in for the Woopsa library: the Woopsa value types of the protocol specification.
namespace Woopsa
{
    /// <summary>
    /// The type names carried in the "Type" fields of meta and read answers.
    /// </summary>
    public enum WoopsaValueType
    {
        Null,
        Logical,
        Integer,
        Real,
        DateTime,
        TimeSpan,
        Text,
        WoopsaLink,
        JsonData,
        ResourceUrl
    }
}
