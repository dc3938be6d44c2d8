/*
 * Wraps the vspdctl.dll API that creates, deletes and configures virtual serial port pairs, and
 * reads each port's status back into plain managed objects. Each public method calls one private
 * P/Invoke entry point; the string-taking ones pass names as ANSI through a StringBuilder or
 * AsAny. QueryBus requests go through unmanaged buffers: it builds a small request block, retries
 * with doubled output buffers while the driver reports the buffer is too small, then reads fields
 * at offsets taken from the private layout classes. The parameterless QueryBus lists port names
 * first and then runs the single-port query for each name.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Eltima.VirtualSerialPort.Control
{
    /// <summary>
    /// Line settings copied byte by byte from the driver record's line-control block by QueryBus.
    /// </summary>
    public class LineControl
    {
        public int stopBits;
        public int parity;
        public int wordLength;
    }

    /// <summary>
    /// Wiring bytes, each read into or written out of one byte of the driver's wiring block;
    /// SetWiring truncates each value to a byte.
    /// </summary>
    public class Wiring
    {
        public int DTR;
        public int RTS;
        public int OUT1;
        public int OUT2;
    }

    /// <summary>
    /// Flags that QueryBus decodes from the driver's state bit mask.
    /// </summary>
    public class State
    {
        public bool Opened;
        public bool StrictBaudrate;
        public bool Break;
    }

    /// <summary>
    /// Flow-control values read as 32-bit integers from the driver's handflow block.
    /// </summary>
    public class HandFlow
    {
        public int controlHandShake;
        public int flowReplace;
        public uint XonLimit;
        public uint XoffLimit;
    }

    /// <summary>
    /// One access-list entry: a UTF-16 mask string and an integer state, laid out in unmanaged
    /// memory as a _PROGRAM_ACCESS record.
    /// </summary>
    public class ProgramAccess
    {
        public int AccessState;
        public string Mask;
    }

    /// <summary>
    /// Snapshot of one port assembled by QueryBus; later changes to the port are not reflected in
    /// it.
    /// </summary>
    public class VspdInfo
    {
        /// <summary>
        /// Set to the name passed to QueryBus, not read from the driver record.
        /// </summary>
        public string name;
        /// <summary>
        /// Null when the driver record gives a zero offset for the application path.
        /// </summary>
        public string applicationName;
        public uint ConnectedInstance;
        public uint TxCount;
        public uint RxCount;
        public uint baudrate;
        public LineControl lineControl;
        public Wiring wiring;
        public State state;
        public HandFlow handFlow;
        public List<ProgramAccess> accessList;
    }
    
    /// <summary>
    /// Instance methods share no state, so a single object can be used for every call; every native
    /// call goes to vspdctl.dll with the StdCall convention.
    /// </summary>
    public class VirtualSerialPortDriver
    {

        /// <summary>
        /// AsAny lets the string arguments pass as ANSI strings (a StringBuilder there crashes Mono).
        /// </summary>
        [DllImport("vspdctl.dll", EntryPoint = "CreatePair",
            CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern private bool _CreatePair([In, MarshalAs(UnmanagedType.AsAny)] object port1, [In, MarshalAs(UnmanagedType.AsAny)] object port2);

        /// <summary>
        /// CharSet.Ansi makes the StringBuilder marshal as an ANSI string, and SetLastError lets
        /// Marshal.GetLastWin32Error read the driver's error code afterwards.
        /// </summary>
        [DllImport("vspdctl.dll", EntryPoint = "DeletePair",
            CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern private bool _DeletePair(StringBuilder port);


        /// <summary>
        /// Takes no port name, so it needs no CharSet.
        /// </summary>
        [DllImport("vspdctl.dll", EntryPoint = "DeleteAll",
            CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern private bool _DeleteAll();


        [DllImport("vspdctl.dll", EntryPoint = "SetStrictBaudrate",
            CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern private bool _SetStrictBaudrate(StringBuilder port, bool SetStrictBaudrate);


        [DllImport("vspdctl.dll", EntryPoint = "SetBreak",
            CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern private bool _SetBreak(StringBuilder port, bool setBreak);


        /// <summary>
        /// The buffer holds the _PROGRAM_ACCESS records end to end, with no count prefix;
        /// SetAccessList passes the total byte size.
        /// </summary>
        [DllImport("vspdctl.dll", EntryPoint = "SetAccessList",
            CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern private bool _SetAccessList(StringBuilder port, IntPtr inBuffer, Int32 sizeInBuffer);


        [DllImport("vspdctl.dll", EntryPoint = "SetWiring",
            CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern private bool _SetWiring(StringBuilder port, IntPtr inBuffer, Int32 sizeInBuffer);



        /// <summary>
        /// QueryBus relies on this returning false and setting last error 122 when the output
        /// buffer is too small, so the caller can retry with a larger one.
        /// </summary>
        [DllImport("vspdctl.dll", EntryPoint = "QueryBus",
            CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern private bool _QueryBus(IntPtr inBuffer, uint sizeInBuffer, IntPtr OutBuffer, uint sizeOutBuffer);

        /// <summary>
        /// The last-error code is read straight after the native call, before anything else can
        /// overwrite it.
        /// </summary>
        public bool CreatePair(string Port1, string Port2)
        {
            bool status = _CreatePair(Port1, Port2);
            int res = Marshal.GetLastWin32Error();
            // Pauses 500 ms before returning, so every pair creation takes at least half a second;
            // DeletePair does the same.
            Thread.Sleep(500);
            return status;
        }

        public bool DeletePair(string Port)
        {
            bool status = _DeletePair(new StringBuilder(Port));
            Thread.Sleep(500);
            return status;
        }

        /// <summary>
        /// Returns the driver's result directly, with no delay.
        /// </summary>
        public bool DeleteAll()
        {
            return _DeleteAll();
        }

        /// <summary>
        /// Port becomes a StringBuilder only to match the extern signature; the text is passed
        /// unchanged.
        /// </summary>
        public bool SetStrictBaudrate(string Port, bool SetStrictBaudrate)
        {
            return _SetStrictBaudrate(new StringBuilder(Port), SetStrictBaudrate);
        }

        public bool SetBreak(string Port, bool bBreak)
        {
            return _SetBreak(new StringBuilder(Port), bBreak);
        }
        
        /// <summary>
        /// Returns null when the driver fails with any error other than a too-small buffer;
        /// otherwise every field of the result is filled in, including empty lists.
        /// </summary>
        public VspdInfo QueryBus(string port)
        {
            VspdInfo vspdInfo = new VspdInfo();

            IntPtr inBuf;
            // The starting size; on each too-small failure it doubles, so the tries use 1024,
            // 2048, 4096 bytes and so on until the data fits.
            UInt32 bufSize = 1024;

            // The 264-byte request is an 8-byte header followed by 256 bytes for the UTF-16 port
            // name and its 2-byte terminator.
            IntPtr inData = Marshal.AllocHGlobal(264);
            Marshal.WriteInt32(inData, 0, 264); //NextOffset
            // The header's second int selects the query kind; the parameterless QueryBus sends 1
            // instead to request all ports.
            Marshal.WriteInt32(inData, 4, 2); // Type: query by name

            // The name is UTF-16 bytes starting at offset 8, e.g. "COM5" gives 8 bytes at offsets
            // 8–15.
            byte[] ports = Encoding.Unicode.GetBytes(port);
            Marshal.Copy(ports, 0, (IntPtr)((UInt64)inData + (UInt64)8), ports.Length);
            // Writes the 16-bit zero terminator right after the name; for "COM5" that is offset
            // 16.
            Marshal.WriteInt16(inData, 8 + ports.Length, 0);

            inBuf = Marshal.AllocHGlobal((int)bufSize);

            // The request block stays allocated across retries; only the output buffer is freed
            // and reallocated each time.
            while (!_QueryBus(inData, 264, inBuf, bufSize))
            {
                if (Marshal.GetLastWin32Error() != 122) // ERROR_INSUFFICIENT_BUFFER
                {
                    Marshal.FreeHGlobal(inBuf);
                    Marshal.FreeHGlobal(inData);
                    return null;
                }
                else
                {
                    Marshal.FreeHGlobal(inBuf);
                    bufSize *= 2;
                    inBuf = Marshal.AllocHGlobal((int)bufSize);
                }
            }
            // The request block is no longer needed once the driver has filled the output buffer.
            Marshal.FreeHGlobal(inData);

            Int32 ok = 0;

            IntPtr outData = inBuf;

            ok = Marshal.ReadInt32(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "NameOffset").ToInt32());
            vspdInfo.name = port;

            // Application holds an offset from the start of the record, not a pointer; the string
            // is read at record start plus that offset.
            ok = Marshal.ReadInt32(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "Application").ToInt32());
            if (ok != 0)
            {
                vspdInfo.applicationName = Marshal.PtrToStringAuto((IntPtr)((UInt64)outData + (UInt64)ok));
            }
            // Each field is located with Marshal.OffsetOf on the private layout classes, so
            // changing their field order moves every read.
            vspdInfo.RxCount = (uint)Marshal.ReadInt32(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "RxCount").ToInt32());
            vspdInfo.TxCount = (uint)Marshal.ReadInt32(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "TxCount").ToInt32());
            vspdInfo.ConnectedInstance = (uint)Marshal.ReadInt32(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "ConnectedInstance").ToInt32());
            vspdInfo.baudrate = (uint)Marshal.ReadInt32(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "Baudrate").ToInt32());

            vspdInfo.lineControl = new LineControl();
            // Nested blocks are read at the outer field's offset plus the inner field's offset
            // within its own layout class.
            vspdInfo.lineControl.stopBits = Marshal.ReadByte(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "LineControl").ToInt32() + Marshal.OffsetOf(typeof(_SERIAL_LINE_CONTROL), "StopBits").ToInt32());
            vspdInfo.lineControl.parity = Marshal.ReadByte(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "LineControl").ToInt32() + Marshal.OffsetOf(typeof(_SERIAL_LINE_CONTROL), "Parity").ToInt32());
            vspdInfo.lineControl.wordLength = Marshal.ReadByte(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "LineControl").ToInt32() + Marshal.OffsetOf(typeof(_SERIAL_LINE_CONTROL), "WordLength").ToInt32());

            vspdInfo.wiring = new Wiring();
            vspdInfo.wiring.DTR = Marshal.ReadByte(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "Wiring").ToInt32() + Marshal.OffsetOf(typeof(_VSERIAL_WIRING), "DTR").ToInt32());
            vspdInfo.wiring.RTS = Marshal.ReadByte(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "Wiring").ToInt32() + Marshal.OffsetOf(typeof(_VSERIAL_WIRING), "RTS").ToInt32());
            vspdInfo.wiring.OUT1 = Marshal.ReadByte(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "Wiring").ToInt32() + Marshal.OffsetOf(typeof(_VSERIAL_WIRING), "OUT1").ToInt32());
            vspdInfo.wiring.OUT2 = Marshal.ReadByte(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "Wiring").ToInt32() + Marshal.OffsetOf(typeof(_VSERIAL_WIRING), "OUT2").ToInt32());

            vspdInfo.handFlow = new HandFlow();
            vspdInfo.handFlow.controlHandShake = Marshal.ReadInt32(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "HandFlow").ToInt32() + Marshal.OffsetOf(typeof(_SERIAL_HANDFLOW), "ControlHandShake").ToInt32());
            vspdInfo.handFlow.flowReplace = Marshal.ReadInt32(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "HandFlow").ToInt32() + Marshal.OffsetOf(typeof(_SERIAL_HANDFLOW), "FlowReplace").ToInt32());
            vspdInfo.handFlow.XoffLimit = (uint)Marshal.ReadInt32(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "HandFlow").ToInt32() + Marshal.OffsetOf(typeof(_SERIAL_HANDFLOW), "XoffLimit").ToInt32());
            vspdInfo.handFlow.XonLimit = (uint)Marshal.ReadInt32(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "HandFlow").ToInt32() + Marshal.OffsetOf(typeof(_SERIAL_HANDFLOW), "XonLimit").ToInt32());

            vspdInfo.state = new State();
            // State is a bit mask decoded below: for example a value of 5 sets Opened and Break
            // and leaves StrictBaudrate false.
            uint state = (uint)Marshal.ReadInt32(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "State").ToInt32());
            vspdInfo.state.Opened = (((state & 1u) == 1u) ? true : false);
            vspdInfo.state.StrictBaudrate = (((state & 2u) == 2u) ? true : false);
            vspdInfo.state.Break = (((state & 4u) == 4u) ? true : false);

            vspdInfo.accessList = new List<ProgramAccess>();
            // The access list begins with a 32-bit entry count, and the entries follow it 4 bytes
            // later.
            Int32 count = Marshal.ReadInt32(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "AccessList").ToInt32());
            for (Int32 i = 0; i < count; ++i)
            {
                ProgramAccess progAccess = new ProgramAccess();
                // Entry i starts at the AccessList offset + 4 + i × SizeOf(_PROGRAM_ACCESS); the
                // field offset is added on top of that.
                progAccess.AccessState = (int)Marshal.ReadInt32(outData, Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "AccessList").ToInt32() + 4 + Marshal.OffsetOf(typeof(_PROGRAM_ACCESS), "AccessState").ToInt32() + Marshal.SizeOf(typeof(_PROGRAM_ACCESS)) * i);
                // The mask is read in place as a null-terminated string from its slot inside entry
                // i.
                progAccess.Mask = Marshal.PtrToStringAuto((IntPtr)((UInt64)outData + (UInt64)Marshal.OffsetOf(typeof(_PORT_INFORMATION_EX), "AccessList").ToInt32() + 4 + (UInt64)(Marshal.OffsetOf(typeof(_PROGRAM_ACCESS), "Mask").ToInt32()) + (UInt64)Marshal.SizeOf(typeof(_PROGRAM_ACCESS)) * (UInt64)i));
                vspdInfo.accessList.Add(progAccess);
            }

            // Everything needed has been copied into managed objects, so the driver's buffer can
            // be released.
            Marshal.FreeHGlobal(inBuf);
            return vspdInfo;
        }
        
        /// <summary>
        /// Returns null if the listing query fails; ports whose single-port query returns null are
        /// left out of the list.
        /// </summary>
        public List<VspdInfo> QueryBus()
        {
            List<VspdInfo> allVspdInfo = new List<VspdInfo>();

            IntPtr inBuf;
            UInt32 bufSize = 1024;

            // The request is only the 8-byte header with query type 1, so no name follows it.
            IntPtr inData = Marshal.AllocHGlobal(8);
            Marshal.WriteInt32(inData, 0, 8); //NextOffset
            Marshal.WriteInt32(inData, 4, 1); // Type: query all

            inBuf = Marshal.AllocHGlobal((int)bufSize);

            // Uses the same doubling retry as the single-port query.
            while (!_QueryBus(inData, 8, inBuf, bufSize))
            {
                if (Marshal.GetLastWin32Error() != 122) // ERROR_INSUFFICIENT_BUFFER
                {
                    Marshal.FreeHGlobal(inBuf);
                    Marshal.FreeHGlobal(inData);
                    return null;
                }
                else
                {
                    Marshal.FreeHGlobal(inBuf);
                    bufSize *= 2;
                    inBuf = Marshal.AllocHGlobal((int)bufSize);
                }
            }
            Marshal.FreeHGlobal(inData);

            Int32 next = 0;
            Int32 ptr = 0;

            IntPtr outData = inBuf;

            // Records are chained: each begins with the distance in bytes to the next one, and the
            // loop runs while that distance is nonzero.
            next = Marshal.ReadInt32(outData, 0);
            while (next != 0)
            {
                // The record's second int is the offset of its port name relative to that record's
                // start; zero means the record has no name.
                ptr = Marshal.ReadInt32(outData, 4);

                if (ptr != 0)
                {
                    string port = Marshal.PtrToStringAuto((IntPtr)((UInt64)outData + (UInt64)ptr));

                    // Runs a full single-port query for each name, so listing N ports makes N + 1
                    // driver queries, and each one allocates its own buffers.
                    VspdInfo info = QueryBus(port);
                    if(info != null)
                    {
                        allVspdInfo.Add(info);
                    }
                }
                
                // Moves to the next record by adding its NextOffset to the current record's
                // address, not to the buffer start.
                outData = (IntPtr)((UInt64)outData + (UInt64)next);
                next = Marshal.ReadInt32(outData, 0);
            }

            Marshal.FreeHGlobal(inBuf);
            return allVspdInfo;
        }

        /// <summary>
        /// The four wiring values are packed as single bytes into a _VSERIAL_WIRING-sized block,
        /// which is freed right after the driver call.
        /// </summary>
        public bool SetWiring(string Port, Wiring wr)
        {
            //Check
            if(Port == null || Port == "" || wr == null)
            {
                // Invalid arguments are rejected before any memory is allocated or the driver is
                // called.
                return false;
            }

            //Memory allocation
            int size = Marshal.SizeOf(new _VSERIAL_WIRING());
            // The block's size comes from the layout class, so it matches the offsets used for the
            // writes below.
            IntPtr inData = Marshal.AllocHGlobal(size);

            //Copy data
            Marshal.WriteByte(inData, (int)Marshal.OffsetOf(typeof(_VSERIAL_WIRING), "DTR").ToInt32(), (byte)wr.DTR);
            // Each int is cast to byte, keeping only its low 8 bits: 1 stays 1, 256 becomes 0.
            Marshal.WriteByte(inData, (int)Marshal.OffsetOf(typeof(_VSERIAL_WIRING), "RTS").ToInt32(), (byte)wr.RTS);
            Marshal.WriteByte(inData, (int)Marshal.OffsetOf(typeof(_VSERIAL_WIRING), "OUT1").ToInt32(), (byte)wr.OUT1);
            Marshal.WriteByte(inData, (int)Marshal.OffsetOf(typeof(_VSERIAL_WIRING), "OUT2").ToInt32(), (byte)wr.OUT2);

            // The result is stored so the unmanaged block can be freed before returning.
            bool result = _SetWiring(new StringBuilder(Port), inData, size);
            Marshal.FreeHGlobal(inData);
            return result;
        }

        /// <summary>
        /// An empty list is treated as invalid input and returns false, so this method cannot send
        /// a list with zero entries.
        /// </summary>
        public bool SetAccessList(string Port, List<ProgramAccess> accessList)
        {
            //Check
            if (Port == null || Port == "" || accessList == null || accessList.Count == 0)
            {
                return false;
            }

            //Memory allocation
            Int32 size = Marshal.SizeOf(new _PROGRAM_ACCESS()) * accessList.Count;
            // Records are laid end to end with no count prefix, e.g. three entries take 3 ×
            // SizeOf(_PROGRAM_ACCESS) bytes.
            IntPtr inBuffer = Marshal.AllocHGlobal(size);

            for (Int32 i = 0; i < accessList.Count; ++i)
            {
                // AccessState goes at its declared offset within record i, which starts at i ×
                // SizeOf(_PROGRAM_ACCESS).
                Marshal.WriteInt32(inBuffer, (int)Marshal.OffsetOf(typeof(_PROGRAM_ACCESS), "AccessState").ToInt32() + (int)(Marshal.SizeOf(typeof(_PROGRAM_ACCESS)) * i), accessList[i].AccessState);

                // Mask is the first field of the layout, so its UTF-16 bytes are copied to the
                // very start of record i.
                byte[] data = Encoding.Unicode.GetBytes(accessList[i].Mask);
                Marshal.Copy(data, 0, (IntPtr)((UInt64)inBuffer + (UInt64)(Marshal.SizeOf(typeof(_PROGRAM_ACCESS)) * i)), data.Length);
                // A 16-bit zero right after the mask bytes ends the string inside the record.
                Marshal.WriteInt16(inBuffer, (int)(Marshal.SizeOf(typeof(_PROGRAM_ACCESS)) * i) + (int)data.Length, 0);
            }

            // The unmanaged buffer is freed after the call whatever the driver returns.
            bool result = _SetAccessList(new StringBuilder(Port), inBuffer, size);
            Marshal.FreeHGlobal(inBuffer);
            return result;
        }

        /// <summary>
        /// Layout of one access entry: a fixed 512-character mask field followed by the integer
        /// state; only its offsets and size are used here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class _PROGRAM_ACCESS
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string Mask;
            public int AccessState;
        }

        /// <summary>
        /// The count comes first; entries begin right after its 4 bytes, which is why QueryBus adds
        /// 4 when it reads entries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class _ACCESS_LIST
        {
            public uint Count;

            [MarshalAs(UnmanagedType.AsAny)]
            public _PROGRAM_ACCESS[] list;
        }

        /// <summary>
        /// Flow-control block whose field offsets QueryBus uses to read four 32-bit values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class _SERIAL_HANDFLOW
        {
            public uint ControlHandShake;
            public uint FlowReplace;
            public int XonLimit;
            public int XoffLimit;
        }

        [StructLayout(LayoutKind.Sequential)]
        class _SERIAL_LINE_CONTROL
        {
            public byte StopBits;
            public byte Parity;
            public byte WordLength;
        }

        /// <summary>
        /// Holds only the rate, so the Baudrate field's offset in the port record is where QueryBus
        /// reads the rate.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class _SERIAL_BAUD_RATE
        {
            public uint BaudRate;
        }

        /// <summary>
        /// Four consecutive bytes, matching the single-byte writes in SetWiring and the reads in
        /// QueryBus.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class _VSERIAL_WIRING
        {
            public byte DTR;
            public byte RTS;
            public byte OUT1;
            public byte OUT2;
        }

        /// <summary>
        /// Bit mask holding the open, strict-baudrate and break flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class _VSERIAL_STATE
        {
            public uint state;
        }
        
        /// <summary>
        /// Layout of one port record in the QueryBus output; it is never instantiated and serves
        /// only as the source of field offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class _PORT_INFORMATION_EX
        {
            public UInt32 NextOffset;
            public UInt32 NameOffset; // Symbolic name
            public uint Instance;     // Instance number
            public uint ConnectedInstance;
            public uint Application;  // Path to the file name of the application last used or used right now
            public UInt64 OwnerPid; // Process identifier of the process that created the pair
            public UInt32 TxCount; // Number of bytes sent through the pair
            public UInt32 RxCount; // Number of bytes received through the pair
            public _SERIAL_BAUD_RATE Baudrate; // Transmission rate
            public _SERIAL_LINE_CONTROL LineControl;
            public _VSERIAL_WIRING Wiring; // State of the wiring
            public _SERIAL_HANDFLOW HandFlow; // Flow control parameters
            public _VSERIAL_STATE State;
            public _ACCESS_LIST AccessList; // Access list parameters
        }
    }
}
