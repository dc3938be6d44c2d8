/*
 * Watches a HID foot switch and raises Pressed when it goes down. The constructor hooks the insert
 * and remove events and starts an asynchronous read. Each report updates IsPressed and, after a
 * 100 ms pause, arms the next read, so reading runs as a loop. Terminate unhooks everything and is
 * also called by the finalizer.
 */
using System;
using System.Threading;
using HidLibrary;
using Concept.Model;
using NLog;
using Logger = NLog.Logger;

namespace TlcConnector
{
    public class FootSwitch : DallavelComponent
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public delegate void PressedEventHandler(object sender, EventArgs e);
        public event PressedEventHandler Pressed;

        public FootSwitch(HidDevice device)
        {
            Device = device;
            // Appends the device path to the name; a null device leaves the name unchanged before
            // the throw.
            Name = $"{Name}{Device?.DevicePath}";
            if (Device == null)
            {
                // Not built, so nothing for the finalizer to terminate.
                GC.SuppressFinalize(this);
                throw new ArgumentNullException();
            }

            Device.Inserted += HidDeviceOnInserted;
            Device.Removed += HidDeviceOnRemoved;
            Device.MonitorDeviceEvents = true;

            Device.ReadReport(OnReport);
        }

        ~FootSwitch()
        {
            Terminate();
        }

        public void Terminate()
        {
            Device.Inserted -= HidDeviceOnInserted;
            Device.Removed -= HidDeviceOnRemoved;
            _attached = false;
            Device.MonitorDeviceEvents = false;
        }

        public HidDevice Device { get; set; }
        public bool IsPressed { get; private set; }

        private void HidDeviceOnInserted()
        {
            _attached = true;
            Logger.Trace($"{LogPrefix} inserted");
            Device.ReadReport(OnReport);
        }

        private void HidDeviceOnRemoved()
        {
            Logger.Trace($"{LogPrefix} removed");
            _attached = false;
        }

        /// <summary>
        /// Starts false, so reports are ignored until Inserted has fired.
        /// </summary>
        private bool _attached;

        private void OnReport(HidReport report)
        {
            // A report arriving while detached ends the loop here without a new read; the next
            // Inserted starts it again.
            if (!_attached)
            {
                return;
            }

            bool oldIsPressed = IsPressed;
            if (report.Data.Length >= 3)
            {
                // Pressed means a first byte of 3 with bit 0 of the second byte clear, so 03 00 ..
                // is pressed and 03 01 .. is not. Reports shorter than three bytes keep the
                // previous state.
                IsPressed = report.Data[0] == 3 && (report.Data[1] & 0x01) <= 0;
            }

            // Fires only on the change from released to pressed, so holding the pedal down raises
            // one event.
            if (!oldIsPressed && IsPressed)
            {
                // do not log left release, as it generates an awful lot of logs
                Logger.Debug($"{LogPrefix} pressed ({Utils.ByteArrayToHexString(report.Data)})");
                Pressed?.Invoke(this, null);
            }

            Thread.Sleep(100);
            Device.ReadReport(OnReport);
        }
    }
}
