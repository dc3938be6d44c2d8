using System;
using System.Linq;
using System.Threading.Tasks;
using TlcConnectorApi;
using Concept.Model;
using System.Text.RegularExpressions;
using Concept.Utils;
using System.Timers;
using System.Threading;
using System.Globalization;
using NLog;

namespace TlcConnector
{
	/// <summary>
	/// Driver-side model of one gauge behind a Device. Every command goes through SendCommand,
	/// which serializes on both the instrument and its Device.
	/// </summary>
	public class InstrumentTlc : DallavelComponent, IInstrumentTlc, IPolymorphObject
	{
		#region Events

		public event OnValueUpdated ValueUpdated;

		public delegate void OnValueUpdated(InstrumentTlc instrument, double value);

		#endregion Events

		#region Constants

		private const int ActivityPulseDurationMs = 300;

		#endregion Constants

		#region Fields

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private bool _isConnected;

		private InstrumentUnit _unit;

		private readonly System.Timers.Timer _activityPulseTimer;

		private double _lowerTolerance;

		private double _upperTolerance;

		#endregion Fields

		#region Construcor / Destructor

		public InstrumentTlc()
		{
			Error = InstrumentError.None;
			_unit = InstrumentUnit.Millimeter;
			_activityPulseTimer = new System.Timers.Timer
			{
				AutoReset = false,
				Interval = ActivityPulseDurationMs,
				Enabled = false
			};
			_activityPulseTimer.Elapsed += ActivityPulseStop;
		}

		#endregion Construcor / Destructor

		#region Properties

		/// <summary> Current value of the instrument, with preset if enabled. </summary>
		public double Value
		{
			get
			{
				// With preset on, the reading is shifted so the offset maps to the preset.
				// Example: device 12.40, offset 12.00, preset 5.00 gives 5.40.
				return !PresetEnabled ? DeviceValue : DeviceValue - OffsetValue + PresetValue;
			}
		}

		public bool HasTlcError
		{
			get
			{
				return !String.IsNullOrEmpty(TlcError);
			}
		}

		/// <summary>
		/// Hides the base prefix so log lines show the serial number, which is the Name.
		/// </summary>
		private new string LogPrefix
		{
			get
			{
				return "Instrument " + SerialNumber + " :";
			}
		}

		public bool IsConnected
		{
			get
			{
				return _isConnected;
			}

			set
			{
				// Logs only on a real state change. Assigning the same value again writes nothing.
				if(_isConnected && !value)
				{
					Logger.Info(LogPrefix + " is now disconnected");
				}
				else if(!_isConnected & value)
				{
					Logger.Info(LogPrefix + " is now connected");
				}

				_isConnected = value;
			}
		}

		public Device Device { get; set; }

		IDevice IInstrumentTlc.Device => Device;

		/// <summary> Reference of the instrument, useful for identify CAC. </summary>
		[ConceptSerialized]
		public string Reference { get; set; }

		/// <summary> Serial number of the instrument, useful for midlevel functions. </summary>
		public string SerialNumber
		{
			get { return Name; }
			set { Name = value; }
		}

		[ConceptSerialized]
		public string Label { get; set; }

		[ConceptSerialized]
		[ConceptDefaultValue("UNKNOWN")]
		public string Family { get; set; }

		public bool HasHardwareTolerance { get; set; }

		public bool HasHardwarePreset { get; set; }

		/// <summary> Tlc error caused by protocol exception </summary>
		public string TlcError { get; protected set; }

		public InstrumentError Error { get; set; }

		public bool ActivityPulse { get; protected set; }

		[ConceptSerialized]
		[ConceptDefaultValue(true)]
		public bool OutputEnabled { get; set; }

		public bool AdvertisementBased { get; set; }

		/// <summary> The current physical value of the instrument. </summary>
		public double DeviceValue { get; set; }

		/// <summary> The decimals in the physical value of the instrument. </summary>
		public int DeviceValuePreciseDecimals { get; protected set; }

