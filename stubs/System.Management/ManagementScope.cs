// Stand-in for Windows WMI (System.Management): connection options, paths and scopes. Only the
// local machine can be reached; the namespace is not checked (every class of the stand-in
// machine folder lives in it).
using System;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Default,
        Anonymous,
        Identify,
        Impersonate,
        Delegate
    }

    public enum AuthenticationLevel
    {
        Default,
        None,
        Connect,
        Call,
        Packet,
        PacketIntegrity,
        PacketPrivacy,
        Unchanged = -1
    }

    /// <summary>Settings of a WMI connection; kept, with no effect on the local stand-in.</summary>
    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; } = ImpersonationLevel.Impersonate;

        public AuthenticationLevel Authentication { get; set; } = AuthenticationLevel.Unchanged;

        public bool EnablePrivileges { get; set; }
    }

    /// <summary>A WMI path such as \\MACHINE\root\CIMV2.</summary>
    public class ManagementPath
    {
        public ManagementPath()
            : this(null)
        {
        }

        public ManagementPath(string path)
        {
            Path = path ?? "";
        }

        public string Path { get; set; }

        /// <summary>The machine named by a path starting with \\ (or //); "." otherwise.</summary>
        public string Server
        {
            get
            {
                string path = Path.Replace('/', '\\');
                if (!path.StartsWith("\\\\"))
                {
                    return ".";
                }
                int end = path.IndexOf('\\', 2);
                return end < 0 ? path.Substring(2) : path.Substring(2, end - 2);
            }
        }

        public override string ToString()
        {
            return Path;
        }
    }

    /// <summary>A WMI namespace on a machine, with the options to connect to it.</summary>
    public class ManagementScope
    {
        public ManagementScope()
            : this(new ManagementPath("\\\\.\\root\\cimv2"), null)
        {
        }

        public ManagementScope(string path)
            : this(new ManagementPath(path), null)
        {
        }

        public ManagementScope(ManagementPath path)
            : this(path, null)
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
            : this(new ManagementPath(path), options)
        {
        }

        public ManagementScope(ManagementPath path, ConnectionOptions options)
        {
            Path = path ?? new ManagementPath("\\\\.\\root\\cimv2");
            Options = options ?? new ConnectionOptions();
        }

        public ManagementPath Path { get; set; }

        public ConnectionOptions Options { get; set; }

        public bool IsConnected { get; private set; }

        /// <summary>Connects to the local machine; ManagementException for any other machine.</summary>
        public void Connect()
        {
            string server = Path.Server;
            bool local = server == "." || server.Length == 0
                || string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            if (!local)
            {
                throw new ManagementException($"The RPC server is unavailable: {server}");
            }
            IsConnected = true;
        }
    }
}
