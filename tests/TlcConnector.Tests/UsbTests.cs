/*
 * Runs the connector without --simulated against a gauge that UsbGauge serves over a
 * pseudo-terminal. The tests check detection and identification from the WMI row, values asked for
 * and sent unasked reaching the CSV output, uninstall on unplug with settings kept after plugging
 * in again, and how error answers and silence are handled. Each test creates the TestMachine, then
 * the gauge, then starts the application, so the port and its WMI row exist before the service
 * looks for them. The using blocks dispose them in reverse order after the finally block has
 * stopped the application.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TlcConnectorApi;
using Xunit;

namespace TlcConnector.Tests
{
    /// <summary>
    /// A TLC gauge on a USB serial cable: the gauge stand-in on a pseudo-terminal, its port a COMn
    /// link, its WMI row with the cable's USB ids.
    /// </summary>
    public class UsbTests
    {
        /// <summary>
        /// IsInstrumentConnecting == false is false for an instrument without a device too, because
        /// the null-conditional then gives null. Single then requires exactly one instrument.
        /// </summary>
        internal static InstrumentTlc WaitForInstrument(TlcConnectorApplication application)
        {
            // Until its connection (identification and first value) has ended, which reads the gauge too.
            TestMachine.WaitFor(() => application.TlcConnector.Instruments.Any(i => i.Device?.IsInstrumentConnecting == false), what: "the USB instrument");
            return application.TlcConnector.Instruments.Single();
        }

        [Fact]
        public void PluggedGaugeIsDetectedInstalledAndIdentified()
        {
            using (var machine = new TestMachine())
            using (new UsbGauge(machine, "COM7"))
            {
                // Started without --simulated, unlike the service tests, so the gauge on COM7 must
                // be found through its port and its WMI row.
                var application = new TlcConnectorApplication(new string[0]);
                application.Start();
                try
                {
                    var instrument = WaitForInstrument(application);
                    Assert.Equal("USB COM7", instrument.Device.Label);
                    Assert.Equal("7U0007", instrument.SerialNumber);
                    Assert.Equal("CALIPER", instrument.Family);
                    Assert.Equal("CALIPER IP67 150", instrument.Label);
                    // The value is read once the instrument is attached.
                    TestMachine.WaitFor(() => instrument.Value == 12.345, what: "the first value");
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
            using (var gauge = new UsbGauge(machine, "COM7"))
            {
                var application = new TlcConnectorApplication(new string[0]);
                application.Start();
                try
                {
                    var instrument = WaitForInstrument(application);
                    var manager = application.TlcConnector.ApplicationCommunicationManager;
                    var csv = TestMachine.SelectOutput<ApplicationCommunicationCsv>(manager);
                    csv.FilePath = Path.Combine(machine.Folder, "measures.csv");

                    // The requested read gives the first line with the default 12.345. Each later
                    // Set changes Press, first to 1 and then to 2, together with the value, and
                    // each change must add exactly one CSV line.
                    instrument.RefreshInstrumentValue();
                    TestMachine.WaitFor(() => File.Exists(csv.FilePath), what: "the value asked for");
                    gauge.Set("Value=7.500", "Press=1");
                    TestMachine.WaitFor(() => File.ReadAllLines(csv.FilePath).Length == 2, what: "the value sent unasked");
                    // A value that comes in pieces over more than 100 ms, each soon after the last.
                    gauge.Set("SendPause=30", "Value=-1.250", "Press=2");
                    // Waiting for exactly three lines also shows that a value arriving in pieces
                    // is written once and not as several partial lines.
                    TestMachine.WaitFor(() => File.ReadAllLines(csv.FilePath).Length == 3, what: "the value sent slowly");

                    var values = File.ReadAllLines(csv.FilePath).Select(l => l.Split(';')[0]).ToArray();
                    // Values keep the gauge's text and the order in which they came.
                    Assert.Equal(new[] { "12.345", "7.500", "-1.250" }, values);
                }
                finally
                {
                    application.Stop();
                }
            }
        }

        [Fact]
        public void UnpluggedGaugeIsUninstalledAndPluggedAgainKeepsItsSettings()
        {
            using (var machine = new TestMachine())
            using (var gauge = new UsbGauge(machine, "COM7"))
            {
                var application = new TlcConnectorApplication(new string[0]);
                application.Start();
                try
                {
                    var instrument = WaitForInstrument(application);
                    instrument.PresetEnabled = true;
                    // Preset(2) makes the instrument report 2 in place of the gauge's 12.345. The
                    // final check expects 2, so the preset must survive the unplug and the plug
                    // that follow.
                    instrument.Preset(2);

                    gauge.Unplug();
                    // Unplug removes the WMI row and ends socat, which must uninstall the device
                    // while the instrument object is kept in DisconnectedInstruments.
                    TestMachine.WaitFor(() => !application.TlcConnector.Devices.Any(), what: "the uninstall");
                    Assert.Same(instrument, application.TlcConnector.DisconnectedInstruments.Single());

                    gauge.Plug();
                    // Assert.Same requires the earlier object to be reused, not a new instrument,
                    // and DisconnectedInstruments is then empty.
                    Assert.Same(instrument, WaitForInstrument(application));
                    Assert.Empty(application.TlcConnector.DisconnectedInstruments);
                    Assert.Equal(2, instrument.Value);
                }
                finally
                {
                    application.Stop();
                }
            }
        }

        [Fact]
        public void ErrorAnswersAreKeptAndSilenceRemovesTheInstrument()
        {
            using (var machine = new TestMachine())
            using (var gauge = new UsbGauge(machine, "COM7"))
            {
                var application = new TlcConnectorApplication(new string[0]);
                application.Start();
                try
                {
                    var instrument = WaitForInstrument(application);
                    var device = instrument.Device;

                    gauge.Set("Mode=error");
                    // With Mode=error the refresh throws the protocol exception. The error code is
                    // kept in TlcError, and the instrument stays attached to its device.
                    var error = Assert.Throws<InstrumentCommunicationProtocolException>(() => instrument.RefreshInstrumentValue());
                    Assert.Equal("ERR5", error.Error);
                    Assert.Equal("ERR5", instrument.TlcError);
                    Assert.Same(instrument, device.Instrument);

                    gauge.Set("Mode=silent");
                    // With Mode=silent the refresh times out. Unlike an error answer, this
                    // detaches the instrument by the time the exception reaches the test and moves
                    // it to DisconnectedInstruments.
                    Assert.Throws<InstrumentCommunicationTimeoutException>(() => instrument.RefreshInstrumentValue());
                    Assert.False(device.HasInstrument);
                    Assert.Contains(instrument, application.TlcConnector.DisconnectedInstruments);
                }
                finally
                {
                    application.Stop();
                }
            }
        }
    }
}
