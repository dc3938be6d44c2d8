// Stand-in: a simulated Dallavel TLC gauge. This is the one shared piece of stub code that answers
// the TLC text protocol for every device stand-in (USB gauge program, BLED112 dongle program and
// the WinRT Bluetooth LE stand-in). It is not part of the product.
//
// A gauge is described by a file of Property=Value lines in the stand-in machine folder:
//   Serial=43PX8B26      answer to SN?
//   Reference=03210928   answer to ID?
//   Value=12.345         what the gauge measures, in millimetres (answer to ?)
//   Unit=mm              mm or in; changed by the mm / in commands
//   Battery=1            answer to BAT?
//   SleepDelay=10        BLE sleep delay in minutes (@ATM?, @ATM=n, @WRE)
//   Mode=normal          normal, error (every gauge command answers ERR5) or silent (no answer)
//   Press=0              raise this number to make the gauge send its value unasked
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace StandIn.Devices
{
    internal class TlcGauge : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Timer _pressWatch;
        private string _lastPress;
        private int? _pendingSleepDelay;

        public TlcGauge(string file)
        {
            File = file;
            _lastPress = Get("Press", "0");
            _pressWatch = new Timer(_ => CheckPress(), null, 100, 100);
        }

        public string File { get; }

        /// <summary>Raised with the reply text (value and CR LF) when the gauge sends its value unasked.</summary>
        public event Action<string> Spontaneous;

        public string Get(string key, string fallback = "")
        {
            return Read().TryGetValue(key, out var v) ? v : fallback;
        }

        /// <summary>
        /// The reply to one command (CR and LF around it are ignored), or null when the gauge stays
        /// silent. Gauge replies end with CR LF; replies to '@' device commands, which the BLE
        /// module itself answers, carry no line end.
        /// </summary>
        public string Answer(string command)
        {
            command = (command ?? "").Trim('\r', '\n', '\0');
            lock (_lock)
            {
                if (command.StartsWith("@"))
                {
                    return DeviceCommand(command.Substring(1));
                }
                string mode = Get("Mode", "normal");
                if (mode == "silent")
                {
                    return null;
                }
                if (mode == "error")
                {
                    return "ERR5\r\n";
                }
                switch (command)
                {
                    case "?": return ValueText() + "\r\n";
                    case "SN?": return Get("Serial") + "\r\n";
                    case "ID?": return Get("Reference") + "\r\n";
                    case "UNI?": return Get("Unit", "mm") + "\r\n";
                    case "BAT?": return Get("Battery", "1") + "\r\n";
                    case "mm":
                    case "in":
                        Set("Unit", command);
                        return "\r\n";
                    default: return "ERR0\r\n";
                }
            }
        }

        private string DeviceCommand(string command)
        {
            if (command == "ATM?")
            {
                return "@" + Get("SleepDelay", "10");
            }
            if (command.StartsWith("ATM=") && int.TryParse(command.Substring(4), out int minutes))
            {
                _pendingSleepDelay = minutes;
                return "@";
            }
            if (command == "WRE")
            {
                if (_pendingSleepDelay.HasValue)
                {
                    Set("SleepDelay", _pendingSleepDelay.Value.ToString(CultureInfo.InvariantCulture));
                    _pendingSleepDelay = null;
                }
                return "@";
            }
            return "ERR0";
        }

        /// <summary>The measured value in the gauge's unit, with the decimals it gives in millimetres (one more in inches).</summary>
        private string ValueText()
        {
            string text = Get("Value", "0.000");
            double mm = double.Parse(text, CultureInfo.InvariantCulture);
            int decimals = text.Contains('.') ? text.Length - text.IndexOf('.') - 1 : 0;
            if (Get("Unit", "mm") == "in")
            {
                return (mm / 25.4).ToString("F" + (decimals + 1), CultureInfo.InvariantCulture);
            }
            return mm.ToString("F" + decimals, CultureInfo.InvariantCulture);
        }

        private void CheckPress()
        {
            string press;
            try
            {
                // A missing or half-written file says nothing about the button.
                if (!System.IO.File.Exists(File) || !Read().TryGetValue("Press", out press))
                {
                    return;
                }
            }
            catch (IOException)
            {
                return;
            }
            if (press != _lastPress)
            {
                _lastPress = press;
                if (Get("Mode", "normal") == "normal")
                {
                    Spontaneous?.Invoke(ValueText() + "\r\n");
                }
            }
        }

        private Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            if (!System.IO.File.Exists(File))
            {
                return values;
            }
            foreach (string line in System.IO.File.ReadAllLines(File))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                {
                    values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            return values;
        }

        private void Set(string key, string value)
        {
            var values = Read();
            values[key] = value;
            System.IO.File.WriteAllLines(File, values.Select(kv => $"{kv.Key}={kv.Value}"));
        }

        public void Dispose()
        {
            _pressWatch.Dispose();
        }
    }
}
