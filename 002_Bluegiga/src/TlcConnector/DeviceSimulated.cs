using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using TlcConnectorApi;

namespace TlcConnector{
/// <summary>
/// Class to simulate an instrument
/// </summary>
public class DeviceSimulated : Device{
	private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

	/// <summary>
	/// Time needed for the instrument to return the measure
	/// </summary>
	private const int ResponseTimeMs = 100;

	private readonly Random _generator;

	private string _unit;

	/// <summary>
	/// Instrument's serial number
	/// </summary>
	private readonly string _serial;



	/// <summary>
	/// Last command sent to the instrument
	/// </summary>
	private string _lastCommand;



    /// <summary>
    /// Table of simulated instruments keyed by device Name. ReadResponse times out for any Name not
    /// in this table, and ID? and SN? return the Reference and SerialNumber stored here.
    /// </summary>
    public static Dictionary<string, InstrumentTlcSimulated> SimulatedInstruments = new Dictionary<string, InstrumentTlcSimulated> {
        {"DeviceSimulated1", new InstrumentTlcSimulated() { SerialNumber = "ERR2", Reference = "00730057"}},
        {"DeviceSimulated2", new InstrumentTlcSimulated() { SerialNumber = "44B48ZLE" , Reference = "00530427"}},
        {"DeviceSimulated4", new InstrumentTlcSimulated() { SerialNumber = "43PX8B26" , Reference = "03210928"}},
        {"DeviceSimulated5", new InstrumentTlcSimulated() { SerialNumber = "43PX8B27" , Reference = "530094"}},
        {"DeviceSimulated6", new InstrumentTlcSimulated() { SerialNumber = "43PX8B28" , Reference = "730030"}},
        {"DeviceSimulated7", new InstrumentTlcSimulated() { SerialNumber = "43PX8B29" , Reference = "1830001"}},
        {"DeviceSimulated8", new InstrumentTlcSimulated() { SerialNumber = "43PX8B30" , Reference = "1930000"}},
        {"DeviceSimulated9", new InstrumentTlcSimulated() { SerialNumber = "43PX8B31" , Reference = "3210802"}},
        {"DeviceSimulated10", new InstrumentTlcSimulated() { SerialNumber = "43PX8B32" , Reference = "6030010"}},
        {"DeviceSimulated11", new InstrumentTlcSimulated() { SerialNumber = "43PX8B33" , Reference = "6130010"}},
        {"DeviceSimulated12", new InstrumentTlcSimulated() { SerialNumber = "43PX8B34" , Reference = "6930011"}}
    };
	
	public override bool IsConnected
    {
        // The stored flag is ignored on reads: every simulated device reports connected except the
        // one named DeviceSimulated2, even after Disconnect.
        get { return Name != "DeviceSimulated2"; }
        protected set { base.IsConnected = value; }
    }
    
	/// <summary>
	/// Constructor
	/// </summary>
	public DeviceSimulated(){
		_generator = new Random();
		IsConnected = false;
		_unit = "mm";
		// Random number used only in log messages, not the SerialNumber returned by SN?, which
		// comes from SimulatedInstruments.
		_serial = _generator.Next().ToString();
	}
    
	/// <summary>
	/// Name of the driver
	/// </summary>
	public override string Label{
		get { return $"TLC-SIM {Name}"; }
	}

	/// <summary>
	/// String identification of this component
	/// </summary>
	public override string TypeModelFullName{
		get { return typeof(IDeviceSimulated).FullName; }
	}


	/// <summary>
	/// Connect to the instrument
	/// </summary>
	/// <returns>True if connection is established, false otherwise</returns>
	public override Task ConnectAsync(){
		IsConnected = true;
		Logger.Info($"Device {_serial} is now connected");
		return Task.CompletedTask;
	}

	/// <summary>
	/// Disconnect from the instrument
	/// </summary>
	public override void Disconnect(){
		IsConnected = false;
		Logger.Info($"Device {_serial} is now disconnected");
	}


	/// <summary>
	/// Send a command to the instrument
	/// </summary>
	/// <param name="command">command to send</param>
	public override void SendCommand(string command){
		if (IsConnected){
			_lastCommand = command;
		}
		else{
			throw new DeviceNotConnectedException();
		}
	}

	/// <summary>
	/// Read an instrument command response
	/// </summary>
	/// <returns>Response read</returns>
	public override string ReadResponse(){
		if(IsConnected){
			// Delay stands in for instrument response time, so callers see a realistic pause
			// before each reply.
			Thread.Sleep(ResponseTimeMs);
			// Names absent from SimulatedInstruments behave like a silent instrument and raise the
			// timeout exception.
			if (!SimulatedInstruments.ContainsKey(Name)) {
            Logger.Warn($"{LogPrefix} Instrument timed out");
                throw new InstrumentCommunicationTimeoutException();
            }
            switch (_lastCommand) {
				case "?":
					// Measure from -200.00 to 199.99 with two decimals, e.g. 12345 gives "123.45";
					// invariant culture keeps the dot separator whatever the PC's locale.
					return ((double) _generator.Next(-20000, 20000)/100).ToString(CultureInfo.InvariantCulture);
				case "UNI?":
					// Next(0, 1) excludes its upper bound and always returns 0, so this always
					// returns the unit as stored, in lower case.
					return _generator.Next(0, 1) == 1 ? _unit.ToUpper() : _unit;
				// Sending a unit name as the command switches the unit and replies with an empty
				// string.
				case "mm":
					_unit = "mm";
					return "";
				case "in":
					_unit = "in";
					return "";
				case "ID?" :
				    return SimulatedInstruments[Name].Reference;
				case "SN?":
				    return SimulatedInstruments[Name].SerialNumber;
                case "BAT?":
				    return "1";
				default:
					// Any unrecognised command, including a null last command, gets the ERR0
					// reply.
					return "ERR0";
			}
		}
		else{
			throw new DeviceNotConnectedException();
		}
	}

	


	/// <summary>
	/// Unsubscribe to serial port data received event  
	/// </summary>
	public override void Unsubscibe(){
	}

	/// <summary>
	/// Subscribe to serial port data received event  
	/// </summary>
	public override void Subscribe(){
	}



}
}
