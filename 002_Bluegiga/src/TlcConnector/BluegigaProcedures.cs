/*
 * Procedure states numbered 0 to 5. None is 0, which is also the default of an unset field of this
 * type.
 */
namespace TlcConnector
{
    public enum BluegigaProcedures
    {
        None = 0,
        GapDiscovery = 1,
        Connect = 2,
        ServiceDiscovery = 3,
        CharacteristicDiscovery = 4,
        AttributeWrite = 5
    }
}
