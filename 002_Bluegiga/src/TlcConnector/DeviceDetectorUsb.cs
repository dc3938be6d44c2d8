/*
 * Detects USB instruments by their COM ports. Start sets up a WMI watcher on
 * Win32_DeviceChangeEvent, and CheckPorts runs once at start and again on each device-change
 * event. CheckPorts compares the matching ports with the installed DeviceUsb devices, uninstalls
 * those whose port is gone, and adds (and auto-installs) devices for new ports.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Management;
using NLog;

namespace TlcConnector
{
    public class DeviceDetectorUsb : DeviceDetector
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const int DetectionPeriodMs = 1000;

        private ManagementEventWatcher _watcher;

        private int _lastPortsCount;

        public DeviceDetectorUsb()
        {
            IsRunning = false;
            // -1 never equals a port count, so the first CheckPorts always scans.
            _lastPortsCount = -1;
        }

        protected override IEnumerable<Device> SpecificDevices => TlcConnector.Devices.Where(d => d is DeviceUsb);

        public override void Start()
        {
            Logger.Trace("Starting USB instruments discovery");

            var query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent");
            AvailableDevices.Clear();

            _watcher = new ManagementEventWatcher(query);
            _watcher.EventArrived += OnDeviceChanged;
            _watcher.Start();
            IsRunning = true;

            CheckPorts();
        }

        public override void Stop()
        {
            _watcher.Stop();
            _watcher.EventArrived -= OnDeviceChanged;
            // Start makes a new watcher.
            _watcher.Dispose();
            IsRunning = false;
        }

        public override bool IsAutoStartEnabled => true;

        public override bool IsAutoInstallEnabled => true;

        public override bool CanAddDevice => true;

        private void OnDeviceChanged(object sender, EventArrivedEventArgs e)
        {
            // This handler runs on the watcher's event thread, which is why AddNewDevices locks
            // AvailableDevices.
            CheckPorts();
        }

        public void CheckPorts()
        {
            var names = GetFilteredPortsName();
            // A rescan is triggered only by a change in the number of matching ports.
            if (names.Count == _lastPortsCount) return;

            // Takes the first run of digits in a port name: "COM12" gives 12. Names with no digits
            // are skipped.
            var comIndex = new Regex(@"\d+");
            var usbPortIndexes = GetFilteredPortsName()
                .Where(portName => comIndex.Match(portName).Success)
                .Select(portName => int.Parse(comIndex.Match(portName).Value)).ToList();

            Logger.Trace($"{LogPrefix} Checking connected USB devices");

            RemoveOldDevices(usbPortIndexes);
            AddNewDevices(usbPortIndexes);

            _lastPortsCount = names.Count;
        }

        private void RemoveOldDevices(List<int> portIndexes)
        {
            // ToList takes a snapshot, so the loop enumerates a fixed list rather than the live
            // query while devices are uninstalled.
            foreach (Device device in SpecificDevices.Where(d => !portIndexes.Contains((d as DeviceUsb).PortIndex)).ToList())
            {
                device.Uninstall();
            }
        }

        private void AddNewDevices(List<int> portIndexes)
        {
            foreach (int portIndex in portIndexes)
            {
                lock (AvailableDevices)
                {//on regarde si il existe un device .. soi connecté, soi un  détecté
                    // A port is skipped if a DeviceUsb for it is already installed or already in
                    // AvailableDevices.
                    if (SpecificDevices.Any(device => (device as DeviceUsb).PortIndex == portIndex)
                        || (AvailableDevices.Any(device => (device as DeviceUsb).PortIndex == portIndex)))
                    {
                        continue;
                    }
                    DeviceUsb usbDevice = new DeviceUsb();
                    usbDevice.Define(portIndex);

                    AvailableDevices.Add(usbDevice);

                    if (IsAutoInstallEnabled)
                    {
                        TlcConnector.Install(usbDevice);
                    }
                }
            }
        }

        /// <summary>
        /// Leaves out ports whose manufacturer contains the configured virtual-port name. Keeps
        /// only ports whose VID/PID pair matches an entry in Configuration.UsbIds, where Item1 is
        /// the VID and Item2 the PID.
        /// </summary>
        private List<string> GetFilteredPortsName()
        {
            return
                ComPortInfo.GetComPorts()
                    .Where(cp => !cp.Manufacturer.Contains(Configuration.VirtualPortManufacturer))
                    .Where(cp => Configuration.UsbIds.Any(id => id.Item1 == cp.Vid && id.Item2 == cp.Pid))
                    .Select(cp => cp.Name).ToList();
        }
    }
}
