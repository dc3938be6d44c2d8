/*
 * Exercises InstrumentTlc against ScriptedDevice. That Device's ReadResponse answers the last sent
 * command from an editable table and throws InstrumentCommunicationTimeoutException for any
 * command not in it. Connect registers the device in a fresh TlcConnector and connects the
 * instrument, so the table as it stands at that moment shapes the instrument. The tests edit the
 * table before connecting to choose a case, or after connecting to change later readings. The
 * facts cover unit switching with and without instrument support, preset arithmetic, tolerance
 * signs and battery answers.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TlcConnectorApi;
using Xunit;

namespace TlcConnector.Tests
{
    /// <summary>
    /// The instrument rules, on a device whose instrument gives scripted answers.
    /// </summary>
    public class InstrumentTests
    {
        /// <summary>Test device: answers each command from a table; a missing command times out.</summary>
        private class ScriptedDevice : Device
        {
            /// <summary>
            /// Holds the last command sent; ReadResponse looks it up, so each read answers the
            /// command sent just before it.
            /// </summary>
            private string _command;

            /// <summary>
            /// Default answers: the reading 12.40 in mm, and an empty line for each of the unit
            /// commands "mm" and "in".
            /// </summary>
            public Dictionary<string, string> Answers { get; } = new Dictionary<string, string>
            {
                { "SN?", "7Q4947" }, { "ID?", "00530427" }, { "?", "12.40" }, { "UNI?", "mm" }, { "mm", "" }, { "in", "" }, { "BAT?", "1" }
            };

            public List<string> Sent { get; } = new List<string>();

            public override string Label => "Scripted";

            public override string TypeModelFullName => typeof(IDevice).FullName;

            public override Task ConnectAsync()
            {
                IsConnected = true;
                return Task.CompletedTask;
            }

            public override void Disconnect()
            {
                IsConnected = false;
            }

            public override void SendCommand(string command)
            {
                _command = command;
                Sent.Add(command);
            }

            public override string ReadResponse()
            {
                if (!Answers.TryGetValue(_command, out string answer))
                {
                    throw new InstrumentCommunicationTimeoutException();
                }
                return answer + "\r\n";
            }

            public override void Unsubscibe()
            {
            }

            public override void Subscribe()
            {
            }
        }

        /// <summary>
        /// ConnectAsync completes synchronously here, so IsConnected is already true when
        /// ConnectInstrument runs, even though the task is not awaited.
        /// </summary>
        private static InstrumentTlc Connect(ScriptedDevice device)
        {
            var root = new TlcConnector();
            root.Devices.Add(device);
            device.ConnectAsync();
            device.ConnectInstrument();
            return device.Instrument;
        }

        [Fact]
        public void UnitChangeIsSentToTheInstrumentOrConvertedInVirtualUnit()
        {
            var real = new ScriptedDevice();
            var instrument = Connect(real);
            // A preset of 25.4 mm becomes 1 after switching to inches, so the preset is converted
            // along with the unit.
            instrument.PresetValue = 25.4;
            instrument.Unit = InstrumentUnit.Inches;
            Assert.False(instrument.HasVirtualUnit);
            Assert.Contains("in", real.Sent);
            Assert.Equal(1, instrument.PresetValue, 9);

            var virtualUnit = new ScriptedDevice();
            // An ERR0 answer to UNI? gives a virtual unit: no "in" command is sent, and the 12.70
            // mm reading is converted by the connector to 0.5.
            virtualUnit.Answers["UNI?"] = "ERR0";
            virtualUnit.Answers["?"] = "12.70";
            instrument = Connect(virtualUnit);
            Assert.True(instrument.HasVirtualUnit);
            instrument.Unit = InstrumentUnit.Inches;
            Assert.DoesNotContain("in", virtualUnit.Sent);
            Assert.Equal(0.5, instrument.DeviceValue, 9);
            Assert.Equal(4, instrument.DeviceValuePreciseDecimals);

            // Later readings, in millimetres, are converted too.
            virtualUnit.Answers["?"] = "25.40";
            instrument.RefreshInstrumentValue();
            Assert.Equal(1, instrument.Value, 9);
        }

        [Fact]
        public void PresetZeroAndResetShiftTheValue()
        {
            // With the default reading 12.40, Preset(5) stores an offset of 12.4 and shows 5.
            // ZeroPreset then shows 0, and ResetPreset goes back to the raw 12.4.
            var instrument = Connect(new ScriptedDevice());
            instrument.PresetEnabled = true;
            instrument.Preset(5);
            Assert.Equal(12.4, instrument.OffsetValue, 9);
            Assert.Equal(5, instrument.Value, 9);

            instrument.ZeroPreset();
            Assert.Equal(0, instrument.Value, 9);

            instrument.ResetPreset();
            Assert.Equal(12.4, instrument.Value, 9);
        }

        [Fact]
        public void EqualTolerancesMakeASymmetricBand()
        {
            // Both tolerances are set to 0.05, yet the lower one reads back as -0.05, so a
            // positive lower tolerance is kept as its negative.
            var instrument = new InstrumentTlc { LowerTolerance = 0.05, UpperTolerance = 0.05 };
            Assert.Equal(-0.05, instrument.LowerTolerance);
            Assert.Equal(0.05, instrument.UpperTolerance);
        }

        [Theory]
        [InlineData("0", InstrumentBatteryLevel.Low)]
        [InlineData("1", InstrumentBatteryLevel.Ok)]
        [InlineData("ERR3", InstrumentBatteryLevel.Unknown)]
        public void BatteryAnswerGivesTheLevel(string answer, InstrumentBatteryLevel level)
        {
            // BAT? is changed only after connecting, so it is the refresh, not the connection,
            // that reads the answer under test: 0 gives Low, 1 gives Ok and an error answer gives
            // Unknown.
            var device = new ScriptedDevice();
            var instrument = Connect(device);
            device.Answers["BAT?"] = answer;
            instrument.RefreshInstrumentBatteryLevel();
            Assert.Equal(level, instrument.BatteryLevel);
        }
    }
}
