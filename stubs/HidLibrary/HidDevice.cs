// Stand-in for HidLibrary (USB HID devices such as the foot switch): one device of the stand-in
// machine folder, hid/<name>/ (see HidDevices.cs). Its folder is polled every 50 ms: the device
// file for Connected (a missing folder or Connected=0 means unplugged), the reports file for new
// complete lines. Reports appended while the device is unplugged are dropped, as an unplugged
// device sends none; those appended while nobody reads are kept for the next read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace HidLibrary
{
    public delegate void InsertedEventHandler();

    public delegate void RemovedEventHandler();

    public delegate void ReadReportCallback(HidReport report);

    /// <summary>An input report: its id and the bytes that follow it.</summary>
    public class HidReport
    {
        public HidReport(byte reportId, byte[] data)
        {
            ReportId = reportId;
            Data = data ?? new byte[0];
        }

        public byte ReportId { get; set; }

        public byte[] Data { get; set; }
    }

    /// <summary>A HID device; reads its input reports and, when asked, watches whether it is plugged in.</summary>
    public class HidDevice
    {
        private const int PollPeriodMs = 50;

        private readonly string _folder;
        private readonly string _reportsFile;
        // _lock guards the queues, the read position and the worker state; _eventLock orders the
        // connection state and the Inserted/Removed events (handlers run under it, so they may
        // call ReadReport but must not wait for another thread that sets MonitorDeviceEvents).
        private readonly object _lock = new object();
        private readonly object _eventLock = new object();
        private readonly Queue<ReadReportCallback> _pendingReads = new Queue<ReadReportCallback>();
        private readonly Queue<HidReport> _reports = new Queue<HidReport>();
        private readonly Queue<KeyValuePair<ReadReportCallback, HidReport>> _answers = new Queue<KeyValuePair<ReadReportCallback, HidReport>>();
        private bool _delivering;
        private long _position;
        private bool _monitoring;
        private bool _wasConnected;
        private bool _workerRunning;

        internal HidDevice(string folder)
        {
            _folder = Path.GetFullPath(folder);
            _reportsFile = Path.Combine(_folder, "reports");
            DevicePath = _folder;
            // Only reports appended from now on are read.
            _position = ReportsLength();
            _wasConnected = IsConnected;
        }

        public event InsertedEventHandler Inserted;

        public event RemovedEventHandler Removed;

        /// <summary>The device's folder in the stand-in machine folder.</summary>
        public string DevicePath { get; }

        public bool IsConnected => HidDevices.IsConnected(HidDevices.ReadSettings(_folder));

        /// <summary>
        /// When true, Inserted and Removed are raised on each change of IsConnected; Inserted is
        /// raised at once (before the setter returns) when the device is connected as monitoring starts.
        /// </summary>
        public bool MonitorDeviceEvents
        {
            get
            {
                lock (_lock)
                {
                    return _monitoring;
                }
            }
            set
            {
                lock (_eventLock)
                {
                    lock (_lock)
                    {
                        if (_monitoring == value)
                        {
                            return;
                        }
                        _monitoring = value;
                        if (value)
                        {
                            StartWorker();
                        }
                    }
                    if (value)
                    {
                        _wasConnected = IsConnected;
                        if (_wasConnected)
                        {
                            Inserted?.Invoke();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once; callback is called on a thread-pool thread with the next report. Pending
        /// reads are answered in the order they were made, one report each, and called back one
        /// at a time in report order; while the device is unplugged they wait.
        /// </summary>
        public void ReadReport(ReadReportCallback callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }
            lock (_lock)
            {
                _pendingReads.Enqueue(callback);
                StartWorker();
            }
        }

        /// <summary>Starts the polling thread unless it runs; called under _lock.</summary>
        private void StartWorker()
        {
            if (_workerRunning)
            {
                return;
            }
            _workerRunning = true;
            new Thread(Work) { IsBackground = true, Name = "HidDevice " + Path.GetFileName(_folder) }.Start();
        }

        /// <summary>Polls while monitoring is on or reads are pending.</summary>
        private void Work()
        {
            while (true)
            {
                Poll();
                lock (_lock)
                {
                    if (!_monitoring && _pendingReads.Count == 0)
                    {
                        _workerRunning = false;
                        return;
                    }
                }
                Thread.Sleep(PollPeriodMs);
            }
        }

        private void Poll()
        {
            Dictionary<string, string> settings = HidDevices.ReadSettings(_folder);
            bool connected = HidDevices.IsConnected(settings);

            lock (_eventLock)
            {
                if (connected != _wasConnected)
                {
                    _wasConnected = connected;
                    bool monitoring = MonitorDeviceEvents;
                    if (monitoring && connected)
                    {
                        Inserted?.Invoke();
                    }
                    else if (monitoring)
                    {
                        Removed?.Invoke();
                    }
                }
            }

            lock (_lock)
            {
                if (!connected)
                {
                    _reports.Clear();
                    _position = ReportsLength();
                    return;
                }

                byte reportId = 0;
                if (settings.TryGetValue("ReportId", out string id) && byte.TryParse(id, out byte parsedId))
                {
                    reportId = parsedId;
                }
                foreach (byte[] data in ReadNewLines())
                {
                    _reports.Enqueue(new HidReport(reportId, data));
                }
                while (_pendingReads.Count > 0 && _reports.Count > 0)
                {
                    _answers.Enqueue(new KeyValuePair<ReadReportCallback, HidReport>(_pendingReads.Dequeue(), _reports.Dequeue()));
                }
                if (_answers.Count > 0 && !_delivering)
                {
                    _delivering = true;
                    ThreadPool.QueueUserWorkItem(_ => Deliver());
                }
            }
        }

        /// <summary>Calls the answered reads back one at a time, so reports arrive in order.</summary>
        private void Deliver()
        {
            while (true)
            {
                KeyValuePair<ReadReportCallback, HidReport> answer;
                lock (_lock)
                {
                    if (_answers.Count == 0)
                    {
                        _delivering = false;
                        return;
                    }
                    answer = _answers.Dequeue();
                }
                answer.Key(answer.Value);
            }
        }

        private long ReportsLength()
        {
            try
            {
                return File.Exists(_reportsFile) ? new FileInfo(_reportsFile).Length : 0;
            }
            catch (IOException)
            {
                return 0;
            }
        }

        /// <summary>Complete lines appended since the last call, as report data; a partial last line waits.</summary>
        private List<byte[]> ReadNewLines()
        {
            var reports = new List<byte[]>();
            byte[] bytes;
            try
            {
                if (!File.Exists(_reportsFile))
                {
                    _position = 0;
                    return reports;
                }
                using (var stream = new FileStream(_reportsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (stream.Length < _position)
                    {
                        // The file was emptied or replaced: read it from its start.
                        _position = 0;
                    }
                    stream.Position = _position;
                    bytes = new byte[stream.Length - _position];
                    int read = 0;
                    while (read < bytes.Length)
                    {
                        int count = stream.Read(bytes, read, bytes.Length - read);
                        if (count == 0)
                        {
                            break;
                        }
                        read += count;
                    }
                    Array.Resize(ref bytes, read);
                }
            }
            catch (IOException)
            {
                return reports;
            }

            int end = Array.LastIndexOf(bytes, (byte)'\n');
            if (end < 0)
            {
                return reports;
            }
            _position += end + 1;

            foreach (string line in Encoding.ASCII.GetString(bytes, 0, end + 1).Split('\n'))
            {
                byte[] data = ParseReport(line);
                if (data != null)
                {
                    reports.Add(data);
                }
            }
            return reports;
        }

        /// <summary>Hexadecimal bytes separated by spaces (an optional 0x each); null for a blank or malformed line.</summary>
        private static byte[] ParseReport(string line)
        {
            string[] tokens = line.Split(new[] { ' ', '\t', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                return null;
            }
            var data = new byte[tokens.Length];
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i].StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? tokens[i].Substring(2) : tokens[i];
                if (token.Length == 0 || token.Length > 2
                    || !byte.TryParse(token, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out data[i]))
                {
                    return null;
                }
            }
            return data;
        }
    }
}
