using System;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Timers;
using Concept.Model;
using NLog;
using TlcConnectorApi;
using Timer = System.Timers.Timer;

namespace TlcConnector{
/// <summary>
/// Class that inherit from Device for PC connection through USB
/// </summary>
public class DeviceUsb : Device, IDeviceUsb {
	private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

	private SerialPort _comPort;
	private string _data;
    private readonly Timer _dataReceivedTimer;

    public const int DataReceiveTimeoutDelay = 100;

    public DeviceUsb() {
        // One-shot timer: it fires once, DataReceiveTimeoutDelay ms after the last start, unless a
        // CR arrives first.
        _dataReceivedTimer = new Timer(DataReceiveTimeoutDelay) {AutoReset = false};
        _dataReceivedTimer.Elapsed += DataReceivedTimerOnElapsed;
    }

    /// <summary>
    /// Parameterize the current COM port
    /// </summary>
    /// <param name="comIndex">USB port index</param>
    public void Define(int comIndex){
		// Appends the index to the current Name, so calling Define twice appends twice, e.g. "USB"
		// then "USB3" then "USB33".
		Name = $"{Name}{comIndex}";
		PortIndex = comIndex;
	}

	/// <summary>
	/// Usb port aquired by the instrument
	/// </summary>
	public string PortName{
		get { return $"COM{PortIndex}"; }
	}

	/// <summary>
	/// Name of the driver
	/// </summary>
	public override string Label{
		get { return $"USB {PortName}"; }
	}


    /// <summary>
    /// Indicate if the device is connected
    /// </summary>
    public override bool IsConnected {
        // Connection state comes straight from the port, so a closed or never-created port reads
        // as disconnected without any stored flag.
        get { return _comPort?.IsOpen ?? false;
        }
    }

    /// <summary>
	/// USB port index
	/// </summary>
	[ConceptSerialized]
    public int PortIndex { get; private set; }

	/// <summary>
	/// String identification of this component
	/// </summary>
	public override string TypeModelFullName{
		get { return typeof (IDeviceUsb).FullName; }
	}


	/// <summary>
	/// Send an instrument command
	/// </summary>
	/// <param name="command">command to send</param>
	public override void SendCommand(string command)
    {
        if (!IsConnected)
        {
            throw new DeviceNotConnectedException();
        }
        try
        {
            // Commands are terminated with a carriage return.
            _comPort.Write($"{command}\r");
        }
        catch(Exception)
        {
	        // A failed write closes the port before the exception is raised, so the next call sees
	        // the device as disconnected.
	        Disconnect();
	        throw new DeviceCommunicationException();
        }
	}

	/// <summary>
	/// Read an instrument command response
	/// </summary>
	/// <returns>Response read</returns>
	public override string ReadResponse()
	{
        try
        {
            // Blocks until a line ends or ReadTimeout (500 ms) elapses, which surfaces below as
            // the timeout exception.
            string response = _comPort.ReadLine();         
            Logger.Trace($"{LogPrefix} Read response : '{response}'");
            return response;
        }
        catch(InvalidOperationException)
        {
			// The port is no longer usable, so it is closed and the exception is rethrown to the
			// caller.
			Disconnect();
			throw;
        }
		catch(TimeoutException)
        {
            Logger.Warn($"{LogPrefix} Instrument timed out");
		    throw new InstrumentCommunicationTimeoutException();
		}
	}


    /// <summary>
    /// Unsubscribe to serial port data received event  
    /// </summary>
    public override void Unsubscibe(){
		_comPort.DataReceived -= ComPortOnDataReceived;
		Logger.Trace($"{LogPrefix} Unsubscribed");
	}

	/// <summary>
	/// Subscribe to serial port data received event  
	/// </summary>
	public override void Subscribe(){
		_comPort.DataReceived += ComPortOnDataReceived;
		Logger.Trace($"{LogPrefix} Subscribed");
	}

	

	/// <summary>
	/// Connect to the instrument
	/// </summary>
	/// <returns>True if connection is established, false otherwise</returns>
	public override Task ConnectAsync()
	{
		if (IsConnected) return Task.CompletedTask;
		IsConnecting = true;
		try{

            // Reuses an existing port object on reconnect. Line settings are 4800 baud, 7 data
            // bits, even parity, two stop bits.
            _comPort = _comPort ?? new SerialPort(PortName) { 
                    BaudRate = 4800,
                    DataBits = 7,
                    StopBits = StopBits.Two,
                    Parity = Parity.Even,
                    ReadTimeout = 500,
                    Handshake = Handshake.None,
                    RtsEnable = true };
            _comPort.Open();
            SerialPortDataReceivedWatcher.Watch(_comPort);
            // Discards bytes buffered before the connection so that stale data is not taken as a
            // response.
            _comPort.DiscardInBuffer();
            // A port that closed underneath kept its handlers, which are not added twice.
            _comPort.DataReceived -= ComPortOnDataReceived;
            _comPort.ErrorReceived -= ComPortOnErrorReceived;
            _comPort.DataReceived += ComPortOnDataReceived;
            _comPort.ErrorReceived += ComPortOnErrorReceived;
            IsConnected = true;
            Logger.Debug($"{LogPrefix} Port {PortName} open");
            OnConnected();
        }
        catch(Exception)
        {
            Logger.Warn($"{LogPrefix} {PortName} not available");
            throw new DeviceNotConnectedException();
        }
        finally
        {
            IsConnecting = false;
        }

	    return Task.CompletedTask;
	}



	/// <summary>
	/// Disonnect from the instrument
	/// </summary>
	public override void Disconnect()
	{
		if (!IsConnected) return;
		// Handlers are detached before Close so that no event runs against a closed port.
		_comPort.DataReceived -= ComPortOnDataReceived;
		_comPort.ErrorReceived -= ComPortOnErrorReceived;
		if (_comPort.IsOpen){
			_comPort.Close();
			Logger.Debug($"Port {PortName} closed");
		}
		IsConnected = false;
    }

	/// <summary>
	/// Treat received data
	/// </summary>
	/// <param name="sender">data receiver</param>
	/// <param name="serialDataReceivedEventArgs">data</param>
	private void ComPortOnDataReceived(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs){
	    if (!IsConnected) return;
        try{
            // The timer clears the buffer on its own thread, so both take the timer's lock.
            lock (_dataReceivedTimer) {
                // Restarting the one-shot timer on each chunk gives a partial message
                // DataReceiveTimeoutDelay ms to get its CR before the buffer is dropped; Start
                // alone would not restart a running timer.
                _dataReceivedTimer.Stop();
                _dataReceivedTimer.Start();
                _data += _comPort.ReadExisting();
                // A reply is complete once a CR appears; the whole buffer, CR included, is passed
                // on and then cleared.
                if (_data.Contains("\r")) {
                    Logger.Trace($"{LogPrefix} Received '{_data}'");
                    _dataReceivedTimer.Stop();
                    DataReceived(_data);
                    _data = "";
                }
            }
        }
        catch{
            Logger.Error($"{LogPrefix} Read error on COM port data received event");
        }
    }

	private void DataReceivedTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs) {
        Logger.Trace($"{LogPrefix} Received '{_data}', no CR detected, ignoring");
	    // Discards a fragment that never got its CR, so the next reply does not start with stale
	    // bytes.
	    lock (_dataReceivedTimer) {
	        _data = "";
	    }
	}

    private void ComPortOnErrorReceived(object sender, SerialErrorReceivedEventArgs e) {
		Logger.Error($"{LogPrefix} Error receiving instrumetn data through serial port : '{e.EventType}'");
	}
}
}
