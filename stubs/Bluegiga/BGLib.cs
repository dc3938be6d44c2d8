// Stand-in for Bluegiga BGLib (.NET), class Bluegiga.BGLib: builds the BGAPI command packets the
// service sends to a BLED112 dongle, writes them to its serial port, and turns the bytes read back
// into the response and event callbacks the service subscribes to. Only the commands, responses
// and events the service uses are here; any other packet is read and skipped.
//
// BGAPI packet: 4-byte header, then the payload (little-endian fields; uint8array = 1 length
// byte + bytes; bd_addr = 6 bytes).
//   byte 0: bit 7 message type (0 command/response, 1 event), bits 3..6 technology (0 Bluetooth
//           Smart), bits 0..2 payload length bits 8..10
//   byte 1: payload length bits 0..7
//   byte 2: class id (0 system, 1 persistent store, 2 attribute database, 3 connection,
//           4 attribute client, 5 security manager, 6 GAP, 7 hardware, 8 test, 9 DFU)
//   byte 3: command / response / event id
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;

namespace Bluegiga
{
    public class BGLib
    {
        private const int HeaderLength = 4;
        private const int MaxPayloadLength = 0x7FF;

        /// <summary>
        /// A partial packet older than this is dropped when the next byte arrives, so the parser
        /// finds its way back after noise or a lost byte.
        /// </summary>
        private const int PartialPacketTimeoutMs = 1000;

        private readonly byte[] _buffer = new byte[HeaderLength + MaxPayloadLength];
        private readonly Stopwatch _sinceLastByte = new Stopwatch();
        private int _received;
        private int _expected;

        #region Responses

        public event BLE.Responses.System.GetConnectionsEventHandler BLEResponseSystemGetConnections;
        public event BLE.Responses.Connection.DisconnectEventHandler BLEResponseConnectionDisconnect;
        public event BLE.Responses.Connection.GetRssiEventHandler BLEResponseConnectionGetRssi;
        public event BLE.Responses.ATTClient.ReadByGroupTypeEventHandler BLEResponseATTClientReadByGroupType;
        public event BLE.Responses.ATTClient.FindInformationEventHandler BLEResponseATTClientFindInformation;
        public event BLE.Responses.ATTClient.ReadByHandleEventHandler BLEResponseATTClientReadByHandle;
        public event BLE.Responses.ATTClient.AttributeWriteEventHandler BLEResponseATTClientAttributeWrite;
        public event BLE.Responses.GAP.DiscoverEventHandler BLEResponseGAPDiscover;
        public event BLE.Responses.GAP.ConnectDirectEventHandler BLEResponseGAPConnectDirect;
        public event BLE.Responses.GAP.EndProcedureEventHandler BLEResponseGAPEndProcedure;
        public event BLE.Responses.GAP.SetScanParametersEventHandler BLEResponseGAPSetScanParameters;

        #endregion

        #region Events

        public event BLE.Events.System.BootEventHandler BLEEventSystemBoot;
        public event BLE.Events.System.ProtocolErrorEventHandler BLEEventSystemProtocolError;
        public event BLE.Events.Connection.StatusEventHandler BLEEventConnectionStatus;
        public event BLE.Events.Connection.DisconnectedEventHandler BLEEventConnectionDisconnected;
        public event BLE.Events.ATTClient.ProcedureCompletedEventHandler BLEEventATTClientProcedureCompleted;
        public event BLE.Events.ATTClient.GroupFoundEventHandler BLEEventATTClientGroupFound;
        public event BLE.Events.ATTClient.FindInformationFoundEventHandler BLEEventATTClientFindInformationFound;
        public event BLE.Events.ATTClient.AttributeValueEventHandler BLEEventATTClientAttributeValue;
        public event BLE.Events.GAP.ScanResponseEventHandler BLEEventGAPScanResponse;

        #endregion

        #region Commands

        /// <summary>system_get_connections (class 0, id 6), no parameters.</summary>
        public byte[] BLECommandSystemGetConnections()
        {
            return Command(0, 6, new PacketWriter());
        }

        /// <summary>connection_disconnect (class 3, id 0).</summary>
        public byte[] BLECommandConnectionDisconnect(byte connection)
        {
            return Command(3, 0, new PacketWriter().U8(connection));
        }

