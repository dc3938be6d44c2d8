/*
 * Runs the connector without --simulated, with the Bluetooth radio and the BLE peripherals
 * described by files in the TLC_STANDIN folder, and checks the Windows BLE path. The tests cover
 * when the adapter counts as present, a serial dongle keeping the Windows detector out, discovery
 * and install as the viewer does them, battery reading, connecting again, values reaching the CSV
 * output, a dropped link and uninstall. Peripherals are key=value files under ble/, created by
 * NewGauge and edited by SetGauge while the service runs. StartWithRadioOn writes the radio file
 * before Start, and DiscoverAndInstall brings a gauge to the connected, identified state that the
 * later tests build on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TlcConnectorApi;
using Xunit;

namespace TlcConnector.Tests
{
    /// <summary>
    /// TLC gauges over Bluetooth LE through the Windows BLE stack: the WinRT stand-in's radio
    /// (bluetooth/radio) and its peripherals (ble/&lt;name&gt;) in the stand-in machine folder.
    /// </summary>
    public class WindowsBleTests
    {
        /// <summary>
        /// Static, so it is shared by every test of the class and never reset. Each gauge of the
        /// run gets the next value even across tests.
        /// </summary>
        private static int _lastAddress;

        /// <summary>Adds a gauge that advertises with an address no other test used.</summary>
        private static ulong NewGauge(TestMachine machine, string name, params string[] lines)
        {
            // The address is a fixed base plus the counter: the first gauge of the run gets base +
            // 1, the next base + 2. It is written as 12 uppercase hex digits by X12.
            ulong address = 0xC0FFEE000000UL + (ulong)++_lastAddress;
            // The defaults come first, and the caller's lines replace them through SetGauge's key
            // matching; for example, Serial=7B000002 overrides the default serial.
            SetGauge(machine, name, new[] { $"Address={address:X12}", "Serial=7B000001", "Reference=00530427", "Value=12.345", "BatteryPercent=57" }.Concat(lines).ToArray());
            return address;
        }

        /// <summary>Changes keys of a gauge file; written beside the ble folder and moved in whole.</summary>
        private static void SetGauge(TestMachine machine, string name, params string[] lines)
        {
            string file = Path.Combine(machine.StandIn, "ble", name);
            // Starting from the current file, if there is one, lets the same method create a gauge
            // or change single keys of an existing one.
            string[] old = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            // The temporary file sits in StandIn, outside ble, so a .tmp file never shows up among
            // the peripherals listed there.
            string temporary = Path.Combine(machine.StandIn, name + ".tmp");
            File.WriteAllLines(temporary, old.Where(l => !lines.Any(n => l.StartsWith(n.Split('=')[0] + "="))).Concat(lines));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // File.Replace needs an existing destination and File.Move fails on one, so the branch
            // picks whichever fits.
            if (File.Exists(file))
            {
                File.Replace(temporary, file, null);
            }
            else
            {
                File.Move(temporary, file);
            }
        }

        private static TlcConnectorApplication StartWithRadioOn(TestMachine machine)
        {
            // The radio file must say State=On before Start; the theory test shows that a radio
            // that is Off or missing counts as no Windows BLE adapter.
            machine.WriteFile("bluetooth/radio", "State=On");
            var application = new TlcConnectorApplication(new string[0]);
            application.Start();
            return application;
        }

        private static DeviceDetectorBleUwp WindowsDetector(TlcConnectorApplication application)
        {
            var manager = application.TlcConnector.DeviceDetectorManager;
            // Waits up to 20 s until the Windows detector is the chosen BLE detector and HasBle is
            // true, then returns it cast to that type.
            TestMachine.WaitFor(() => manager.DeviceDetectorBle is DeviceDetectorBleUwp && manager.HasBle, 20000, "the Windows BLE detector");
            return (DeviceDetectorBleUwp)manager.DeviceDetectorBle;
        }

        /// <summary>
        /// As the viewer does: discovery, then InstallDevice of the gauge it lists; waits until the
        /// instrument is identified, its value read and, last, the sleep delay of its BLE module.
        /// </summary>
        private static DeviceBleUwp DiscoverAndInstall(TlcConnectorApplication application)
        {
            var detector = WindowsDetector(application);
            detector.Start();
            // Single then requires that only one device is listed, so gauges that must be filtered
            // out during the scan are not allowed to appear.
            TestMachine.WaitFor(() => detector.AvailableDevices.Any(d => d.HasInstrument), what: "the advertising gauge");
            var device = (DeviceBleUwp)detector.AvailableDevices.Single();
            Assert.Equal("7B000001", device.Instrument.SerialNumber);
            detector.InstallDevice(device.Name);
            // All four conditions are waited for together, with the sleep delay last in the chain,
            // so every step of the connection has ended before the caller uses the device.
            TestMachine.WaitFor(() => device.IsConnected && device.Instrument?.Value == 12.345 && device.SleepDelayMin == 10 && !device.IsInstrumentConnecting, what: "the identified instrument");
            return device;
        }

        [Theory]
        [InlineData("19045", "State=On", true)]
        [InlineData("15063", "State=On", true)]
        [InlineData("14393", "State=On", false)]
        [InlineData("19045", "State=Off", false)]
        [InlineData("19045", null, false)]
        public async Task AWindowsBleAdapterNeedsBuild15063AndARadioThatIsOn(string build, string radio, bool expected)
        {
            using (var machine = new TestMachine())
            {
                // The build written by the TestMachine constructor is overwritten, and the radio
                // file is left out when radio is null. The data shows that builds 19045 and 15063
                // with the radio on pass, 14393 fails, and so do a radio that is Off and one that
                // is missing.
                machine.WriteFile("wmi/Win32_OperatingSystem/os", "BuildNumber=" + build);
                if (radio != null)
                {
                    machine.WriteFile("bluetooth/radio", radio);
                }
                // Called on the static checker with no application running, so only this
                // TestMachine's files decide the answer.
                Assert.Equal(expected, await BleAdapterChecker.HasBleAdapter());
            }
        }

        [Fact]
        public void ADonglePresentKeepsTheWindowsDetectorOutUntilItIsUnplugged()
        {
            using (var machine = new TestMachine())
            {
                // A dongle port that opens but never answers is enough to be taken for a dongle.
                var port = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=COM12 pty,raw,echo=0") { UseShellExecute = false, WorkingDirectory = machine.Folder });
                // Declared before the try so that the finally block can stop the application with
                // ?. even if Start was never reached.
                TlcConnectorApplication application = null;
                try
                {
                    // The dongle's WMI row is written only once socat has made the COM12 link in
                    // the working folder.
                    TestMachine.WaitFor(() => File.Exists(Path.Combine(machine.Folder, "COM12")), what: "COM12");
                    machine.WriteFile("wmi/Win32_PnPEntity/dongle", "Caption=Low Energy Dongle (COM12)", "DeviceID=USB\\VID_2458&PID_0001\\1", "Manufacturer=Bluegiga", "ConfigManagerErrorCode=0");
                    application = StartWithRadioOn(machine);
                    // The dongle's set-up ends once each of its commands has timed out unanswered.
                    var manager = application.TlcConnector.DeviceDetectorManager;
                    TestMachine.WaitFor(() => manager.HasBle, 20000, "the dongle set-up");
                    // While the dongle is listed, the dongle detector is the BLE detector and the
                    // only one.
                    Assert.IsType<DeviceDetectorBleBluegiga>(manager.DeviceDetectorBle);
                    Assert.Single(manager.DeviceDetectors.OfType<DeviceDetectorBle>());

                    machine.RemoveFile("wmi/Win32_PnPEntity/dongle");
                    WindowsDetector(application);
                    // Once the dongle's row is gone, the manager must switch to the Windows
                    // detector and still hold exactly one BLE detector, so the two never run side
                    // by side.
                    Assert.Single(manager.DeviceDetectors.OfType<DeviceDetectorBle>());
                }
                finally
                {
                    application?.Stop();
                    // Kill and WaitForExit end the pseudo-terminal pair this test started, whether
                    // or not the test passed.
                    port.Kill();
                    port.WaitForExit();
                }
            }
        }

        [Fact]
        public void DiscoveryListsTheAdvertisingGaugeAndInstallIdentifiesItAndReadsItsBattery()
        {
            using (var machine = new TestMachine())
            {
                // A scan goes through the gauges in name order: the two left out come first.
                NewGauge(machine, "BLE1", "Advertising=0", "Serial=7B000002");
                // BLE1 does not advertise and BLE2 advertises another company id, so the Single in
                // DiscoverAndInstall finds only BLE3.
                NewGauge(machine, "BLE2", "CompanyId=0x0059", "Serial=7B000003");
                ulong address = NewGauge(machine, "BLE3");
                var application = StartWithRadioOn(machine);
                try
                {
                    var device = DiscoverAndInstall(application);
                    Assert.Equal(address, device.BluetoothAddress);
                    Assert.Contains(device, application.TlcConnector.Devices);
                    Assert.Equal("CALIPER", device.Instrument.Family);
                    Assert.Equal("CALIPER IP67 150", device.Instrument.Label);
                    // The battery level is first read after install. The later edit of
                    // BatteryPercent must reach the device by notification, with no read asked by
                    // the test.
                    TestMachine.WaitFor(() => device.BatteryLevel == 57, what: "the battery level");
                    SetGauge(machine, "BLE3", "BatteryPercent=40");
                    TestMachine.WaitFor(() => device.BatteryLevel == 40, what: "the notified battery level");
                }
                finally
                {
                    application.Stop();
                }
            }
        }

        [Fact]
        public void AGaugeWithoutBatteryServiceConnectsAndAnAbsentOneIsUnreachable()
        {
            using (var machine = new TestMachine())
            {
                // The gauge lacks the battery service; the install must still reach the connected,
                // identified state.
                NewGauge(machine, "BLE1", "BatteryService=0");
                var application = StartWithRadioOn(machine);
                try
                {
                    var device = DiscoverAndInstall(application);
                    // As an advertisement of the installed gauge does: connecting again.
                    device.ConnectAsync().GetAwaiter().GetResult();
                    Assert.True(device.IsConnected);

                    // Deleting the peripheral's file removes it, so the next connect must throw
                    // the unreachable exception.
                    File.Delete(Path.Combine(machine.StandIn, "ble", "BLE1"));
                    Assert.Throws<DeviceCommunicationBleUnreachableException>(() => device.ConnectAsync().GetAwaiter().GetResult());
                }
                finally
                {
                    application.Stop();
                }
            }
        }

        [Fact]
        public void ValuesOnRequestAndSentUnaskedReachTheCsvFile()
        {
            using (var machine = new TestMachine())
            {
                NewGauge(machine, "BLE1");
                var application = StartWithRadioOn(machine);
                try
                {
                    var instrument = DiscoverAndInstall(application).Instrument;
                    var manager = application.TlcConnector.ApplicationCommunicationManager;
                    var csv = TestMachine.SelectOutput<ApplicationCommunicationCsv>(manager);
                    csv.FilePath = Path.Combine(machine.Folder, "measures.csv");

                    instrument.RefreshInstrumentValue();
                    TestMachine.WaitFor(() => File.Exists(csv.FilePath), what: "the value asked for");
                    // The requested read gives the first line and this edit a second one sent
                    // unasked, both keeping the gauge's text.
                    SetGauge(machine, "BLE1", "Value=7.500", "Press=1");
                    TestMachine.WaitFor(() => File.ReadAllLines(csv.FilePath).Length == 2, what: "the value sent unasked");

                    var values = File.ReadAllLines(csv.FilePath).Select(l => l.Split(';')[0]).ToArray();
                    Assert.Equal(new[] { "12.345", "7.500" }, values);
                }
                finally
                {
                    application.Stop();
                }
            }
        }

        [Fact]
        public void ADroppedLinkShowsTheDeviceDisconnectedAndACommandThenFailsWithoutEndingTheService()
        {
            using (var machine = new TestMachine())
            {
                NewGauge(machine, "BLE1");
                var application = StartWithRadioOn(machine);
                // The test host outlives unhandled exceptions that would end the service.
                Exception unhandled = null;
                // Records the last unhandled exception from any thread. The handler is removed in
                // finally so that it does not outlive the test.
                UnhandledExceptionEventHandler record = (sender, e) => unhandled = (Exception)e.ExceptionObject;
                AppDomain.CurrentDomain.UnhandledException += record;
                try
                {
                    var device = DiscoverAndInstall(application);
                    var instrument = device.Instrument;

                    // The command goes out as the link drops: its write fails before or after
                    // ConnectionStatusChanged tells the device.
                    SetGauge(machine, "BLE1", "Link=0");
                    // Link=0 drops the connection. Whichever order the failed write and the status
                    // change take, the refresh must throw InstrumentNotConnectedException and the
                    // device must end up with no instrument.
                    Assert.Throws<InstrumentNotConnectedException>(() => instrument.RefreshInstrumentValue());
                    Assert.False(device.IsConnected);
                    Assert.False(device.HasInstrument);
                    Assert.Contains(application.TlcConnector.DisconnectedInstruments, i => i.SerialNumber == "7B000001");
                    // Null here means no exception escaped from another thread while the link
                    // dropped.
                    Assert.Null(unhandled);
                }
                finally
                {
                    AppDomain.CurrentDomain.UnhandledException -= record;
                    application.Stop();
                }
            }
        }

        [Fact]
        public void UninstallRemovesTheDeviceAndKeepsItsInstrument()
        {
            using (var machine = new TestMachine())
            {
                NewGauge(machine, "BLE1");
                var application = StartWithRadioOn(machine);
                try
                {
                    var device = DiscoverAndInstall(application);
                    // The checks follow Uninstall at once: the device is already out of Devices
                    // and disconnected, and its instrument is kept in DisconnectedInstruments,
                    // found by serial number.
                    device.Uninstall();

                    Assert.DoesNotContain(device, application.TlcConnector.Devices);
                    Assert.False(device.IsConnected);
                    Assert.Contains(application.TlcConnector.DisconnectedInstruments, i => i.SerialNumber == "7B000001");
                }
                finally
                {
                    application.Stop();
                }
            }
        }
    }
}
