/*
 * Simulates a foot pedal through files in the TestMachine folder: one file describes the pedal and
 * whether it is connected, and lines appended to another file stand for its input reports. With a
 * USB gauge on COM7 and the CSV output writing into the machine folder, each press must add
 * exactly one CSV line. The test then unplugs and replugs the pedal by rewriting the device file
 * and checks that a later press still arrives.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TlcConnector.Tests
{
    /// <summary>
    /// The HID foot pedal: a press reads every installed instrument's value into the active output.
    /// </summary>
    public class FootSwitchTests
    {
        [Fact]
        public void EachPressReachesTheOutputOnceAlsoAfterTheSwitchIsPluggedAgain()
        {
            using (var machine = new TestMachine())
            using (new UsbGauge(machine, "COM7"))
            {
                machine.WriteFile("hid/pedal/device", "VendorId=0x05F3", "ProductId=0x00FF", "Connected=1");
                string reports = machine.WriteFile("hid/pedal/reports");
                var application = new TlcConnectorApplication(new string[0]);
                application.Start();
                try
                {
                    UsbTests.WaitForInstrument(application);
                    var manager = application.TlcConnector.ApplicationCommunicationManager;
                    var csv = TestMachine.SelectOutput<ApplicationCommunicationCsv>(manager);
                    csv.FilePath = Path.Combine(machine.Folder, "measures.csv");
                    // Counts the CSV lines, giving 0 until the first reading creates the file.
                    int Lines() => File.Exists(csv.FilePath) ? File.ReadAllLines(csv.FilePath).Length : 0;

                    // Pressed, still held, then released: one reading.
                    File.AppendAllText(reports, "03 00 00 00\n03 00 00 00\n03 01 00 00\n");
                    TestMachine.WaitFor(() => Lines() == 1, what: "the first press");
                    // The one-second wait lets a duplicate reading from the held or released
                    // reports show up as a second line before the count is checked.
                    System.Threading.Thread.Sleep(1000);
                    Assert.Equal(1, Lines());

                    machine.WriteFile("hid/pedal/device", "VendorId=0x05F3", "ProductId=0x00FF", "Connected=0");
                    // Each connected state is held for half a second, so it lasts long enough to
                    // be seen before the next change.
                    System.Threading.Thread.Sleep(500);
                    machine.WriteFile("hid/pedal/device", "VendorId=0x05F3", "ProductId=0x00FF", "Connected=1");
                    System.Threading.Thread.Sleep(500);
                    // A single report after replugging must bring the file to exactly two lines.
                    File.AppendAllText(reports, "03 00 00 00\n");
                    TestMachine.WaitFor(() => Lines() == 2, what: "the press after plugging in again");
                }
                finally
                {
                    application.Stop();
                }
            }
        }
    }
}