		public InstrumentUnit Unit
		{
			get
			{
				return _unit;
			}

			set
			{
				// Returning early on an unchanged unit avoids sending a unit command and rescaling
				// preset and offset twice.
				if(_unit == value)
				{
					return;
				}
						
				if(!HasVirtualUnit)
				{
					switch(value)
					{
						case InstrumentUnit.Millimeter:
							SendCommandRetry(DallavelTlc.Commands[DallavelTlc.TlcCommands.SetUnitMillimeter]);
							break;

						case InstrumentUnit.Inches:
							SendCommandRetry(DallavelTlc.Commands[DallavelTlc.TlcCommands.SetUnitInches]);
							break;

						default:
							// Only millimeters and inches are supported. Any other unit throws
							// before any state is changed.
							throw new ArgumentOutOfRangeException(nameof(value), value, null);
					}
				}
				else
				{
					VirtualUnit = value;
				}

				// Set preset value in new unit
				PresetValue = ConvertValue(PresetValue, Unit, value);
				OffsetValue = ConvertValue(OffsetValue, Unit, value);

				// We must first get the unit and value from the instrument
				if(!HasVirtualUnit)
				{
					// The physical gauge changes its own reading, so it is read again in the
					// background instead of being converted here.
					Task.Run(() =>
					{
						RefreshInstrumentValue();
					});
				}
				else
				{
					// In virtual mode the device value is rescaled locally. Example: 3 decimals in
					// mm gives 0.001, which converts to 0.00005 in, so ceiling(4.3) gives 5
					// decimals.
					double newPrecision = ConvertPrecision(1 / Math.Pow(10, DeviceValuePreciseDecimals), Unit, value);

					DeviceValuePreciseDecimals = (int)Math.Ceiling(-Math.Log10(newPrecision));
					double convertedValue = ConvertValue(DeviceValue, Unit, value);

					DeviceValue = ApplyPrecision(convertedValue, newPrecision);
					PresetValue = ApplyPrecision(PresetValue, newPrecision);
					OffsetValue = ApplyPrecision(OffsetValue, newPrecision);
				}

				// This must stay last, because the conversions above read the old unit through
				// Unit.
				_unit = value;
			}
		}

		public bool HasVirtualUnit { get; private set; }

		[ConceptSerialized]
		[ConceptDefaultValue(InstrumentUnit.Millimeter)]
		public InstrumentUnit VirtualUnit { get; set; }

		[ConceptDefaultValue(InstrumentBatteryLevel.Unknown)]
		public InstrumentBatteryLevel BatteryLevel { get; private set; }

		/// <summary> Is the preset activated </summary>
		[ConceptSerialized]
		public bool PresetEnabled { get; set; }

		/// <summary> The preset value when preset is activated </summary>
		[ConceptSerialized]
		public double PresetValue { get; set; }

		/// <summary> The Preset offset, used internally by tlc library preset mechanism. </summary>
		[ConceptSerialized]
		public double OffsetValue { get; set; }

		[ConceptSerialized]
		public double NominalValue { get; set; }

		[ConceptSerialized]
		public double LowerTolerance
		{
			// Setting either bound calls AutoInvertLowerTolerance, so equal bounds become a
			// symmetric band.
			get { return _lowerTolerance; }
			set
			{
				_lowerTolerance = value;
				AutoInvertLowerTolerance();
			}
		}

		[ConceptSerialized]
		public double UpperTolerance
		{
			get { return _upperTolerance; }
			set
			{
				_upperTolerance = value;
				AutoInvertLowerTolerance();
			}
		}

		[ConceptSerialized]
		public  bool IsExternal { get; set; }

		[ConceptSerialized]
		public bool HasSerialNumber { get; set; }

		/// <summary> Time since last command have be sent </summary>
		public DateTime LastSentCommandTime { get; set; }

		#endregion Properties

		#region Methods

		/// <summary> Tests if the physical device is currently connected, and the instrument too (not just the relay).</summary>
		/// <remarks> Use this method as few as possible has it may interfer with commands sent to the instrument.</remarks>
		public void CheckIsConnected()
		{
			string serialNumber;

			CheckIsConnected(out serialNumber);
		}