        /// <summary>connection_get_rssi (class 3, id 1).</summary>
        public byte[] BLECommandConnectionGetRssi(byte connection)
        {
            return Command(3, 1, new PacketWriter().U8(connection));
        }

        /// <summary>attclient_read_by_group_type (class 4, id 1); uuid is little-endian.</summary>
        public byte[] BLECommandATTClientReadByGroupType(byte connection, ushort start, ushort end, byte[] uuid)
        {
            return Command(4, 1, new PacketWriter().U8(connection).U16(start).U16(end).Array(uuid));
        }

        /// <summary>attclient_find_information (class 4, id 3).</summary>
        public byte[] BLECommandATTClientFindInformation(byte connection, ushort start, ushort end)
        {
            return Command(4, 3, new PacketWriter().U8(connection).U16(start).U16(end));
        }

        /// <summary>attclient_read_by_handle (class 4, id 4).</summary>
        public byte[] BLECommandATTClientReadByHandle(byte connection, ushort chrhandle)
        {
            return Command(4, 4, new PacketWriter().U8(connection).U16(chrhandle));
        }

        /// <summary>attclient_attribute_write (class 4, id 5).</summary>
        public byte[] BLECommandATTClientAttributeWrite(byte connection, ushort atthandle, byte[] data)
        {
            return Command(4, 5, new PacketWriter().U8(connection).U16(atthandle).Array(data));
        }

        /// <summary>gap_discover (class 6, id 2); mode 0 limited, 1 generic, 2 observation.</summary>
        public byte[] BLECommandGAPDiscover(byte mode)
        {
            return Command(6, 2, new PacketWriter().U8(mode));
        }

        /// <summary>
        /// gap_connect_direct (class 6, id 3). Intervals in 1.25 ms units, timeout in 10 ms units,
        /// latency in connection events.
        /// </summary>
        public byte[] BLECommandGAPConnectDirect(byte[] address, byte addr_type, ushort conn_interval_min, ushort conn_interval_max, ushort timeout, ushort latency)
        {
            return Command(6, 3, new PacketWriter().Address(address).U8(addr_type).U16(conn_interval_min).U16(conn_interval_max).U16(timeout).U16(latency));
        }

        /// <summary>gap_end_procedure (class 6, id 4), no parameters.</summary>
        public byte[] BLECommandGAPEndProcedure()
        {
            return Command(6, 4, new PacketWriter());
        }

        /// <summary>
        /// gap_set_scan_parameters (class 6, id 7). Interval and window in 625 us units; active 1
        /// sends scan requests, 0 scans passively.
        /// </summary>
        public byte[] BLECommandGAPSetScanParameters(ushort scan_interval, ushort scan_window, byte active)
        {
            return Command(6, 7, new PacketWriter().U16(scan_interval).U16(scan_window).U8(active));
        }

        #endregion

        #region Sending and parsing

        /// <summary>
        /// Writes a whole command packet to the dongle's port. Errors of the port (closed, removed
        /// device) reach the caller.
        /// </summary>
        public void SendCommand(SerialPort port, byte[] cmd)
        {
            port.Write(cmd, 0, cmd.Length);
        }

        /// <summary>
        /// Takes one byte read from the dongle. When it completes a packet, the packet's response
        /// or event callback runs on the calling thread before Parse returns. Returns 0 when the
        /// byte was taken, 1 when it was dropped because it cannot start a packet.
        /// </summary>
        public int Parse(byte ch)
        {
            if (_received > 0 && _sinceLastByte.ElapsedMilliseconds > PartialPacketTimeoutMs)
            {
                _received = 0;
            }
            _sinceLastByte.Restart();

            // A packet starts with a header byte whose technology bits are 0 (Bluetooth Smart).
            if (_received == 0 && (ch & 0x78) != 0)
            {
                return 1;
            }

            _buffer[_received++] = ch;
            if (_received == 2)
            {
                _expected = HeaderLength + (((_buffer[0] & 0x07) << 8) | _buffer[1]);
            }
            if (_received < HeaderLength || _received < _expected)
            {
                return 0;
            }

            // The parser is ready for the next packet before any callback runs, so a callback that
            // throws leaves it in a clean state.
            bool isEvent = (_buffer[0] & 0x80) != 0;
            byte classId = _buffer[2];
            byte messageId = _buffer[3];
            var payload = new PacketReader(_buffer, HeaderLength, _expected - HeaderLength);
            _received = 0;

            Action raise = isEvent ? DecodeEvent(classId, messageId, payload) : DecodeResponse(classId, messageId, payload);
            if (raise != null && !payload.Overrun)
            {
                raise();
            }
            return 0;
        }

