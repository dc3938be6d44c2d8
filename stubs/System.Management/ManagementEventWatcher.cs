// Stand-in for Windows WMI (System.Management): event queries. Only Win32_DeviceChangeEvent is
// known; it arrives when the contents of the wmi folder of the stand-in machine folder change
// (a row file added, removed or changed, in any sub-folder), found by polling every 250 ms.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Management
{
    /// <summary>An event query.</summary>
    public class EventQuery : ManagementQuery
    {
        public EventQuery()
            : base(null)
        {
        }

        public EventQuery(string query)
            : base(query)
        {
        }
    }

    /// <summary>A WQL event query: "SELECT * FROM Win32_DeviceChangeEvent [WHERE EventType = n]".</summary>
    public class WqlEventQuery : EventQuery
    {
        public WqlEventQuery()
        {
        }

        public WqlEventQuery(string queryOrEventClassName)
            : base(queryOrEventClassName != null && !queryOrEventClassName.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase)
                ? $"SELECT * FROM {queryOrEventClassName}"
                : queryOrEventClassName)
        {
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        /// <summary>The event: a Win32_DeviceChangeEvent with EventType (1 changed, 2 arrival, 3 removal) and TIME_CREATED.</summary>
        public ManagementBaseObject NewEvent { get; }
    }

    /// <summary>Raises EventArrived, on its own thread, for each event matching its query, between Start and Stop.</summary>
    public class ManagementEventWatcher : Component
    {
        private const string DeviceChangeEvent = "Win32_DeviceChangeEvent";
        private const int PollPeriodMs = 250;
        private static readonly string[] EventSchema = { "EventType", "TIME_CREATED" };

        private readonly object _lock = new object();
        private Thread _thread;
        private ManualResetEvent _stop;

        public ManagementEventWatcher()
            : this(new ManagementScope(), new EventQuery())
        {
        }

        public ManagementEventWatcher(string query)
            : this(new ManagementScope(), new WqlEventQuery(query))
        {
        }

        public ManagementEventWatcher(EventQuery query)
            : this(new ManagementScope(), query)
        {
        }

        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            Scope = scope ?? new ManagementScope();
            Query = query ?? new EventQuery();
        }

        public event EventArrivedEventHandler EventArrived;

        public ManagementScope Scope { get; set; }

        public EventQuery Query { get; set; }

        /// <summary>Starts watching; ManagementException for a query outside the supported subset or another event class.</summary>
        public void Start()
        {
            WqlSelect select = StandInWmi.Parse(Query.QueryString);
            if (!string.Equals(select.ClassName, DeviceChangeEvent, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException($"Invalid class: {select.ClassName}");
            }
            if (select.WhereProperty != null && !EventSchema.Contains(select.WhereProperty, StringComparer.OrdinalIgnoreCase))
            {
                throw new ManagementException($"Invalid query: {Query.QueryString}");
            }
            if (!Scope.IsConnected)
            {
                Scope.Connect();
            }

            lock (_lock)
            {
                if (_thread != null)
                {
                    return;
                }
                var stop = new ManualResetEvent(false);
                Dictionary<string, string> listing = ListWmiFolder();
                _stop = stop;
                _thread = new Thread(() => Watch(select, listing, stop))
                {
                    IsBackground = true,
                    Name = "ManagementEventWatcher"
                };
                _thread.Start();
            }
        }

        /// <summary>Stops watching; no event is raised once Stop has returned (unless called from a handler).</summary>
        public void Stop()
        {
            Thread thread;
            lock (_lock)
            {
                thread = _thread;
                if (thread == null)
                {
                    return;
                }
                _stop.Set();
                _thread = null;
                _stop = null;
            }
            if (thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
            }
            base.Dispose(disposing);
        }

        private void Watch(WqlSelect select, Dictionary<string, string> listing, ManualResetEvent stop)
        {
            while (!stop.WaitOne(PollPeriodMs))
            {
                Dictionary<string, string> current = ListWmiFolder();
                bool removed = listing.Keys.Any(name => !current.ContainsKey(name));
                bool added = current.Keys.Any(name => !listing.ContainsKey(name));
                bool changed = current.Any(entry => listing.TryGetValue(entry.Key, out string old) && old != entry.Value);
                listing = current;

                // One event per kind of change seen in this poll: removal, arrival, then change.
                if (removed)
                {
                    Raise(select, 3, stop);
                }
                if (added)
                {
                    Raise(select, 2, stop);
                }
                if (changed)
                {
                    Raise(select, 1, stop);
                }
            }
            stop.Dispose();
        }

        private void Raise(WqlSelect select, int eventType, ManualResetEvent stop)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["EventType"] = eventType.ToString(),
                ["TIME_CREATED"] = DateTime.UtcNow.ToFileTimeUtc().ToString()
            };
            if (stop.WaitOne(0) || !select.Matches(values))
            {
                return;
            }

            var newEvent = new ManagementBaseObject(DeviceChangeEvent, values, EventSchema);
            try
            {
                EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
            }
            catch (Exception e)
            {
                // WMI delivers events through a COM callback, which turns a handler's exception
                // into an error code for WMI; the watcher goes on.
                Trace.WriteLine($"ManagementEventWatcher: EventArrived handler failed: {e}");
            }
        }

        /// <summary>Relative name to "size/last write time" of every file under the wmi folder.</summary>
        private static Dictionary<string, string> ListWmiFolder()
        {
            var listing = new Dictionary<string, string>(StringComparer.Ordinal);
            string folder = StandInWmi.WmiFolder;
            try
            {
                if (!Directory.Exists(folder))
                {
                    return listing;
                }
                foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    try
                    {
                        listing[file.FullName.Substring(folder.Length)] = $"{file.Length}/{file.LastWriteTimeUtc.Ticks}";
                    }
                    catch (IOException)
                    {
                        // Removed while listed: it is simply absent.
                    }
                }
            }
            catch (IOException)
            {
                // A folder removed while listed: the next poll sees the new state.
            }
            catch (UnauthorizedAccessException)
            {
            }
            return listing;
        }
    }
}