		public void CheckIsConnected(out string serialNumber)
		{
			serialNumber = null;

			// If the Device itself is disconnected, nothing is read and IsConnected keeps its last
			// value.
			if(Device.IsConnected)
			{
				try
				{
					if(HasSerialNumber)
					{
						string readSerialNumber;

						try
						{

							// DO NOT USE NOTIFY FUNCTION TO AVOID RECURSIVITY
							readSerialNumber = ReadSerialNumber();

							// TlcSoft sometimes say the instrument is disconnected even if communication with instrument is possible.
							// This problem only occurs when getting the serial number.
							if(!SerialNumber.Equals(readSerialNumber))
							{
								// A mismatched serial number is read once more before it is
								// treated as a disconnection.
								readSerialNumber = ReadSerialNumber();
							}
						}
						catch
						{
							// A failed read compares as an empty string, so the instrument is
							// marked disconnected instead of the exception being passed on.
							readSerialNumber = "";
						}

						IsConnected = SerialNumber.Equals(readSerialNumber);
						serialNumber = readSerialNumber;
					}
					else
					{
						string reference;
						try
						{
							reference = ReadReference();
						}
						catch
						{
							reference = "";
						}

						// This second read is outside the inner catch, so if it throws, the outer
						// catch marks the instrument disconnected.
						if(!Reference.Equals(reference))
						{
							reference = ReadReference();
						}

						IsConnected = Reference.Equals(reference);
					}
				}
				catch(Exception e)
				{
					Logger.Trace(LogPrefix + " Details : " + e.Message);

					// If fails, instrument is most likely not connected anymore
					IsConnected = false;
				}
			}
		}

		/// <summary> Request instrument value from device and notify if something new. </summary>
		public void RefreshInstrumentValue()
		{
			RefreshInstrumentValue(true);
		}

		/// <summary> Request instrument value from device silently.
		/// 	If time out, remove instrument from device instrument list
		///		but send underlying exception anyway.
		/// </summary>
		public void RefreshInstrumentValueSilent()
		{
			try
			{
				RefreshInstrumentValue(false);
			}
			catch(InstrumentCommunicationTimeoutException)
			{
				// A timeout removes the instrument from its Device, and the exception is still
				// passed on to the caller.
				Device?.RemoveInstrument();
				throw;
			}
		}

		/// <summary> Request instrument value from device. </summary>
		/// <param name="notify"></param>
		public void RefreshInstrumentValue(bool notify)
		{
			try
			{
				string response = SendCommandRetry(DallavelTlc.Commands[DallavelTlc.TlcCommands.ReadValue]);
				SetDeviceValue(response, notify);
			}
			catch(InstrumentCommunicationTimeoutException)
			{
				Device?.RemoveInstrument();
				throw;
			}
		}

		/// <summary> Request instrument unit from device. </summary>
		public void RefreshInstrumentUnit()
		{
			try
			{
				RefreshInstrumentUnit(true);
			}
			catch(InstrumentCommunicationTimeoutException)
			{
				Device?.RemoveInstrument();
				throw;
			}
		}

		/// <summary> Request instrument unit from device. </summary>
		/// <param name="notify"></param>
		public void RefreshInstrumentUnit(bool notify)
		{
			try
			{
				// notify only controls the activity pulse here. The unit is not reported through
				// ValueUpdated.
				string response = SendCommandRetry(DallavelTlc.Commands[DallavelTlc.TlcCommands.ReadUnit], notify).ToLower();
				switch(response)
				{
					case "mm":
						_unit = InstrumentUnit.Millimeter;
						break;

					case "in":
					case "inches":
						_unit = InstrumentUnit.Inches;
						break;

					default:
						throw new InstrumentBadResponseFormatException();
				}

				HasVirtualUnit = false;
			}
			catch(InstrumentCommunicationProtocolException)
			{
				// An instrument that rejects the unit query, or answers it in an unknown way,
				// falls back to the serialized VirtualUnit. After that, values are converted in
				// software.
				HasVirtualUnit = true;
				_unit = VirtualUnit;

				Logger.Warn(LogPrefix + " Could not get unit from instrument, using virtual units");
			}
			catch(InstrumentBadResponseFormatException)
			{
				HasVirtualUnit = true;
				_unit = VirtualUnit;

				Logger.Warn(LogPrefix + " Could not get unit from instrument, using virtual units");
			}
		}

