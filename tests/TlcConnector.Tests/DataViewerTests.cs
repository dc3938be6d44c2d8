/*
 * Starts the whole application, serves its ITlcConnector over Woopsa on a random local port, and
 * calls it through two adapters: one bound to that port and one bound to the port above it, where
 * nothing listens. The failed calls are checked as entries in the shared AlarmManager singleton.
 * Acknowledging them moves the active alarm from the error to the warning and then to none.
 */
using System;
using TlcConnector.DataViewer;
using TlcConnectorApi;
using Woopsa;
using Xunit;

namespace TlcConnector.Tests
{
    /// <summary>
    /// The Data Viewer's service calls through its adapter, as MainViewModel makes it; only what
    /// runs without WPF.
    /// </summary>
    public class DataViewerTests
    {
        [Fact]
        public void FailedServiceCallsBecomeAlarmsAndTheWorstIsShownUntilAcknowledged()
        {
            using (new TestMachine())
            {
                var application = new TlcConnectorApplication(new string[0]);
                application.Start();
                // The port falls in 11000 to 18999, and the test relies on nothing listening on
                // port + 1.
                int port = 10000 + new Random().Next(1000, 9000);
                try
                {
                    using (new WoopsaServer(application.TlcConnector, typeof(ITlcConnector), port, "/api"))
                    using (var client = new WoopsaClient($"http://localhost:{port}/api", null, 1000))
                    using (var away = new WoopsaClient($"http://localhost:{port + 1}/api", null, 1000))
                    {
                        AlarmManager alarms = AlarmManager.Instance;
                        dynamic root = new WoopsaHmiTlcConnectorAdapter<ITlcConnector>(client, "/", false);
                        Assert.True(root.IsRunning());

                        // A call that fails on the client's side is an error; the service's own
                        // refusal a warning, once however often it comes.
                        dynamic unreachable = new WoopsaHmiTlcConnectorAdapter<ITlcConnector>(away, "/", false);
                        // The read fails on the client side and yields null instead of throwing,
                        // which raises the error alarm.
                        Assert.Null(unreachable.Devices);
                        root.UninstallInstrument("7Q4947");
                        root.UninstallInstrument("7Q4947");
                        // The error from the unreachable read plus a single warning for both
                        // refusals; the count is taken on the shared instance, so alarms raised
                        // earlier in the same process would change it.
                        Assert.Equal(2, alarms.Count);
                        Alarm warning = alarms.Alarms[1];
                        Assert.Equal(new InstrumentNotFound().Message, warning.Message);
                        Assert.Equal(AlarmSeverity.Warning, warning.Severity);

                        // The error is active ahead of the warning, although it was raised first.
                        Alarm error = alarms.ActiveAlarm;
                        Assert.Equal(AlarmSeverity.Error, error.Severity);
                        error.CommandAcknowledge.Execute(null);
                        Assert.Same(warning, alarms.ActiveAlarm);
                        warning.CommandAcknowledge.Execute(null);
                        Assert.Null(alarms.ActiveAlarm);
                    }
                }
                finally
                {
                    // Stopping in finally shuts the application down even when an assertion fails.
                    application.Stop();
                }
            }
        }
    }
}
