/*
 * Checks the outputs that ApplicationCommunicationManager sends readings to. The end-to-end facts
 * start the full application with a UsbGauge on COM7, wait for its instrument and pick an output
 * with TestMachine.SelectOutput. They then read the result at the far end: a virtual serial port,
 * a file, or event log entries. The other facts build outputs directly to check formatting, port
 * and channel assignment, and how enabling and selection combine.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using TlcConnectorApi;
using Xunit;

namespace TlcConnector.Tests
{
    /// <summary>
    /// The outputs a reading goes to, selected and set up as the viewer does it.
    /// </summary>
    public class OutputTests
    {
        /// <summary>
        /// Blocks until UsbTests.WaitForInstrument returns the gauge's instrument; the caller must
        /// Stop the returned application.
        /// </summary>
        private static TlcConnectorApplication StartWithGauge(out InstrumentTlc instrument)
        {
            var application = new TlcConnectorApplication(new string[0]);
            application.Start();
            instrument = UsbTests.WaitForInstrument(application);
            return application;
        }

        private static T Select<T>(TlcConnectorApplication application) where T : ApplicationCommunication
        {
            return TestMachine.SelectOutput<T>(application.TlcConnector.ApplicationCommunicationManager);
        }

        /// <summary>The statistics program's end of a virtual port pair.</summary>
        private static SerialPort OpenRemote(string port)
        {
            // Polls the port name as a path until it exists, so the output has created its end
            // before this one is opened.
            TestMachine.WaitFor(() => File.Exists(port), what: port);
            // Uses CRLF line ends and a 5-second read timeout, so a missing answer fails the test
            // instead of hanging it.
            var serial = new SerialPort(port, 115200) { ReadTimeout = 5000, NewLine = "\r\n" };
            serial.Open();
            return serial;
        }

        [Fact]
        public void StatExpressAnswersRequestsOnTheDevicePortAndSendsUnaskedValues()
        {
            using (var machine = new TestMachine())
            using (var gauge = new UsbGauge(machine, "COM7"))
            {
                var application = StartWithGauge(out _);
                try
                {
                    var statExpress = Select<ApplicationCommunicationStatExpress>(application);
                    // The COM7 gauge is known here as DeviceUsb7, and it got COM20, the first free
                    // port.
                    Assert.Equal("COM20", statExpress.GetApplicationInfo("DeviceUsb7"));
                    using (var remote = OpenRemote("COM20"))
                    {
                        // A "?" request ended by CR returns the current reading 12.345; a press on
                        // the gauge then pushes 3.210 without being asked.
                        remote.Write("?\r");
                        Assert.Equal("12.345", remote.ReadLine());
                        gauge.Set("Value=3.210", "Press=1");
                        Assert.Equal("3.210", remote.ReadLine());
                    }
                }
                finally
                {
                    application.Stop();
                }
            }
        }

        [Fact]
        public void QdasCarriesEveryReadingWithItsChannelOnOnePort()
        {
            using (var machine = new TestMachine())
            using (new UsbGauge(machine, "COM7"))
            {
                var application = StartWithGauge(out var instrument);
                try
                {
                    var qdas = application.TlcConnector.ApplicationCommunicationManager.ApplicationCommunications.OfType<ApplicationCommunicationQdas>().Single();
                    // PortIndex 30 is set before the output is selected, and the test then expects
                    // the far end at COM30.
                    qdas.PortIndex = 30;
                    Select<ApplicationCommunicationQdas>(application);
                    using (var remote = OpenRemote("COM30"))
                    {
                        remote.Write("?\r");
                        // Each line carries the device's channel, 1 by default, then a semicolon
                        // and the value.
                        Assert.Equal("1;12.345", remote.ReadLine());
                        qdas.DevicesChannel.Single().Channel = 4;
                        // After the channel changes to 4, a refresh sends the same value unasked,
                        // now under channel 4.
                        instrument.RefreshInstrumentValue();
                        Assert.Equal("4;12.345", remote.ReadLine());
                    }
                }
                finally
                {
                    application.Stop();
                }
            }
        }

        [Fact]
        public void ExcelTypesTheValueAndTheDirectionKeyThroughOutputKeyboard()
        {
            using (var machine = new TestMachine())
            using (new UsbGauge(machine, "COM7"))
            {
                // Mono's event log writes entries as files there; the keyboard program logs what it types.
                string eventLog = Path.Combine(machine.Folder, "eventlog");
                // Redirects the event log into the machine folder for this run; it is cleared in
                // finally so later tests are unaffected.
                System.Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
                var application = StartWithGauge(out var instrument);
                try
                {
                    var excel = Select<ApplicationCommunicationExcel>(application);
                    excel.Direction = IoChannelVirtualKeyboardDirection.Right;
                    instrument.RefreshInstrumentValue();
                    // The value is formatted with the current culture, so the expected text
                    // matches whatever decimal separator the machine uses; Direction Right shows
                    // up as the TAB after it.
                    TestMachine.WaitFor(() => Directory.Exists(eventLog) && Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories)
                        .Any(f => File.ReadAllText(f).Contains($"Sending {12.345.ToString(System.Globalization.CultureInfo.CurrentCulture)}<TAB>")), what: "the keystrokes");
                }
                finally
                {
                    System.Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                    application.Stop();
                }
            }
        }

        [Fact]
        public void CustomWritesItsFormatToTheChosenChannel()
        {
            using (var machine = new TestMachine())
            using (new UsbGauge(machine, "COM7"))
            {
                var application = StartWithGauge(out var instrument);
                try
                {
                    var custom = application.TlcConnector.ApplicationCommunicationManager.ApplicationCommunications.OfType<ApplicationCommunicationCustom>().Single();
                    // With a comma separator, the gauge's serial 7U0007 and reading 12.345 give
                    // "7U0007;12,345 mm" followed by CRLF for <ENTER>.
                    custom.Format = "[serial];[value] [unit]<ENTER>";
                    custom.DecimalSeparator = ",";
                    // The test expects index 2 to write to custom.File, whose path is set next.
                    custom.SelectedIoChannelIndex = 2;
                    custom.File.FilePath = Path.Combine(machine.Folder, "custom.txt");
                    Select<ApplicationCommunicationCustom>(application);
                    instrument.RefreshInstrumentValue();
                    TestMachine.WaitFor(() => File.Exists(custom.File.FilePath), what: "the file");
                    Assert.Equal("7U0007;12,345 mm\r\n", File.ReadAllText(custom.File.FilePath));
                }
                finally
                {
                    application.Stop();
                }
            }
        }

        [Fact]
        public void FormatFieldsAreFilledAndUnknownOnesKept()
        {
            var instrument = new InstrumentTlc { SerialNumber = "7Q4947", Reference = "00530319", Label = "TWIN-CAL", Family = "CALIPER" };
            // Feeds 1.50 as a device answer; the unit then comes out as mm.
            instrument.DeviceDataReceived("1.50");
            var custom = new ApplicationCommunicationCustom { Format = "[model] [label] [family] [serial]<TAB>[value][unit] [other]", DecimalSeparator = "," };
            // [model] gives the Reference, the decimal comma replaces the point, <TAB> stays as
            // text in the string, and the unknown [other] is left as written.
            Assert.Equal("00530319 TWIN-CAL CALIPER 7Q4947<TAB>1,50mm [other]", custom.GetString(instrument));
        }

        [Fact]
        public void StatExpressPortsAreFreeOnesOrTheDevicesLastOne()
        {
            var statExpress = new ApplicationCommunicationStatExpress();
            var first = new DeviceSimulated { Name = "A" };
            var second = new DeviceSimulated { Name = "B" };
            statExpress.AddDevice(first);
            statExpress.RemoveDevice(first);
            statExpress.AddDevice(second);
            statExpress.AddDevice(first);

            // B took the free COM20; A wanted its COM20 again and steps to the next one.
            Assert.Equal("COM20", statExpress.GetApplicationInfo("B"));
            Assert.Equal("COM21", statExpress.GetApplicationInfo("A"));
        }

        [Fact]
        public void QdasChannelsStayUniqueAndAreRemembered()
        {
            var qdas = new ApplicationCommunicationQdas();
            var first = new DeviceSimulated { Name = "A" };
            var second = new DeviceSimulated { Name = "B" };
            qdas.AddDevice(first);
            qdas.AddDevice(second);
            // A and B got channels 1 and 2 in the order they were added, so giving B channel 1
            // throws.
            Assert.Throws<ChannelAlreadyInUseException>(() => qdas.DevicesChannel.Single(c => c.Device.Reference == second).Channel = 1);
            // A device may be given the channel it already has, as a reload does.
            qdas.DevicesChannel.Single(c => c.Device.Reference == second).Channel = 2;

            qdas.DevicesChannel.Single(c => c.Device.Reference == first).Channel = 5;
            // A's channel 5 is remembered across RemoveDevice and a later AddDevice, as the "5"
            // below shows.
            qdas.RemoveDevice(first);
            qdas.AddDevice(first);
            Assert.Equal("5", qdas.GetApplicationInfo("A"));
            Assert.Equal("2", qdas.GetApplicationInfo("B"));
        }

        [Fact]
        public void SwitchingOutputsLeavesOnlyTheNewOneRunningAndDisabledOutputsWriteNothing()
        {
            using (var machine = new TestMachine())
            {
                var root = new TlcConnector();
                var manager = root.ApplicationCommunicationManager;
                // Sets the manager up by hand with the root's empty device list, so there is no
                // gauge and no application.
                manager.Initialize(root.Devices);
                manager.Start();
                var csv = TestMachine.SelectOutput<ApplicationCommunicationCsv>(manager);
                csv.FilePath = Path.Combine(machine.Folder, "measures.csv");
                // Selecting an output leaves it the only enabled one.
                Assert.Single(manager.ApplicationCommunications, ac => ac.Enabled);

                var instrument = new InstrumentTlc { SerialNumber = "7Q4947", DeviceValue = 1.5 };
                // Three updates follow: one with output off, one with the CSV output stopped, and
                // one after it restarts. Only the last writes, so the file holds a single line.
                manager.OutputEnabled = false;
                manager.InstrumentValueUpdated(instrument);
                manager.OutputEnabled = true;
                csv.Stop();
                manager.InstrumentValueUpdated(instrument);
                csv.Start();
                manager.InstrumentValueUpdated(instrument);
                TestMachine.WaitFor(() => File.Exists(csv.FilePath));
                Assert.Single(File.ReadAllLines(csv.FilePath));

                // Without the virtual port driver, outputs listed before Custom are not available;
                // the viewer's current output is still the active one.
                var custom = TestMachine.SelectOutput<ApplicationCommunicationCustom>(manager);
                manager.HasVirtualCom = false;
                Assert.Same(custom, ((IApplicationCommunicationManager)manager).CurrentApplicationCommunication);
            }
        }
    }
}