		/// <summary> Request battery level from device. </summary>
		public void RefreshInstrumentBatteryLevel()
		{
			InstrumentBatteryLevel newBatteryLevel;

			try
			{
				try
				{
					string response = SendCommandRetry(DallavelTlc.Commands[DallavelTlc.TlcCommands.ReadBatteryLevel]).ToLower();
					switch(response)
					{
						case "0":
							newBatteryLevel = InstrumentBatteryLevel.Low;
							break;

						case "1":
							newBatteryLevel = InstrumentBatteryLevel.Ok;
							break;

						default:
							// Any answer other than "0" counts as Ok. Only a protocol error gives
							// Unknown.
							newBatteryLevel = InstrumentBatteryLevel.Ok;
							break;
					}
				}
				catch(InstrumentCommunicationTimeoutException)
				{
					// Timeouts are passed on after removal, while protocol errors are caught by
					// the outer handler.
					Device?.RemoveInstrument();
					throw;
				}
			}
			catch(InstrumentCommunicationProtocolException)
			{
				Logger.Warn(LogPrefix + " Could not get battery level");
				newBatteryLevel = InstrumentBatteryLevel.Unknown;
			}

			BatteryLevel = newBatteryLevel;
		}

		/// <summary> Send ReadSerialNumber command. If success, update serial number property. </summary>
		/// <returns>Serial number</returns>
		/// <exception cref="InstrumentNotConnectedException"> No response from instrument. Disable the whole device (this is not necessary all instruments connected to the device that have timeout, only this one related to that device that have timeout).</exception>
		/// <exception cref="InstrumentCommunicationTimeoutException"> No response from instrument. Disable not the whole device (due to dynamic instrument feature)..</exception>
		public string ReadSerialNumber()
		{
			string response = SendCommandRetry(DallavelTlc.Commands[DallavelTlc.TlcCommands.ReadSerialNumber]);
			Logger.Trace(LogPrefix + " Reading device serial number : " + response);

			return response;
		}

		/// <summary> Send ReadReference command. </summary>
		/// <returns>Reference</returns>
		/// <exception cref="InstrumentNotConnectedException"> No response from instrument. Disable the whole device.</exception>
		/// <exception cref="InstrumentCommunicationTimeoutException"> No response from instrument. Disable not the whole device (due to dynamic instrument feature)..</exception>
		public string ReadReference()
		{
			string response = SendCommandRetry(DallavelTlc.Commands[DallavelTlc.TlcCommands.ReadReference]);
			Logger.Trace(LogPrefix + " Reading device reference : " + response);

			return response;
		}

		/// <summary> Preset the device at the given value. </summary>
		/// <param name="value"></param>
		public void Preset(double value)
		{
			// Refresh to have the real physical value just before applying an offset
			RefreshInstrumentValue();

			PresetValue = value;
			// The raw device reading becomes the offset, so Value equals the preset at the moment
			// it is applied.
			OffsetValue = DeviceValue;
			Logger.Trace(LogPrefix + " Preset set to " + PresetValue + " (offset set to " + OffsetValue + ")");
		}

		public void ZeroPreset()
		{
			Preset(0);
		}

		public void ResetPreset()
		{
			PresetValue = 0;
			OffsetValue = 0;
			Logger.Trace(LogPrefix + " Preset has been reset to 0");
		}

		public void ClearTlcError()
		{
			TlcError = null;
			Logger.Trace(LogPrefix + " TLC error cleared");
		}

		public void ClearError()
		{
			Error = InstrumentError.None;
			Logger.Trace(LogPrefix + " Error cleared");
		}

