/*
 * Runs the connector as Program does with --simulated, each test inside a fresh TestMachine, and
 * checks it from end to end. The tests cover settings that survive a stop and a restart, how
 * simulated instruments are identified, values reaching the CSV output, and the HTTP API served
 * through Woopsa. Every test starts an application with StartSimulated and waits for a known
 * instrument with Instrument. It then drives the model directly or over HTTP. It stops the
 * application in a finally block, so the next test, which runs only after this one ends, finds no
 * service still running.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using NLog;
using NLog.Targets;
using Xunit;

namespace TlcConnector.Tests
{
    /// <summary>
    /// The service as Program starts it: the application with --simulated, its model and its
    /// HTTP API.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Creates and starts the application and hands it to the caller, who must call Stop. The
        /// first test shows that the settings file exists once Stop has returned.
        /// </summary>
        private static TlcConnectorApplication StartSimulated()
        {
            var application = new TlcConnectorApplication(new[] { "--simulated" });
            application.Start();
            return application;
        }

        /// <summary>
        /// Instruments appear some time after Start, so this polls with WaitFor's default 10 s
        /// timeout until one with the serial number is listed, then returns the first match. The
        /// serial number also names the wait in the timeout message.
        /// </summary>
        private static InstrumentTlc Instrument(TlcConnectorApplication application, string serialNumber)
        {
            TestMachine.WaitFor(() => application.TlcConnector.Instruments.Any(i => i.SerialNumber == serialNumber), what: serialNumber);
            return application.TlcConnector.Instruments.First(i => i.SerialNumber == serialNumber);
        }

        [Fact]
        public void StopSavesTheSettingsThatTheNextStartFindsAgain()
        {
            using (var machine = new TestMachine())
            {
                // An in-memory NLog target takes every level with the level first in each line, so
                // the warning logged during the run can be found afterwards.
                var log = new MemoryTarget { Name = "test", Layout = "${level} ${message}" };
                LogManager.Configuration.AddRuleForAllLevels(log);
                // ReconfigExistingLoggers makes loggers that already exist follow the new rule as
                // well as those created later.
                LogManager.ReconfigExistingLoggers();

                // The first run changes three kinds of setting: the instrument's preset, which
                // output is active, and an option of the CSV output. The second run must find each
                // of them again.
                var first = StartSimulated();
                var instrument = Instrument(first, "43PX8B26");
                instrument.PresetEnabled = true;
                instrument.Preset(5);
                TestMachine.SelectOutput<ApplicationCommunicationCsv>(first.TlcConnector.ApplicationCommunicationManager);
                first.TlcConnector.ApplicationCommunicationManager.ApplicationCommunications.OfType<ApplicationCommunicationCsv>().Single().ExportSerialNumber = true;
                // The assertions on the settings file and on the licence warning come only after
                // Stop.
                first.Stop();

                Assert.True(File.Exists(machine.SettingsFile));
                // The layout puts the level first, so StartsWith("Warn") selects Warn lines, and
                // among them one must mention the runtime licence.
                Assert.Contains(log.Logs, l => l.StartsWith("Warn") && l.Contains("runtime licence"));
                // Removed before the second start, so the target collects nothing more and does
                // not stay configured for later tests.
                LogManager.Configuration.RemoveTarget(log.Name);

                // The second application runs on the same TestMachine, so XDG_CONFIG_HOME still
                // points at the config folder the first run saved into.
                var second = StartSimulated();
                try
                {
                    var again = Instrument(second, "43PX8B26");
                    Assert.True(again.PresetEnabled);
                    Assert.Equal(5, again.PresetValue);
                    var manager = second.TlcConnector.ApplicationCommunicationManager;
                    Assert.IsType<ApplicationCommunicationCsv>(manager.ApplicationCommunicationActiveOutput.Reference);
                    Assert.True(manager.ApplicationCommunications.OfType<ApplicationCommunicationCsv>().Single().ExportSerialNumber);
                }
                finally
                {
                    second.Stop();
                }
            }
        }

        [Fact]
        public void SimulatedInstrumentsAreInstalledAndIdentified()
        {
            // The static SimulatedInstruments table is changed before Start so that the
            // application creates this extra device. Its reference matches no known entry, so its
            // family is expected to be UNKNOWN. The finally block removes the entry so later tests
            // do not see it.
            DeviceSimulated.SimulatedInstruments["DeviceSimulatedUnknown"] = new InstrumentTlcSimulated { SerialNumber = "9Z123456", Reference = "00999999\u0002" };
            using (new TestMachine())
            {
                var application = StartSimulated();
                try
                {
                    var comparator = Instrument(application, "43PX8B26");
                    Assert.Equal("COMPARATOR", comparator.Family);
                    Assert.Equal("DIAL INDICATOR 12.5", comparator.Label);
                    // "530094" is the reference 00530094 of the list, numbers compare by value.
                    Assert.Equal("CALIPER", Instrument(application, "43PX8B27").Family);
                    var unknown = Instrument(application, "9Z123456");
                    Assert.Equal("UNKNOWN", unknown.Family);
                    Assert.Equal("00999999", unknown.Label);
                    // DeviceSimulated1 answers SN? with ERR2: its instrument gets a made-up serial number.
                    var device1 = application.TlcConnector.Devices.First(d => d.Name == "DeviceSimulated1");
                    // A device's instrument is attached only after its identification has ended,
                    // so this waits for it before reading HasSerialNumber.
                    TestMachine.WaitFor(() => device1.Instrument != null);
                    Assert.False(device1.Instrument.HasSerialNumber);
                    // The serial number given in place of the missing one parses as a GUID.
                    Assert.True(Guid.TryParse(device1.Instrument.SerialNumber, out _));
                }
                finally
                {
                    DeviceSimulated.SimulatedInstruments.Remove("DeviceSimulatedUnknown");
                    application.Stop();
                }
            }
        }

        [Fact]
        public void ValuesOnRequestAndForAllGoToTheCsvFile()
        {
            using (var machine = new TestMachine())
            {
                var application = StartSimulated();
                try
                {
                    var instrument = Instrument(application, "43PX8B26");
                    TestMachine.SelectOutput<ApplicationCommunicationCsv>(application.TlcConnector.ApplicationCommunicationManager);
                    var csv = application.TlcConnector.ApplicationCommunicationManager.ApplicationCommunications.OfType<ApplicationCommunicationCsv>().Single();
                    // The out subfolder is never created by the test or by TestMachine, so the
                    // file appearing there shows that the output creates missing folders itself.
                    csv.FilePath = Path.Combine(machine.Folder, "out", "measures.csv");

                    instrument.RefreshInstrumentValue();
                    TestMachine.WaitFor(() => File.Exists(csv.FilePath), what: "the CSV file");
                    string line = File.ReadAllLines(csv.FilePath).Single();
                    // One requested value must give exactly one line of four fields separated by
                    // semicolons. The first is the value with DeviceValuePreciseDecimals decimals
                    // in invariant culture, for example "F3" for three decimals. The second is
                    // today's short date in the current culture. The third is not checked, and the
                    // fourth is the instrument label.
                    string[] fields = line.Split(';');
                    Assert.Equal(4, fields.Length);
                    Assert.Equal(instrument.Value.ToString("F" + instrument.DeviceValuePreciseDecimals, CultureInfo.InvariantCulture), fields[0]);
                    Assert.Equal(DateTime.Now.ToString("d"), fields[1]);
                    Assert.Equal("DIAL INDICATOR 12.5", fields[3]);

                    // The count is taken before the refresh. RefreshInstrumentsValue adds one line
                    // per instrument after the line already written, so the file must reach 1 +
                    // instruments lines. This wait uses a 20 s timeout instead of the default.
                    int instruments = application.TlcConnector.Instruments.Count();
                    application.TlcConnector.RefreshInstrumentsValue();
                    TestMachine.WaitFor(() => File.ReadAllLines(csv.FilePath).Length == 1 + instruments, 20000, "one line per instrument");
                }
                finally
                {
                    application.Stop();
                }
            }
        }

        [Fact]
        public void TheHttpApiServesTheViewer()
        {
            using (new TestMachine())
            {
                var application = StartSimulated();
                // Next's upper bound is exclusive, so the port falls between 11000 and 18999.
                int port = 10000 + new Random().Next(1000, 9000);
                try
                {
                    // Woopsa serves the connector object under /api with only the members of the
                    // ITlcConnector interface. The server is disposed before the finally block
                    // calls Stop.
                    using (new Woopsa.WoopsaServer(application.TlcConnector, typeof(TlcConnectorApi.ITlcConnector), port, "/api"))
                    using (var web = new WebClient())
                    {
                        string api = $"http://localhost:{port}/api/";
                        // Waiting for a known instrument ensures the device list has entries
                        // before devices[0] and devices[1] are read.
                        Instrument(application, "43PX8B26");
                        var devices = application.TlcConnector.Devices;
                        // read returns a property wrapped in JSON, so the test only checks that
                        // the label and the true value appear in the response text.
                        Assert.Contains(devices[0].Label, web.DownloadString(api + "read/Devices/0/Label"));
                        Assert.Contains("\"Value\":true", web.DownloadString(api + "read/IsRunning"));

                        string second = devices[1].Name;
                        // invoke and write take their arguments as form-encoded name=value pairs,
                        // so each upload sets this content type first.
                        web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        web.UploadString(api + "invoke/MoveDevice", $"name={second}&index=0");
                        // Checked as soon as UploadString returns, so the move must already have
                        // taken effect when the invoke is answered.
                        Assert.Equal(second, devices[0].Name);

                        web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        // Uninstalling moves the instrument from Instruments to
                        // DisconnectedInstruments instead of dropping it.
                        web.UploadString(api + "invoke/UninstallInstrument", "serialNumber=43PX8B26");
                        Assert.DoesNotContain(application.TlcConnector.Instruments, i => i.SerialNumber == "43PX8B26");
                        Assert.Contains(application.TlcConnector.DisconnectedInstruments, i => i.SerialNumber == "43PX8B26");

                        web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        // A second uninstall of the same serial number gets an error status back,
                        // which WebClient raises as a WebException. The response body must carry
                        // the InstrumentNotFound message.
                        var error = Assert.Throws<WebException>(() => web.UploadString(api + "invoke/UninstallInstrument", "serialNumber=43PX8B26"));
                        using (var reader = new StreamReader(error.Response.GetResponseStream()))
                        {
                            Assert.Contains(new TlcConnectorApi.InstrumentNotFound().Message, reader.ReadToEnd());
                        }

                        web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        // Invoked with an empty body; the only check is that no error status comes
                        // back.
                        web.UploadString(api + "invoke/RefreshInstrumentsValue", "");

                        var manager = application.TlcConnector.ApplicationCommunicationManager;
                        // The value written is the custom output's position in
                        // AvailableApplicationCommunications, the same mapping SelectOutput uses.
                        int custom = manager.AvailableApplicationCommunications.ToList().FindIndex(ac => ac is ApplicationCommunicationCustom);
                        web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        web.UploadString(api + "write/ApplicationCommunicationManager/SelectedApplicationCommunicationIndex", $"value={custom}");
                        // The active output changes some time after the write, so it is polled
                        // before ActiveApplicationCommunication is read back over HTTP.
                        TestMachine.WaitFor(() => manager.ApplicationCommunicationActiveOutput.Reference is ApplicationCommunicationCustom);
                        Assert.Contains("ApplicationCommunicationCustom", web.DownloadString(api + "read/ApplicationCommunicationManager/ActiveApplicationCommunication"));
                    }
                }
                finally
                {
                    application.Stop();
                }
            }
        }
    }
}
