/*
 * Input and output channel over a virtual serial port chosen by a serialized port index. Enable
 * opens the port and subscribes to its data events. Incoming chunks build up in a buffer until a
 * carriage return arrives, and the completed line is raised through DataReceived. Write replaces
 * special codes such as <ENTER> and sends the text to the port. Changing the index while the
 * channel is enabled closes the port and reopens it on the new index, and puts the old index back
 * if reopening fails.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Concept.Model;
using NLog;
using TlcConnectorApi;
using System.Collections.Generic;

namespace TlcConnector
{
    public class IoChannelVirtualComReceivedEventArgs : EventArgs
    {
        public string Data { get; set; }
    }

    public class IoChannelVirtualCom : IoChannel, IIoChannelVirtualCom
    {
        public const string VirtualComSpecialCodesRegex = @"(\<[A-Z_-]+\>)";
        public delegate void DataReceivedEventHandler(IoChannelVirtualCom sender, string data);
        public event DataReceivedEventHandler DataReceived;
        /// <summary>
        /// Cap on the characters kept while waiting for a carriage return; beyond it the oldest
        /// characters are discarded.
        /// </summary>
        private const int VirtualComMaxBufferSize = 255;

        #region Abstract properties

        public override string TypeModelFullName
        {
            get { return typeof(IIoChannelVirtualCom).FullName; }
        }

        #endregion

        #region Concept properties

        uint _portIndex = 1;

        [ConceptSerialized]
        public uint PortIndex
        {
            get { return _portIndex; }
            set
            {
                // Every assignment, including the one from Define, goes through SetPortIndex.
                SetPortIndex(value);
            }
        }
        #endregion

        #region Abstract methods

        public void SetPortIndex(uint portIndex)
        {
            // Assigning the current index is a no-op, so the port is not reopened.
            if(portIndex != PortIndex)
            {
                if(IsEnabled)
                {
                    Disable();
                    uint initialPortIndex = _portIndex;
                    _portIndex = portIndex;
                    try
                    {
                        // If Enable throws, the old index is put back but the port is not
                        // reopened. Disable cleared IsEnabled, and Enable throws before setting
                        // it, so the channel stays disabled.
                        Enable();
                    }
                    catch (Exception e)
                    {
                        _portIndex = initialPortIndex;
                        Logger.Error($"{LogPrefix} Could not change serial port number COM{initialPortIndex} to COM{portIndex}. Details : {e.Message}");
                        Logger.Trace($"{LogPrefix} Details : {e.Message}");
                    }
                }
                else
                {
                    _portIndex = portIndex;
                }
            }
        }

        VirtualSerialPort _virtualSerialPort;
        StringBuilder _dataBuffer = new StringBuilder();

        public override void Enable()
        {
            // Only indexes 1 to 254 open a port. For any other value the channel is still marked
            // enabled but has no port, and Write sends nothing.
            if (PortIndex > 0 && PortIndex < 255)
            {
                _virtualSerialPort = new VirtualSerialPort(PortIndex);
                _virtualSerialPort.DataReceived += ApplicationOnDataReceived;
            }
            IsEnabled = true;
        }

        public override void Disable()
        {
            IsEnabled = false;
            if (_virtualSerialPort != null)
            {
                _virtualSerialPort.DataReceived -= ApplicationOnDataReceived;
                _virtualSerialPort.Dispose();
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Action to do when the data viewer port receives a serial data.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="virtualSerialDataReceivedEventArgs"></param>
        void ApplicationOnDataReceived(object sender, VirtualSerialDataReceivedEventArgs virtualSerialDataReceivedEventArgs)
        {
            _dataBuffer.Append(virtualSerialDataReceivedEventArgs.Data);
            
             // Example: the chunks "12." and then "5\r\n3" give the buffer "12.5\r\n3". The first
             // \r is at 4, so "12.5" is raised and five characters are removed, leaving "\n3". A
             // next chunk "\r" then yields "3", because \n is stripped.
             if (virtualSerialDataReceivedEventArgs.Data.Contains('\r'))
             {
                 // Only the first line in the buffer is raised per chunk; a later complete line
                 // waits until another chunk containing \r arrives.
                 string data = _dataBuffer.ToString();
                 int index = data.IndexOf("\r", StringComparison.InvariantCulture);
                 string dataReceived = data.Substring(0, index).Replace("\n", "");
                 _dataBuffer.Remove(0, index + 1);
  
                 DataReceived?.Invoke(this, dataReceived);
             }
             else
             {
                 // Example: a 300-character buffer gives forward 45, so the oldest 45 characters
                 // are dropped and the last 255 kept. The cap is applied only to chunks without a
                 // carriage return.
                 int forward = _dataBuffer.Length - VirtualComMaxBufferSize;
                 if (forward > 0)
                 {
                     _dataBuffer = _dataBuffer.Remove(0, forward);
                 }
             }
        }
        
        public static readonly Dictionary<string, string> VirtualComSpecialCodes = new Dictionary<string, string>
        {
            {"TAB", "\t"},
            {"ENTER", "\r\n"}
        };

        public override void Write(string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                Regex regex = new Regex(VirtualComSpecialCodesRegex);
                // Same substitution as the file channel: <ENTER> becomes CR LF, which ends in the
                // \r that the receive side splits on.
                data = regex.Replace(data, match =>
                {

                    string cName = match.Captures[0].Value.Replace("<", "").Replace(">", "");
                    if (!VirtualComSpecialCodes.ContainsKey(cName))
                    {
                        return match.Value;
                    }
                    return VirtualComSpecialCodes[cName];
                });
                // With no open port, the text is dropped.
                _virtualSerialPort?.Write($"{data}");
            }
        }

        public override void Dispose(bool disposeManagedResources)
        {
            _virtualSerialPort?.Dispose();
            base.Dispose(disposeManagedResources);
        }
        #endregion // Abstract methods

        #region Builders
        public IoChannelVirtualCom()
        {
            /* Code manually added from here */

            _dataBuffer = new StringBuilder();

            /* Code manually added to here */
        }

        public IoChannelVirtualCom(uint portIndex)
        {
            /* Code manually added from here */

            _dataBuffer = new StringBuilder();
            // The index is only stored here because the channel is not yet enabled; Enable must be
            // called separately to open the port.
            Define(portIndex);

            /* Code manually added to here */
        }
        #endregion

        public void Define(uint portIndex)
        {
            /* Code manually added from here */

            PortIndex = portIndex;

            /* Code manually added to here */
        }
    }
}