		public string SendCommand(TlcCommand command, bool notify = true)
		{
			// The lock on the instrument and then the Device keeps one command and its response
			// together, even when several instruments share a Device.
			lock(this)
			{
				if(Device != null && Device.IsConnected)
				{
					lock(Device)
					{
						// Sometimes when you sent one asynchronous command just after another, the communication failed
						// Do not know exactly why, seem we have to wait a little bit (at least 13ms) between commands.
						WaitMinimalDelayBetweenCommands();

						// Unsubscibe from Tlc events (if subscribed) to use synchronous communication
						Device.Unsubscibe();

						try
						{
							Logger.Trace(LogPrefix + " Sending command " + command.Key);
							// Tricky and should be symmetric with signal received process to prevent recursive pulse
							LastSentCommandTime = DateTime.Now;
							Device.SendCommand(command.Key);
							string response;
							bool responseIsOk = false;
							do
							{
								try
								{
									response = DallavelTlc.ClearResponse(Device.ReadResponse());
								}
								catch(InstrumentCommunicationTimeoutException)
								{
									Device?.Subscribe();
									throw;
								}

								if(notify)
									PulseActivity();

								// Any reply at all, even an error reply, proves the instrument is
								// reachable.
								IsConnected = true;

								Regex instrumentErrRegex = new Regex("(ERR[ ]?[0-9]*)");
								Match instrumentErrMatch = instrumentErrRegex.Match(response);

								if(instrumentErrMatch.Success)
								{
									Logger.Warn(LogPrefix + " Command '" + command.Key + "' - response '" + response + "' (Protocol error)");

									// The matched code, for example "ERR 12", is kept in TlcError
									// until ClearTlcError is called.
									TlcError = instrumentErrMatch.Groups[1].Value;
									throw new InstrumentCommunicationProtocolException(instrumentErrMatch.Groups[1].Value);
								}
								else if(command.ResponsePattern != null && !command.ResponsePattern.Match(response).Success)
								{
									Logger.Error(LogPrefix + " Command '" + command.Key + "' - response '" + response + "' (Bad format)");

									// When we had device and rxd connected, the rx could not read what
									// it actually received and contains in the buffer (but the rx said it
									// is there) after 2sec. It says timeout exception or bad format...
									// If good format, then say "oh, I dont read anything and tlc declared time out".
									// The bug allows to change the zero of the gauge instrument after a timeout but
									// the validity of the measured value is doubtful until the minitouch is changed.

									// Try to idendify the command type, in case it's not possible, throw
									if(DallavelTlc.Commands[DallavelTlc.TlcCommands.ReadValue].ResponsePattern.Match(response).Success)
									{
										SetDeviceValue(response);
									}
									else
									{
										throw new InstrumentBadResponseFormatException();
									}
								}
								else
								{
									responseIsOk = true;
								}
							}
							while(!responseIsOk);

							Logger.Debug(LogPrefix + " Command '" + command.Key + "' - response '" + response + "' (Success)");
							return response;
						}
						finally
						{
							Device?.Subscribe();
						}
					}
				}
				else
				{
					throw new InstrumentNotConnectedException();
				}
			}
		}

		public string SendCommandRetry(TlcCommand command, bool doNotify = true, uint tryCount = 3)
		{
			while(true)
			{
				try
				{
					return SendCommand(command, doNotify);
				}
				catch(Exception e)
				{
					// With tryCount 3, the command is sent up to 4 times. Each failure is retried
					// whatever its type.
					if(tryCount-- > 0)
					{
						continue;
					}
					else
					{
						if(e is InstrumentNotConnectedException)
						{
							// Only a final not-connected failure removes the instrument. Other
							// final errors are just rethrown.
							Device?.RemoveInstrument();
						}
						throw;
					}
				}
			}
		}

		public string SendCommandRobust(TlcCommand command, uint consecutiveIdenticalResponsesNeeded, bool notify = true)
		{
			// Give the flexibility for the user to say how many time 
			// we should get the same answer to the command response no
			// matter what happens (tlc exception or not).
			uint identicalResponses = 0;
			// Needed counts include the first response. With a value of 0 the unsigned subtraction
			// wraps around and the method never returns. A value of 1 accepts the first outcome.
			uint responsesToWaitFor = consecutiveIdenticalResponsesNeeded - 1;

			ResponseType lastResponseType = ResponseType.None;
			string lastResponse = null;

			string value;

			while(true)
			{
				try
				{
					value = SendCommand(command, notify);
					ResponseType responseType = ResponseType.Value;
					// Two values match only when both the outcome kind and the text are equal. Any
					// change resets the count.
					if(responseType == lastResponseType && value == lastResponse)
					{
						identicalResponses++;
					}
					else
					{
						identicalResponses = 0;
					}

					if(identicalResponses >= responsesToWaitFor)
					{
						return value;
					}

					lastResponseType = responseType;
					lastResponse = value;
				}
				catch(InstrumentCommunicationTimeoutException)
				{
					ResponseType responseType = ResponseType.Timeout;
					// Timeouts carry no text, so two in a row are enough to match.
					if(responseType == lastResponseType)
					{
						identicalResponses++;
					}
					else
					{
						identicalResponses = 0;
					}

					if(identicalResponses >= responsesToWaitFor)
					{
						// A timeout that repeats consistently removes the instrument, as the other
						// refresh paths do.
						Device.RemoveInstrument();
						throw;
					}
					else
					{
						lastResponseType = responseType;
					}
				}
				catch(InstrumentCommunicationProtocolException e)
				{
					string value2 = e.Error;
					ResponseType responseType = ResponseType.ProtocolError;
					// Protocol errors are compared by error code as well, so different codes do
					// not add up.
					if(responseType == lastResponseType && value2 == lastResponse)
					{
						identicalResponses++;
					}
					else
					{
						identicalResponses = 0;
					}

					if(identicalResponses >= responsesToWaitFor)
					{
						throw;
					}

					lastResponseType = responseType;
					lastResponse = value2;
				}
				catch(InstrumentBadResponseFormatException)
				{
					ResponseType responseType = ResponseType.BadFormat;
					if(responseType == lastResponseType)
					{
						identicalResponses++;
					}
					else
					{
						identicalResponses = 0;
					}

					if(identicalResponses >= responsesToWaitFor)
					{
						throw;
					}

					lastResponseType = responseType;
				}
				catch(Exception e)
				{
					Logger.Error(LogPrefix + " Unknown error : " + e.Message);
					ResponseType responseType = ResponseType.CustomError;
					if(responseType == lastResponseType)
					{
						identicalResponses++;
					}
					else
					{
						identicalResponses = 0;
					}

					if(identicalResponses >= responsesToWaitFor)
					{
						throw;
					}

					lastResponseType = responseType;
				}
			}
		}

