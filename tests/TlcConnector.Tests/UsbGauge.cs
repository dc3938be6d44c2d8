/*
 * Plays a USB serial gauge for a test. socat links a pseudo-terminal named after the port, inside
 * the working folder, to TlcUsbGauge.exe run with mono, which reads its answers from a key=value
 * file. A WMI row for the cable is then written so the service can detect the port. Set edits that
 * file while the gauge runs, Unplug removes the row and ends socat, and Plug can start both again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TlcConnector.Tests
{
    /// <summary>
    /// A TLC gauge on a USB serial cable for a test: the gauge stand-in behind a COMn link made
    /// by socat, and the cable's WMI row.
    /// </summary>
    internal sealed class UsbGauge : IDisposable
    {
        private readonly TestMachine _machine;
        private Process _socat;

        public UsbGauge(TestMachine machine, string port, params string[] gaugeLines)
        {
            _machine = machine;
            Port = port;
            File = machine.WriteFile("gauges/" + port, new[] { "Serial=7U0007", "Reference=00530427", "Value=12.345" }.Concat(gaugeLines).ToArray());
            Plug();
        }

        public string Port { get; }

        public string File { get; }

        public void Set(params string[] lines)
        {
            // Drops every line whose key is being set and appends the new lines. For example,
            // Set("Value=7.500") replaces only the Value line and keeps the rest.
            var values = System.IO.File.ReadAllLines(File).Where(l => !lines.Any(n => l.StartsWith(n.Split('=')[0] + "="))).Concat(lines);
            System.IO.File.WriteAllLines(File + ".tmp", values);
            System.IO.File.Copy(File + ".tmp", File, true);
        }

        public void Plug()
        {
            string gauge = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TlcUsbGauge.exe");
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Port} \"EXEC:mono {gauge} {File}\"") { UseShellExecute = false, WorkingDirectory = _machine.Folder });
            // The WMI row is written only after the link exists in the working folder.
            TestMachine.WaitFor(() => System.IO.File.Exists(Path.Combine(_machine.Folder, Port)), what: Port);
            _machine.WriteFile("wmi/Win32_PnPEntity/" + Port, $"Caption=USB Serial Port ({Port})", $"DeviceID=USB\\VID_0403&PID_6001\\TLC{Port}", "Manufacturer=FTDI", "ConfigManagerErrorCode=0");
        }

        public void Unplug()
        {
            _machine.RemoveFile("wmi/Win32_PnPEntity/" + Port);
            Dispose();
        }

        public void Dispose()
        {
            // Kill is called only if socat is still running. WaitForExit then makes sure the
            // process has ended before a new Plug or the deletion of the folder.
            if (!_socat.HasExited)
            {
                _socat.Kill();
            }
            _socat.WaitForExit();
        }
    }
}
