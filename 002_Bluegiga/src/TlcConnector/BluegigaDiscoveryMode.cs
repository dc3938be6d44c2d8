/*
 * Two discovery modes with fixed values: Passive is 0 and Active is 1.
 */
namespace TlcConnector
{
    public enum BluegigaDiscoveryMode
    {
        Passive = 0,
        Active = 1
    }
}
