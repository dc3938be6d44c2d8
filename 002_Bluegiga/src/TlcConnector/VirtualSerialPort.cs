/*
 * Creates a linked pair of virtual COM ports through a shared driver. The caller's chosen port is
 * exposed to other software, and this class opens the other end itself at 115200 baud, 8 data
 * bits, no parity and one stop bit. Text passed to Write goes out through the private end, and
 * text arriving there is read as a string and raised through DataReceived. Private port numbers
 * come from a static reservation list that all instances share under a lock. Dispose closes the
 * local port, frees the reserved number and deletes the pair.
 */
using Eltima.VirtualSerialPort.Control;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Principal;
using TlcConnectorApi;
using System.IO.Ports;
using Parity = System.IO.Ports.Parity;
using StopBits = System.IO.Ports.StopBits;

namespace TlcConnector
{
    class VirtualSerialPort : IDisposable
    {
        public const int VirtualComReadTimeoutMs = 100;
        private readonly uint _privatePortIndex;
        private readonly string _remotePortName;
        private readonly SerialPort _serialCom;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private string _privatePortName => $"COM{_privatePortIndex}";

        private static List<uint> _reservedPorts = new List<uint>();

        public static readonly VirtualSerialPortDriver VirtualSerialPortDriver = new VirtualSerialPortDriver();

        public delegate void DataReceivedEventHandler(object sender, VirtualSerialDataReceivedEventArgs e);

        public event DataReceivedEventHandler DataReceived;

        public VirtualSerialPort(uint remotePortIndex)
        {
            // The index is unsigned, so the lower check only rejects 0, and the accepted names run
            // from COM1 to COM255.
            if (remotePortIndex <= 0 || remotePortIndex > 255)
                throw new DallavelException($"COM port {remotePortIndex} out of range");
            _remotePortName = $"COM{remotePortIndex}";
            
            // The remote index is excluded, so the private end never takes the same number even
            // when that port is not yet in the system's port list.
            _privatePortIndex = GetNextFreeComPortIndex(new List<uint> {remotePortIndex});
            
            if (!VirtualSerialPortDriver.CreatePair(_privatePortName, _remotePortName))
                throw new DallavelException($"Could not create virtual serial port pair {_privatePortName}-{_remotePortName}");

            if(!VirtualSerialPortDriver.SetStrictBaudrate(_remotePortName, true))
                Logger.Warn("Could not set strict baud rate");
            
            //open local COM port
            _serialCom = new SerialPort(_privatePortName)
            {
                BaudRate = 115200,
                DataBits = 8,
                StopBits = StopBits.One,
                Parity = Parity.None,
                ReadTimeout = VirtualComReadTimeoutMs
            };
            // The handler is attached before Open, so it is in place as soon as the port starts
            // receiving.
            _serialCom.DataReceived += ApplicationDataReceived;
            try
            {
                _serialCom.Open();
            }
            catch
            {
                // No one holds this object yet, so its pair and reserved index are released here.
                Dispose();
                throw;
            }
            SerialPortDataReceivedWatcher.Watch(_serialCom);
            Logger.Debug($"Virtual serial port {_remotePortName} <=> {_privatePortName} has been created");
        }

        public void Write(string data)
        {
            _serialCom.Write(data);
        }

        private static uint GetNextFreeComPortIndex(ICollection<uint> excluded)
        {
            // Get the list of freely available serial ports in the PC
            var availableSerialPorts = SerialPort.GetPortNames().ToList();

            // The search starts at COM100. For example, if COM100 exists on the system and 101 is
            // already reserved, the loop stops at 102 and reserves it.
            uint availablePortIndex = 100;
            // The search and the Add run under one lock, so two instances being built at the same
            // time cannot claim the same number.
            lock (_reservedPorts)
            {
                while (availableSerialPorts.Contains($"COM{availablePortIndex}") || excluded.Contains(availablePortIndex) || _reservedPorts.Contains(availablePortIndex)) //Is the serial port in the excluded list
                    availablePortIndex++; //increase the com port number
                _reservedPorts.Add(availablePortIndex);
            }

            return availablePortIndex;
        }

        private void ApplicationDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // ReadExisting returns whatever is buffered at that moment, so one event can carry
                // part of a message or several messages. An empty read raises nothing.
                var data = _serialCom.ReadExisting();
        
                if (data.Length > 0)
                {
                    Logger.Trace($"{_privatePortName} received : {data}");
                    DataReceived?.Invoke(this, new VirtualSerialDataReceivedEventArgs() {Data = data});
                }
            }
            //ignore stopped serial connection
            catch (Exception ex)
            {
                Logger.Warn($"{_privatePortName} received data could not be handled : {ex.Message}");
            }
        }

        private void ReleaseUnmanagedResources()
        {
            _serialCom?.Close();
            lock (_reservedPorts)
            {
                // Removing the number lets a later instance reuse the same private COM port.
                _reservedPorts.Remove(_privatePortIndex);
            }
        }

        private void Dispose(bool disposing)
        {
            Logger.Trace($"Removing virtual serial port {_remotePortName} <=> {_privatePortName}");
            ReleaseUnmanagedResources();
            if (disposing)
            {
                _serialCom?.Dispose();
            }
            // The pair is deleted by its remote name, the same name the constructor passed to the
            // driver when it created the pair.
            VirtualSerialPortDriver.DeletePair(_remotePortName);
            Logger.Debug($"Virtual serial port {_remotePortName} <=> {_privatePortName} removed");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
