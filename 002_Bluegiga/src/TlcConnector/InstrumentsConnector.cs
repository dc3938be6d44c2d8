/*
 * Runs a background thread that, once a second, starts a BLE connection attempt when no BLE device
 * is already connecting. It also offers a fire-and-forget refresh of every device on the thread
 * pool. A shared counter tracks how many refresh tasks are still running, so callers can poll
 * IsInstrumentRefreshing. Start and Stop control the thread through a stop flag that the loop
 * checks between passes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Concept.Model;
using NLog;
using System.Threading;
using System.Collections.Generic;

namespace TlcConnector
{
    public class InstrumentsConnector
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static Logger logger = LogManager.GetCurrentClassLogger();

        #region Constants
        private const int ManageInstalledInstrumentsPeriodMs = 1000;

        #endregion // Constants

        /// <summary>
        /// A Thread can be started only once, so calling Start again on this instance after Stop
        /// throws.
        /// </summary>
        readonly Thread _thread;

        private bool _stopRequested;
        private readonly TlcConnector _tlcConnector;
        private long _refreshingInstrumentsCount;
        
        public InstrumentsConnector(TlcConnector tlcConnector)
        {
            _thread = new Thread(ConnectInstrumentsThread) { Name = "Connect Instruments" };
            _tlcConnector = tlcConnector;
        }

        public bool IsRunning { get; private set; }
        
        public void Start()
        {
            _stopRequested = false;
            _thread.Start();
        }

        public void Stop()
        {
            _stopRequested = true;
            // Blocks until the loop sees the flag. This can take up to one 1000 ms sleep plus one
            // ManageInstalledDevices call.
            _thread.Join();
        }
        
        public void ManageInstalledDevices()
        {
            // Only one BLE connection attempt is started at a time: while any DeviceBle reports
            // IsConnecting, this pass does nothing. If DeviceDetectorBle is null, nothing starts.
            var anyDeviceConnecting = _tlcConnector.Devices.Any(d => d is DeviceBle && d.IsConnecting);
            if (!anyDeviceConnecting)
            {
                _tlcConnector.DeviceDetectorManager.DeviceDetectorBle?.StartConnect();
            }
        }

        public void RefreshInstruments()
        {
            // The list is copied so that devices added or removed during the loop don't break
            // enumeration; each device is refreshed in its own task.
            List<Device> devices = new List<Device>(_tlcConnector.Devices);
            foreach (Device device in devices)
            {
                // Incremented before the task is queued, so IsInstrumentRefreshing is already true
                // when this method returns. The finally block makes the matching decrement even
                // when RefreshInstrument throws.
                Interlocked.Increment(ref _refreshingInstrumentsCount);
                Task.Run(() =>
                {
                    try
                    {
                        device.RefreshInstrument();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error refreshing device {device.Label} : {ex.Message}");
                    }
                    finally
                    {
                        Interlocked.Decrement(ref _refreshingInstrumentsCount);
                    }
                    
                });
            }
        }

        public bool IsInstrumentRefreshing
        {
            get { return Interlocked.Read(ref _refreshingInstrumentsCount) > 0; }
        }

        private void ConnectInstrumentsThread()
        {
            IsRunning = true;
            while (!_stopRequested)
            {
                try
                {
                    // Manage installed device
                    ManageInstalledDevices();
                    Thread.Sleep(ManageInstalledInstrumentsPeriodMs);
                }
                catch (Exception e)
                {
                    // An exception skips the sleep, so the next pass begins at once.
                    Logger.Error($"Error managing installed devices : {e.Message}");
                }
            }
            IsRunning = false;
        }
    }
}
