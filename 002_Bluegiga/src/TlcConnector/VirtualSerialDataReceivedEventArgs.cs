/*
 * Carries a chunk of text received from a virtual serial port to its DataReceived handlers.
 */
using System;
using System.IO.Ports;
using NLog;

namespace TlcConnector
{
    public class VirtualSerialDataReceivedEventArgs : EventArgs
    {
        public string Data { get; set; }
    }
}