        /// <summary>
        /// Reads the payload of a response into its event args and returns the call that raises
        /// it, or null for a response this library does not handle.
        /// </summary>
        private Action DecodeResponse(byte classId, byte messageId, PacketReader p)
        {
            switch ((classId << 8) | messageId)
            {
                case 0x0006:
                {
                    var e = new BLE.Responses.System.GetConnectionsEventArgs(p.U8());
                    return () => BLEResponseSystemGetConnections?.Invoke(this, e);
                }
                case 0x0300:
                {
                    var e = new BLE.Responses.Connection.DisconnectEventArgs(p.U8(), p.U16());
                    return () => BLEResponseConnectionDisconnect?.Invoke(this, e);
                }
                case 0x0301:
                {
                    var e = new BLE.Responses.Connection.GetRssiEventArgs(p.U8(), p.I8());
                    return () => BLEResponseConnectionGetRssi?.Invoke(this, e);
                }
                case 0x0401:
                {
                    var e = new BLE.Responses.ATTClient.ReadByGroupTypeEventArgs(p.U8(), p.U16());
                    return () => BLEResponseATTClientReadByGroupType?.Invoke(this, e);
                }
                case 0x0403:
                {
                    var e = new BLE.Responses.ATTClient.FindInformationEventArgs(p.U8(), p.U16());
                    return () => BLEResponseATTClientFindInformation?.Invoke(this, e);
                }
                case 0x0404:
                {
                    var e = new BLE.Responses.ATTClient.ReadByHandleEventArgs(p.U8(), p.U16());
                    return () => BLEResponseATTClientReadByHandle?.Invoke(this, e);
                }
                case 0x0405:
                {
                    var e = new BLE.Responses.ATTClient.AttributeWriteEventArgs(p.U8(), p.U16());
                    return () => BLEResponseATTClientAttributeWrite?.Invoke(this, e);
                }
                case 0x0602:
                {
                    var e = new BLE.Responses.GAP.DiscoverEventArgs(p.U16());
                    return () => BLEResponseGAPDiscover?.Invoke(this, e);
                }
                case 0x0603:
                {
                    var e = new BLE.Responses.GAP.ConnectDirectEventArgs(p.U16(), p.U8());
                    return () => BLEResponseGAPConnectDirect?.Invoke(this, e);
                }
                case 0x0604:
                {
                    var e = new BLE.Responses.GAP.EndProcedureEventArgs(p.U16());
                    return () => BLEResponseGAPEndProcedure?.Invoke(this, e);
                }
                case 0x0607:
                {
                    var e = new BLE.Responses.GAP.SetScanParametersEventArgs(p.U16());
                    return () => BLEResponseGAPSetScanParameters?.Invoke(this, e);
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads the payload of an event into its event args and returns the call that raises it,
        /// or null for an event this library does not handle.
        /// </summary>
        private Action DecodeEvent(byte classId, byte messageId, PacketReader p)
        {
            switch ((classId << 8) | messageId)
            {
                case 0x0000:
                {
                    var e = new BLE.Events.System.BootEventArgs(p.U16(), p.U16(), p.U16(), p.U16(), p.U16(), p.U8(), p.U8());
                    return () => BLEEventSystemBoot?.Invoke(this, e);
                }
                case 0x0006:
                {
                    var e = new BLE.Events.System.ProtocolErrorEventArgs(p.U16());
                    return () => BLEEventSystemProtocolError?.Invoke(this, e);
                }
                case 0x0300:
                {
                    var e = new BLE.Events.Connection.StatusEventArgs(p.U8(), p.U8(), p.Address(), p.U8(), p.U16(), p.U16(), p.U16(), p.U8());
                    return () => BLEEventConnectionStatus?.Invoke(this, e);
                }
                case 0x0304:
                {
                    var e = new BLE.Events.Connection.DisconnectedEventArgs(p.U8(), p.U16());
                    return () => BLEEventConnectionDisconnected?.Invoke(this, e);
                }
                case 0x0401:
                {
                    var e = new BLE.Events.ATTClient.ProcedureCompletedEventArgs(p.U8(), p.U16(), p.U16());
                    return () => BLEEventATTClientProcedureCompleted?.Invoke(this, e);
                }
                case 0x0402:
                {
                    var e = new BLE.Events.ATTClient.GroupFoundEventArgs(p.U8(), p.U16(), p.U16(), p.Array());
                    return () => BLEEventATTClientGroupFound?.Invoke(this, e);
                }
                case 0x0404:
                {
                    var e = new BLE.Events.ATTClient.FindInformationFoundEventArgs(p.U8(), p.U16(), p.Array());
                    return () => BLEEventATTClientFindInformationFound?.Invoke(this, e);
                }
                case 0x0405:
                {
                    var e = new BLE.Events.ATTClient.AttributeValueEventArgs(p.U8(), p.U16(), p.U8(), p.Array());
                    return () => BLEEventATTClientAttributeValue?.Invoke(this, e);
                }
                case 0x0600:
                {
                    var e = new BLE.Events.GAP.ScanResponseEventArgs(p.I8(), p.U8(), p.Address(), p.U8(), p.U8(), p.Array());
                    return () => BLEEventGAPScanResponse?.Invoke(this, e);
                }
                default:
                    return null;
            }
        }

        private static byte[] Command(byte classId, byte commandId, PacketWriter payload)
        {
            byte[] body = payload.ToArray();
            if (body.Length > MaxPayloadLength)
            {
                throw new ArgumentException("BGAPI payload too long");
            }
            var packet = new byte[HeaderLength + body.Length];
            packet[0] = (byte)(body.Length >> 8);
            packet[1] = (byte)body.Length;
            packet[2] = classId;
            packet[3] = commandId;
            Buffer.BlockCopy(body, 0, packet, HeaderLength, body.Length);
            return packet;
        }

        #endregion

        #region Packet helpers

        /// <summary>
        /// Appends little-endian BGAPI fields to a payload.
        /// </summary>
        private sealed class PacketWriter
        {
            private readonly List<byte> _bytes = new List<byte>();

            public PacketWriter U8(byte value)
            {
                _bytes.Add(value);
                return this;
            }

            public PacketWriter U16(ushort value)
            {
                _bytes.Add((byte)value);
                _bytes.Add((byte)(value >> 8));
                return this;
            }

            /// <summary>uint8array: a length byte, then the bytes (null is sent as empty).</summary>
            public PacketWriter Array(byte[] value)
            {
                value = value ?? new byte[0];
                if (value.Length > 255)
                {
                    throw new ArgumentException("A BGAPI uint8array holds at most 255 bytes");
                }
                _bytes.Add((byte)value.Length);
                _bytes.AddRange(value);
                return this;
            }

            /// <summary>bd_addr: exactly 6 bytes, least significant first.</summary>
            public PacketWriter Address(byte[] value)
            {
                if (value == null || value.Length != 6)
                {
                    throw new ArgumentException("A Bluetooth address has 6 bytes");
                }
                _bytes.AddRange(value);
                return this;
            }

            public byte[] ToArray()
            {
                return _bytes.ToArray();
            }
        }

        /// <summary>
        /// Reads little-endian BGAPI fields from a payload. Reading past the end gives zeros and
        /// sets Overrun, so a short packet is recognised and skipped instead of throwing.
        /// </summary>
        private sealed class PacketReader
        {
            private readonly byte[] _payload;
            private int _position;

            public PacketReader(byte[] buffer, int offset, int length)
            {
                _payload = new byte[length];
                Buffer.BlockCopy(buffer, offset, _payload, 0, length);
            }

            public bool Overrun { get; private set; }

            public byte U8()
            {
                if (_position >= _payload.Length)
                {
                    Overrun = true;
                    return 0;
                }
                return _payload[_position++];
            }

            public sbyte I8()
            {
                return unchecked((sbyte)U8());
            }

            public ushort U16()
            {
                int low = U8();
                int high = U8();
                return (ushort)(low | (high << 8));
            }

            public byte[] Address()
            {
                return Bytes(6);
            }

            public byte[] Array()
            {
                return Bytes(U8());
            }

            private byte[] Bytes(int count)
            {
                if (_position + count > _payload.Length)
                {
                    Overrun = true;
                    _position = _payload.Length;
                    return new byte[count];
                }
                var bytes = new byte[count];
                Buffer.BlockCopy(_payload, _position, bytes, 0, count);
                _position += count;
                return bytes;
            }
        }

        #endregion
    }
}
