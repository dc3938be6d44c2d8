using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TlcConnector.Tests
{
    /// <summary>
    /// A fresh simulated PC for one test: a temporary working folder (where COMn links appear),
    /// its stand-in machine folder (TLC_STANDIN) with a Windows 10 build, and its own
    /// application data folder.
    /// </summary>
    public sealed class TestMachine : IDisposable
    {
        private readonly string _previousDirectory = System.Environment.CurrentDirectory;

        /// <summary>
        /// The service finds its helper programs at its base folder followed by their names, as
        /// a program's own domain gives it; the test domain's base folder lacks the last separator.
        /// </summary>
        static TestMachine()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            if (!domain.BaseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(domain);
                if (setup != null)
                {
                    setup.ApplicationBase = domain.BaseDirectory + Path.DirectorySeparatorChar;
                }
            }
        }

        public TestMachine()
        {
            Folder = Path.Combine(Path.GetTempPath(), "tlc-test-" + Guid.NewGuid().ToString("N"));
            StandIn = Path.Combine(Folder, "standin");
            Directory.CreateDirectory(StandIn);
            System.Environment.CurrentDirectory = Folder;
            System.Environment.SetEnvironmentVariable("TLC_STANDIN", StandIn);
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
            WriteFile("wmi/Win32_OperatingSystem/os", "BuildNumber=19045");
        }

        public string Folder { get; }

        public string StandIn { get; }

        public string SettingsFile => Path.Combine(Folder, "config", "DALLAVEL", "TlcConnector", "TLCConnector.cxml");

        /// <summary>Writes a file of the stand-in machine folder, one Property=Value line per entry.</summary>
        public string WriteFile(string relativePath, params string[] lines)
        {
            string path = Path.Combine(StandIn, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return path;
        }

        public void RemoveFile(string relativePath)
        {
            File.Delete(Path.Combine(StandIn, relativePath));
        }

        /// <summary>Waits until the condition holds, failing after the timeout.</summary>
        public static void WaitFor(Func<bool> condition, int timeoutMs = 10000, string what = "condition")
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, $"Timed out waiting for {what}");
                Thread.Sleep(50);
            }
        }

        /// <summary>Makes T the active output, as the viewer does by its index, and waits for the switch.</summary>
        public static T SelectOutput<T>(ApplicationCommunicationManager manager) where T : ApplicationCommunication
        {
            manager.SelectedApplicationCommunicationIndex = manager.AvailableApplicationCommunications.ToList().FindIndex(ac => ac is T);
            WaitFor(() => manager.ApplicationCommunicationActiveOutput.Reference is T && !manager.ActiveApplicationCommunicationIsChanging, what: typeof(T).Name);
            return (T)manager.ApplicationCommunicationActiveOutput.Reference;
        }

        public void Dispose()
        {
            System.Environment.CurrentDirectory = _previousDirectory;
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
