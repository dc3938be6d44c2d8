using System;

namespace TlcConnectorApi
{
    /// <summary>
    /// Base of every error the service raises on purpose; its message tells what went wrong.
    /// </summary>
    public class DallavelException : Exception
    {
        /// <summary>
        /// The parameterless form gives a generic message; the subclasses pass their own text
        /// through the other constructor.
        /// </summary>
        public DallavelException() : base("The TLC Connector could not complete the operation")
        {
        }

        public DallavelException(string message) : base(message)
        {
        }
    }

    public class DeviceNotConnectedException : DallavelException
    {
        public DeviceNotConnectedException() : base("The device is not connected")
        {
        }
    }

    public class DeviceCommunicationException : DallavelException
    {
        public DeviceCommunicationException() : base("Communication with the device failed")
        {
        }
    }

    /// <summary>
    /// The Bluetooth failures derive directly from DallavelException, not from
    /// DeviceCommunicationException, so a catch of that type does not catch them.
    /// </summary>
    public class DeviceCommunicationBleBusyException : DallavelException
    {
        public DeviceCommunicationBleBusyException() : base("The Bluetooth dongle is busy")
        {
        }
    }

    public class DeviceCommunicationBleConnectionException : DallavelException
    {
        public DeviceCommunicationBleConnectionException() : base("The Bluetooth device could not be connected")
        {
        }
    }

    public class DeviceCommunicationBleUnreachableException : DallavelException
    {
        public DeviceCommunicationBleUnreachableException() : base("The Bluetooth device is unreachable")
        {
        }
    }

    /// <summary>
    /// The timeout, protocol and format errors also derive directly from DallavelException, not
    /// from a shared communication type.
    /// </summary>
    public class InstrumentCommunicationTimeoutException : DallavelException
    {
        public InstrumentCommunicationTimeoutException() : base("The instrument did not answer in time")
        {
        }
    }

    /// <summary>
    /// The instrument answered with an error code such as ERR5.
    /// </summary>
    public class InstrumentCommunicationProtocolException : DallavelException
    {
        public InstrumentCommunicationProtocolException(string error) : base($"The instrument answered with error {error}")
        {
            // The code is kept exactly as the instrument sent it, so callers can compare it
            // without parsing the message.
            Error = error;
        }

        public string Error { get; }
    }

    public class InstrumentBadResponseFormatException : DallavelException
    {
        public InstrumentBadResponseFormatException() : base("The instrument's answer has a bad format")
        {
        }
    }

    public class InstrumentNotConnectedException : DallavelException
    {
        public InstrumentNotConnectedException() : base("The instrument is not connected")
        {
        }
    }

    public class InstrumentNotFound : DallavelException
    {
        public InstrumentNotFound() : base("The instrument was not found")
        {
        }
    }

    public class InvalidSerialNumber : DallavelException
    {
        public InvalidSerialNumber() : base("The instrument's serial number is not valid")
        {
        }
    }

    public class ReferenceNotFound : DallavelException
    {
        public ReferenceNotFound() : base("The instrument's model reference is not known")
        {
        }
    }

    public class CommandNotFoundException : DallavelException
    {
        public CommandNotFoundException() : base("The command is not known")
        {
        }
    }

    public class ChannelAlreadyInUseException : DallavelException
    {
        public ChannelAlreadyInUseException() : base("The channel is already used by another instrument")
        {
        }
    }

    public class NoVirtualComDefinedException : DallavelException
    {
        /// <summary>
        /// instrument may be null. The message then ends with an empty serial number instead of
        /// throwing.
        /// </summary>
        public NoVirtualComDefinedException(IInstrumentTlc instrument) : base($"No virtual COM port is defined for instrument {instrument?.SerialNumber}")
        {
        }
    }
}
