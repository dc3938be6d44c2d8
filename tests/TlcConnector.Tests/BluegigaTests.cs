/*
 * Runs the connector application end to end against a simulated BLED112 dongle. Each test builds a
 * TestMachine, writes BLE gauge files and, except in the plug-in test, starts the dongle program
 * behind socat before the application. The tests then walk discovery, install, readings, link
 * loss, uninstall, restart or unplugging. Gauge files are always rewritten whole, so the dongle
 * never reads a partial file. Start waits until the detector manager reports BLE before any
 * detector is used. Stop runs in finally blocks and pauses so background disconnections end before
 * the next application opens the shared worker again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using TlcConnectorApi;
using Xunit;

namespace TlcConnector.Tests
{
    /// <summary>
    /// Bluetooth LE through a Bluegiga BLED112 dongle: the dongle program (stubs/devices/Bled112) on
    /// a pseudo-terminal linked as COM3, simulated TLC BLE gauges in the stand-in machine folder.
    /// </summary>
    public class BluegigaTests
    {
        /// <summary>
        /// Default address in new gauge files, written as twelve hex digits. Gauges given
        /// 0xC0FFEE000002 and 0xC0FFEE000005 are GaugeAddress + 1 and GaugeAddress + 4 in the
        /// listing checks.
        /// </summary>
        private const ulong GaugeAddress = 0xC0FFEE000001;

        /// <summary>A BLED112 plugged in: its program on a COMn link of the working folder, its WMI row.</summary>
        private sealed class Dongle : IDisposable
        {
            /// <summary>
            /// The socat process that owns the pseudo-terminal and runs the dongle program; killing
            /// it removes the port.
            /// </summary>
            private readonly Process _socat;

            public Dongle(TestMachine machine, string port = "COM3")
            {
                string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bled112.exe");
                // The link is named after the port inside the machine's working folder.
                string link = Path.Combine(machine.Folder, port);
                // The EXEC address is quoted so that "mono" and the program path stay in one socat
                // argument.
                _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={link} \"EXEC:mono {program}\"") { UseShellExecute = false });
                // socat creates the link asynchronously; waiting here makes the port exist before
                // the WMI row below announces the dongle.
                TestMachine.WaitFor(() => File.Exists(link), what: port);
                // A Win32_PnPEntity row whose Caption ends with the port name and whose
                // ConfigManagerErrorCode is 0.
                machine.WriteFile($"wmi/Win32_PnPEntity/{port}", $"Caption=Bluegiga Bluetooth Low Energy ({port})",
                    @"DeviceID=USB\VID_2458&PID_0001\1", "Manufacturer=Bluegiga", "ConfigManagerErrorCode=0");
            }

            public void Dispose()
            {
                _socat.Kill();
                // Waiting for exit lets the link close before the outer using disposes the machine
                // folder.
                _socat.WaitForExit();
            }
        }

        /// <summary>Writes or changes a BLE gauge file in one step, as the dongle may read it at any time.</summary>
        private static void Gauge(TestMachine machine, string name, params string[] keys)
        {
            string file = Path.Combine(machine.StandIn, "ble", name);
            // An existing file is edited in place; a new one starts from defaults. Example:
            // Gauge(machine, "gauge1", "Battery=0") on a new file drops the "Battery=" line, keeps
            // "BatteryPercent=100" and appends "Battery=0".
            var lines = File.Exists(file)
                ? File.ReadAllLines(file).ToList()
                : new List<string> { $"Address=0x{GaugeAddress:X12}", "Serial=7B0001", "Reference=00530319", "Value=12.345", "Battery=1", "BatteryPercent=100", "SleepDelay=10", "Rssi=-57" };
            foreach (string key in keys)
            {
                // The prefix includes '=', so the key Battery never removes BatteryPercent.
                lines.RemoveAll(l => l.StartsWith(key.Split('=')[0] + "="));
                lines.Add(key);
            }
            // The temporary file is written outside the ble folder, so it never appears there
            // while being written.
            string written = Path.Combine(machine.Folder, name + ".tmp");
            File.WriteAllLines(written, lines);
            // The ble folder may not exist before the first gauge.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            if (File.Exists(file))
            {
                // File.Replace needs an existing destination, so a new gauge is moved into place
                // instead.
                File.Replace(written, file, null);
            }
            else
            {
                File.Move(written, file);
            }
        }

        private static string GaugeKey(TestMachine machine, string name, string key)
        {
            // Single throws when the key is missing or repeated. "SleepDelay=30" with key
            // SleepDelay yields "30".
            return File.ReadAllLines(Path.Combine(machine.StandIn, "ble", name)).Single(l => l.StartsWith(key + "=")).Substring(key.Length + 1);
        }

        private static TlcConnectorApplication Start()
        {
            var application = new TlcConnectorApplication(new string[0]);
            application.Start();
            // Tests that use the detector need the dongle opened first; until then
            // DeviceDetectorBle may be absent.
            TestMachine.WaitFor(() => application.TlcConnector.DeviceDetectorManager.HasBle, what: "the dongle");
            return application;
        }

        /// <summary>
        /// Stops the application as a service process would end. The one BluegigaWorker outlives
        /// it here and the next application opens it again: the devices' disconnections, which run
        /// in the background, are given time to fail on the closed worker.
        /// </summary>
        private static void Stop(TlcConnectorApplication application)
        {
            application.Stop();
            // The pause gives background disconnections time to fail on the closed worker before
            // the test goes on.
            System.Threading.Thread.Sleep(1500);
        }

        /// <summary>The detector's timer that ends discovery 20 s after its start.</summary>
        private static System.Timers.Timer AutoStop(DeviceDetectorBle detector)
        {
            // Reads the private _autoStop field by reflection, so renaming that field breaks this
            // helper at run time.
            return (System.Timers.Timer)typeof(DeviceDetectorBle).GetField("_autoStop", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(detector);
        }

        /// <summary>As the viewer does: discovery, install of the listed gauge, end of discovery.</summary>
        private static DeviceBleBluegiga Install(TlcConnectorApplication application)
        {
            DeviceDetectorBle detector = application.TlcConnector.DeviceDetectorManager.DeviceDetectorBle;
            detector.Start();
            // Waits for any listed gauge and then takes the first, so callers should have only one
            // gauge advertising.
            TestMachine.WaitFor(() => detector.AvailableDevices.Any(), what: "an advertising gauge");
            var device = (DeviceBleBluegiga)detector.AvailableDevices.First();
            // Installing by name runs inside Identify, so the test goes on only once the
            // instrument and its first readings are done.
            Identify(device, () => detector.InstallDevice(device.Name));
            // Discovery ends after the install, as the viewer does.
            detector.Stop();
            return device;
        }

        /// <summary>
        /// Waits until the device, after the action, has identified its instrument and finished
        /// the first readings that follow (value, unit, sleep delay).
        /// </summary>
        private static void Identify(Device device, Action action)
        {
            bool identified = false;
            // The handler is attached before the action runs, so a fast identification is not
            // missed. It is never removed.
            device.InstrumentConnected += instrument => identified = true;
            action();
            // All three conditions are needed; identification alone can come before the follow-up
            // readings finish.
            TestMachine.WaitFor(() => identified && !device.IsInstrumentConnecting && device.IsConnected, what: "the instrument");
        }

        [Fact]
        public void TheDongleIsFoundAtStartAndDiscoveryListsTheGaugeFor20Seconds()
        {
            using (var machine = new TestMachine())
            using (new Dongle(machine))
            {
                Gauge(machine, "gauge1");
                var application = Start();
                try
                {
                    DeviceDetectorBle detector = application.TlcConnector.DeviceDetectorManager.DeviceDetectorBle;
                    // With a BLED112 present, the BLE detector is the Bluegiga one.
                    Assert.IsType<DeviceDetectorBleBluegiga>(detector);
                    // Timing starts just before discovery to measure its automatic end.
                    var watch = Stopwatch.StartNew();
                    detector.Start();
                    TestMachine.WaitFor(() => detector.AvailableDevices.Any(), what: "the gauge");
                    var listed = (DeviceBleBluegiga)detector.AvailableDevices.Single();
                    Assert.Equal(GaugeAddress, listed.BluetoothAddress);
                    Assert.Equal("7B0001", listed.Instrument.SerialNumber);
                    Assert.True(detector.IsDiscoveryRunning);

                    TestMachine.WaitFor(() => !detector.IsDiscoveryRunning, 25000, "the end of discovery");
                    // The 19 to 25 s range allows for timer and polling slack around the 20 s end.
                    Assert.InRange(watch.ElapsedMilliseconds, 19000, 25000);
                    // A gauge found during discovery stays listed after discovery ends on its own.
                    Assert.Single(detector.AvailableDevices);
                }
                finally
                {
                    Stop(application);
                }
            }
        }

        [Fact]
        public void InstallConnectsSubscribesAndIdentifiesTheInstrument()
        {
            using (var machine = new TestMachine())
            using (new Dongle(machine))
            {
                Gauge(machine, "gauge1");
                var application = Start();
                try
                {
                    DeviceBleBluegiga device = Install(application);
                    Assert.Equal(GaugeAddress, device.BluetoothAddress);
                    // The expected label lists the eight bytes of the 64-bit address lowest first:
                    // 0xC0FFEE000001 gives 01:00:00:EE:FF:C0:00:00.
                    Assert.Equal("TLC-BLE 01:00:00:EE:FF:C0:00:00", device.Label);
                    InstrumentTlc instrument = application.TlcConnector.Instruments.Single();
                    Assert.Equal("7B0001", instrument.SerialNumber);
                    // Family and label are expected from the default reference 00530319.
                    Assert.Equal("CALIPER", instrument.Family);
                    Assert.Equal("TWIN-CAL DALLAVEL IP67 150 SQ", instrument.Label);
                    Assert.Equal(12.345, instrument.Value);
                    // Installing a gauge takes it off the list of available devices.
                    Assert.Empty(application.TlcConnector.DeviceDetectorManager.DeviceDetectorBle.AvailableDevices);
                }
                finally
                {
                    Stop(application);
                }
            }
        }

        [Fact]
        public void AGaugeWithoutBatteryServiceIsIdentifiedToo()
        {
            using (var machine = new TestMachine())
            using (new Dongle(machine))
            {
                // The gauge file turns off the battery service; identification must still succeed
                // without it.
                Gauge(machine, "gauge1", "BatteryService=0");
                var application = Start();
                try
                {
                    Install(application);
                    Assert.Equal("7B0001", application.TlcConnector.Instruments.Single().SerialNumber);
                }
                finally
                {
                    Stop(application);
                }
            }
        }

        [Fact]
        public void ValuesOnRequestAndSentUnaskedGoToTheCsvFile()
        {
            using (var machine = new TestMachine())
            using (new Dongle(machine))
            {
                Gauge(machine, "gauge1");
                var application = Start();
                try
                {
                    InstrumentTlc instrument = Install(application).Instrument;
                    var manager = application.TlcConnector.ApplicationCommunicationManager;
                    // The CSV output is selected before any value is read, so both values reach
                    // the file.
                    var csv = TestMachine.SelectOutput<ApplicationCommunicationCsv>(manager);
                    csv.FilePath = Path.Combine(machine.Folder, "measures.csv");

                    instrument.RefreshInstrumentValue();
                    // The first line comes from the value read on request.
                    TestMachine.WaitFor(() => File.Exists(csv.FilePath), what: "the CSV file");
                    // Value and Press change in one write, so the unasked send carries 20.5 and
                    // not the old value.
                    Gauge(machine, "gauge1", "Value=20.5", "Press=1");
                    TestMachine.WaitFor(() => File.ReadAllLines(csv.FilePath).Length == 2, what: "the value sent unasked");
                    // Only the first ';'-separated field of each line is compared.
                    Assert.Equal(new[] { "12.345", "20.5" }, File.ReadAllLines(csv.FilePath).Select(l => l.Split(';')[0]));
                }
                finally
                {
                    Stop(application);
                }
            }
        }

        [Fact]
        public void SleepDelayRssiAndBatteryAreReadAndSet()
        {
            using (var machine = new TestMachine())
            using (new Dongle(machine))
            {
                Gauge(machine, "gauge1");
                var application = Start();
                try
                {
                    DeviceBleBluegiga device = Install(application);
                    device.RefreshSleepDelay();
                    Assert.Equal(10, device.SleepDelayMin);
                    device.SleepDelayMin = 30;
                    // The setter writes through to the gauge, as the file check on the next line
                    // shows.
                    Assert.Equal(30, device.SleepDelayMin);
                    Assert.Equal("30", GaugeKey(machine, "gauge1", "SleepDelay"));

                    device.RefreshRssi();
                    Assert.Equal(-57, device.Rssi);

                    device.Instrument.RefreshInstrumentBatteryLevel();
                    Assert.Equal(InstrumentBatteryLevel.Ok, device.Instrument.BatteryLevel);
                    // Battery=0 is expected to make the level Low. BatteryPercent=15 feeds the
                    // battery service.
                    Gauge(machine, "gauge1", "Battery=0", "BatteryPercent=15");
                    device.Instrument.RefreshInstrumentBatteryLevel();
                    Assert.Equal(InstrumentBatteryLevel.Low, device.Instrument.BatteryLevel);
                    // The battery service notifies its level when it changes.
                    TestMachine.WaitFor(() => device.BatteryLevel == 15, what: "the battery level notification");

                    // A sleep delay reply that is no number.
                    Gauge(machine, "gauge1", "SleepDelay=soon");
                    // A reply that is no number raises a format error. The line after checks that
                    // the last good delay, 30, is kept.
                    Assert.Throws<InstrumentBadResponseFormatException>(() => device.RefreshSleepDelay());
                    Assert.Equal(30, device.SleepDelayMin);
                }
                finally
                {
                    Stop(application);
                }
            }
        }

        [Fact]
        public void ADroppedLinkShowsDisconnectedAndReconnectsWhenTheGaugeAdvertisesAgain()
        {
            using (var machine = new TestMachine())
            using (new Dongle(machine))
            {
                Gauge(machine, "gauge1");
                var application = Start();
                try
                {
                    DeviceBleBluegiga device = Install(application);
                    // Link=0 drops the gauge's link.
                    Gauge(machine, "gauge1", "Link=0");
                    TestMachine.WaitFor(() => !device.IsConnected, what: "the lost link");
                    // Requests on a dropped link throw instead of waiting.
                    Assert.Throws<DeviceNotConnectedException>(() => device.RefreshSleepDelay());

                    // Restoring the link and changing the value in one write lets the reconnection
                    // show the new reading.
                    Identify(device, () => Gauge(machine, "gauge1", "Link=1", "Value=7.5"));
                    device.Instrument.RefreshInstrumentValue();
                    Assert.Equal(7.5, device.Instrument.Value);
                }
                finally
                {
                    Stop(application);
                }
            }
        }

        [Fact]
        public void UninstallReleasesTheGaugeWhichDiscoveryListsAgain()
        {
            using (var machine = new TestMachine())
            using (new Dongle(machine))
            {
                Gauge(machine, "gauge1");
                var application = Start();
                try
                {
                    DeviceBleBluegiga device = Install(application);
                    device.Uninstall();
                    // Uninstall removes the device. The next line checks that its instrument moves
                    // to the disconnected list.
                    Assert.Empty(application.TlcConnector.Devices);
                    Assert.Contains(application.TlcConnector.DisconnectedInstruments, i => i.SerialNumber == "7B0001");

                    DeviceDetectorBle detector = application.TlcConnector.DeviceDetectorManager.DeviceDetectorBle;
                    detector.Start();
                    // A released gauge is listed again by a new discovery.
                    TestMachine.WaitFor(() => detector.AvailableDevices.Any(), what: "the released gauge");
                    detector.Stop();
                }
                finally
                {
                    Stop(application);
                }
            }
        }

        [Fact]
        public void TheInstalledGaugeComesBackAfterARestart()
        {
            using (var machine = new TestMachine())
            using (new Dongle(machine))
            {
                Gauge(machine, "gauge1");
                // The first application is stopped outside any try; a failed install there leaves
                // it running.
                var first = Start();
                Install(first);
                Stop(first);
                // Stopping the first application must leave a settings file, which the second one
                // reads.
                Assert.True(File.Exists(machine.SettingsFile));

                var second = Start();
                try
                {
                    TestMachine.WaitFor(() => second.TlcConnector.Devices.Any(), what: "the saved gauge");
                    var device = (DeviceBleBluegiga)second.TlcConnector.Devices.Single();
                    // Instrument is null-checked because the saved device can appear before its
                    // instrument is attached.
                    TestMachine.WaitFor(() => device.Instrument?.IsConnected == true && !device.IsInstrumentConnecting, what: "its instrument");
                    Assert.Equal(GaugeAddress, device.BluetoothAddress);
                    Assert.Equal("7B0001", device.Instrument.SerialNumber);
                    Assert.Equal("TWIN-CAL DALLAVEL IP67 150 SQ", device.Instrument.Label);
                }
                finally
                {
                    Stop(second);
                }
            }
        }

        [Fact]
        public void OnlyAdvertisingTlcGaugesAreListedAndOnlyDuringDiscovery()
        {
            using (var machine = new TestMachine())
            using (new Dongle(machine))
            {
                Gauge(machine, "tlc");
                // Five gauges are written. Only tlc, unknown and noserial are expected in the
                // list, at addresses +0, +1 and +4. other differs by its CompanyId, and silent
                // does not advertise.
                Gauge(machine, "unknown", "Address=0xC0FFEE000002", "Serial=7B0002", "Reference=00999999");
                Gauge(machine, "other", "Address=0xC0FFEE000003", "CompanyId=0x0059");
                Gauge(machine, "silent", "Address=0xC0FFEE000004", "Advertising=0");
                Gauge(machine, "noserial", "Address=0xC0FFEE000005", "Serial=");
                var application = Start();
                try
                {
                    DeviceDetectorBle detector = application.TlcConnector.DeviceDetectorManager.DeviceDetectorBle;
                    // The Bluegiga detector reports three connections at most.
                    Assert.Equal(3, detector.MaxConnectionsCount);
                    Assert.True(detector.CanAddDevice);
                    // The service scans all along to reconnect installed gauges; that lists nothing.
                    System.Threading.Thread.Sleep(1500);
                    Assert.Empty(detector.AvailableDevices);

                    detector.Start();
                    TestMachine.WaitFor(() => detector.AvailableDevices.Count == 3, what: "three gauges");
                    // The extra second gives late advertisements time to show before discovery
                    // stops.
                    System.Threading.Thread.Sleep(1000);
                    detector.Stop();
                    // Stopped early, discovery no longer ends 20 s after its start.
                    Assert.False(AutoStop(detector).Enabled);
                    // Sorting by address puts unknown at index 1 and noserial at index 2.
                    var listed = detector.AvailableDevices.Cast<DeviceBleBluegiga>().OrderBy(d => d.BluetoothAddress).ToList();
                    Assert.Equal(new[] { GaugeAddress, GaugeAddress + 1, GaugeAddress + 4 }, listed.Select(d => d.BluetoothAddress));
                    // A reference missing from the model list names the instrument itself.
                    Assert.Equal("00999999", listed[1].Instrument.Label);
                    Assert.Equal("7B0002", listed[1].Instrument.SerialNumber);
                    // A gauge that advertises no serial number gets a made-up one of its own.
                    Assert.False(listed[2].Instrument.HasSerialNumber);
                    Assert.True(Guid.TryParse(listed[2].Instrument.SerialNumber, out _));
                }
                finally
                {
                    Stop(application);
                }
            }
        }

        [Fact]
        public void ADonglePluggedInLaterIsOpenedAndAnUnpluggedOneKeepsItsDevicesForNextTime()
        {
            using (var machine = new TestMachine())
            {
                Gauge(machine, "gauge1");
                // Started directly instead of through Start, which would wait for a dongle that is
                // not there yet.
                var application = new TlcConnectorApplication(new string[0]);
                application.Start();
                DeviceDetectorManager manager = application.TlcConnector.DeviceDetectorManager;
                try
                {
                    // Device changes within 2 s of the last look for a dongle are not looked at.
                    System.Threading.Thread.Sleep(2500);
                    Assert.False(manager.HasBle);
                    using (new Dongle(machine))
                    {
                        TestMachine.WaitFor(() => manager.HasBle, what: "the plugged dongle");
                        DeviceBleBluegiga device = Install(application);
                        // A second pause keeps the unplug outside the 2 s window after the dongle
                        // was found.
                        System.Threading.Thread.Sleep(2500);
                        // Removing the WMI row is the unplug; socat keeps running until the using
                        // block ends.
                        machine.RemoveFile("wmi/Win32_PnPEntity/COM3");
                        TestMachine.WaitFor(() => !manager.HasBle, what: "the unplugged dongle");
                        // Without a dongle the manager holds no BLE detector, and its devices
                        // leave the main device list.
                        Assert.Null(manager.DeviceDetectorBle);
                        Assert.Empty(application.TlcConnector.Devices);
                        // The same device object is kept in DevicesBluegiga so that a dongle
                        // plugged in later can open it again.
                        Assert.Same(device, manager.DevicesBluegiga.Single());
                    }
                }
                finally
                {
                    Stop(application);
                }
            }
        }
    }
}