		public void DeviceDataReceived(string data)
		{
			// Unsolicited data also triggers the activity indicator.
			PulseActivity();

			data = DallavelTlc.ClearResponse(data);

			Logger.Trace(LogPrefix + " Data received : '" + data + "'");

			// Update instrument value only if response is a instrument value type
			if(DallavelTlc.Commands[DallavelTlc.TlcCommands.ReadValue].ResponsePattern.Match(data).Success)
			{
				SetDeviceValue(data);
			}
			else
			{
				Logger.Warn(LogPrefix + " Data received from the instrument. Nothing was asked and the data is no measure value : '" + data + "'");
			}
		}

		public override void ReadFrom(IDataStoreNode node, ConceptFactories factories, IMessageCollector messageCollector)
		{
			base.ReadFrom(node, factories, messageCollector);

			try
			{
				// Family is worked out from the serialized Reference. If lookup fails, the loaded
				// or default value is kept.
				Family = DeviceDetector.GetInfoFromReference(Reference).Family;
			}
			catch
			{

			}
		}

		internal string SendCommand(string command)
		{
			// An unknown key yields a null Value from the default pair, which becomes
			// CommandNotFoundException.
			TlcCommand cmd = DallavelTlc.Commands.FirstOrDefault(c => c.Value.Key.Equals(command)).Value;
			if(cmd != null)
			{
				return SendCommand(cmd);
			}
			else
			{
				throw new CommandNotFoundException();
			}
		}

		private void PulseActivity()
		{
			ActivityPulse = true;
			// Restarting the one-shot timer extends the pulse, so it ends 300 ms after the last
			// activity.
			_activityPulseTimer.Stop();
			_activityPulseTimer.Start();
		}

		private void ActivityPulseStop(object sender, ElapsedEventArgs elapsedEventArgs)
		{
			ActivityPulse = false;
		}

