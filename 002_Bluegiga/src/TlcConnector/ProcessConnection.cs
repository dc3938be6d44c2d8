using System.Management;

namespace TlcConnector
{
    /// <summary>
    /// WMI connection settings of the service process.
    /// </summary>
    public static class ProcessConnection
    {
        public static ConnectionOptions ProcessConnectionOptions()
        {
            return new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.Default,
                EnablePrivileges = true
            };
        }

        public static ManagementScope ConnectionScope(string machineName, ConnectionOptions options, string path)
        {
            var scope = new ManagementScope(new ManagementPath($"\\\\{machineName}{path}"), options);
            scope.Connect();
            return scope;
        }
    }
}