		private void SetDeviceValue(string data, bool notify = true)
		{
			// Check format
			if(DallavelTlc.Commands[DallavelTlc.TlcCommands.ReadValue].ResponsePattern.Match(data).Success)
			{
				// Try parse value
				double value;
				if(double.TryParse(data, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
				{
				

					// Try determine precision
					try
					{
                        // With no decimal point, the index throws and the previous precision is
                        // kept.
                        DeviceValuePreciseDecimals = data.Split('.')[1].Length;
					}
					catch(Exception e)
					{
						Logger.Warn(LogPrefix + " Could not read device value precision from " + value + ".");
						Logger.Trace(LogPrefix + " Details : " + e.Message);
					}

					// Convert value in virtual unit
					if(HasVirtualUnit)
					{
						// In virtual mode the gauge is assumed to report in millimeters, and the
						// value is converted to the virtual unit.
						double newPrecision = ConvertPrecision(1 / Math.Pow(10, DeviceValuePreciseDecimals), InstrumentUnit.Millimeter, _unit);

						DeviceValuePreciseDecimals = (int)Math.Ceiling(-Math.Log10(newPrecision));
						double convertedValue = ConvertValue(value, InstrumentUnit.Millimeter, _unit);

						DeviceValue = ApplyPrecision(convertedValue, newPrecision);
					}
					else
					{
						DeviceValue = value;
					}

					Logger.Trace(LogPrefix + " Reading device value : " + DeviceValue);

					if(notify)
					{
						ValueUpdated?.Invoke(this, DeviceValue);
					}
				}
				else
				{
					Logger.Warn(LogPrefix + " Could not read device value out of '" + data + "'");
				}
			}
			else
			{
				Logger.Warn(LogPrefix + " Bad format for value '" + data + "'");
			}
		}

		private void AutoInvertLowerTolerance()
		{
			// Equal bounds are read as a single symmetric tolerance. Example: 0.05 and 0.05 become
			// -0.05 and 0.05. Setting a bound again can flip the sign back.
			if(Math.Abs(_lowerTolerance - _upperTolerance) < double.Epsilon)
			{
				_lowerTolerance = -_lowerTolerance;
			}
		}

		private void WaitMinimalDelayBetweenCommands()
		{
			// Waits in 20 ms steps until 100 ms have passed since the last command.
			while(DateTime.Now < LastSentCommandTime.AddMilliseconds(100))
			{
				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Same-unit or unknown pairs are returned unchanged.
		/// </summary>
		private static double ConvertValue(double value, InstrumentUnit oldUnit, InstrumentUnit newUnit)
		{
			switch(oldUnit)
			{
				// Convert from mm to inches
				// Multiply by 0.03937007874015748
				case InstrumentUnit.Millimeter:
					if(newUnit == InstrumentUnit.Inches)
						return value * 0.03937007874015748;
					break;

				// Convert from inches to mm
				// Multiply by 25.4
				case InstrumentUnit.Inches:
					if(newUnit == InstrumentUnit.Millimeter)
						return value * 25.4;

					break;
			}
			return value;
		}

		/// <summary>
		/// Only known resolution steps are mapped. Any other step throws, and that includes a value
		/// read with no decimals.
		/// </summary>
		private static double ConvertPrecision(double oldPrecision, InstrumentUnit oldUnit, InstrumentUnit newUnit)
		{
			switch(oldUnit)
			{
				case InstrumentUnit.Millimeter:
					if(newUnit == InstrumentUnit.Inches)
					{
						// 0.01 mm maps to 0.0005 in, 0.001 mm to 0.00005 in, and 0.0001 mm to
						// 0.000005 in.
						if(Math.Abs(oldPrecision - 10E-3) < double.Epsilon)
						{
							return 500 / 1000000.0;
						}

						if(Math.Abs(oldPrecision - 1E-3) < double.Epsilon)
						{
							return 50 / 1000000.0;
						}

						if(Math.Abs(oldPrecision - 0.1E-3) < double.Epsilon)
						{
							return 5 / 1000000.0;
						}

						throw new DallavelException("Bad input precision given for conversion");
					}

					break;

				case InstrumentUnit.Inches:
					if(newUnit == InstrumentUnit.Millimeter)
					{
						// Both the 1 and 5 steps of an inch resolution map to the same mm step.
						// Example: 0.0005 in becomes 0.01 mm.
						if(Math.Abs(oldPrecision - 0.1E-3) < double.Epsilon || Math.Abs(oldPrecision - 0.5E-3) < double.Epsilon)
						{
							return 0.01 / 1.0;
						}

						if(Math.Abs(oldPrecision - 0.01E-3) < double.Epsilon || Math.Abs(oldPrecision - 0.05E-3) < double.Epsilon)
						{
							return 0.001 / 1.0;
						}

						if(Math.Abs(oldPrecision - 0.001E-3) < double.Epsilon || Math.Abs(oldPrecision - 0.005E-3) < double.Epsilon)
						{
							return 0.0001 / 1.0;
						}

						throw new DallavelException("Bad input precision given for conversion");
					}

					break;
			}
			return oldPrecision;
		}

		private static double ApplyPrecision(double value, double precision)
		{
			// Rounds to a multiple of the step. Example: 0.12345 with step 0.0005 gives 0.1235.
			// Math.Round uses banker's rounding, so ties go to even.
			return Math.Round(value * (1 / precision)) / (1 / precision);
		}

		#endregion Methods

		#region Nested type: ResponseType

		private enum ResponseType
		{
			None,

			Value,

			ProtocolError,

			Timeout,

			BadFormat,

			CustomError
		}

		public string TypeModelFullName => typeof(IInstrumentTlc).FullName;

		#endregion
	}
}
