using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Bluegiga;
using Bluegiga.BLE.Events.GAP;
using Bluegiga.BLE.Responses.ATTClient;
using Bluegiga.BLE.Responses.Connection;
using Bluegiga.BLE.Responses.GAP;
using NLog;
using TlcConnectorApi;
using Timer = System.Timers.Timer;

namespace TlcConnector
{
	/// <summary>
	/// Handles exclusive access to a Bluegiga dongle, and transforms asynchronous BG commands to blocking procedures
	/// </summary>
	public class BluegigaWorker
	{
		#region Singleton

		/// <summary>
		/// Shared by every caller so that all of them go through the same command and procedure
		/// locks on the one dongle.
		/// </summary>
		private static BluegigaWorker _instance;

		public static BluegigaWorker Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new BluegigaWorker();
				}
				return _instance;
			}
		}

		#endregion

		#region Static API

		/// <summary>
		/// True as soon as a working Plug and Play device has a DeviceID holding both the VID_ and
		/// PID_ of any configured pair. False when none matches.
		/// </summary>
		public static bool HasBluegigaDongle()
		{
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity WHERE ConfigManagerErrorCode = 0"))
			using (ManagementObjectCollection managementObjects = searcher.Get())
			{
				foreach (ManagementObject usbDevice in managementObjects)
				{
					if (Configuration.BlueGigaDongleIds.Any(tuple => usbDevice["DeviceID"].ToString().Contains($"VID_{tuple.Item1}") && usbDevice["DeviceID"].ToString().Contains($"PID_{tuple.Item2}")))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Uses the same device match as HasBluegigaDongle. A match whose caption holds no COM name
		/// is skipped, and the search goes on to the next device.
		/// </summary>
		private static string GetBluegigaDongleCom()
		{
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity WHERE ConfigManagerErrorCode = 0"))
			using (ManagementObjectCollection managementObjects = searcher.Get())
			{
				foreach (ManagementObject usbDevice in managementObjects)
				{
					if (Configuration.BlueGigaDongleIds.Any(tuple => usbDevice["DeviceID"].ToString().Contains($"VID_{tuple.Item1}") && usbDevice["DeviceID"].ToString().Contains($"PID_{tuple.Item2}")))
					{
						// Takes the first "COM" plus digits in the caption, e.g. "Low Energy
						// Dongle (COM12)" gives "COM12".
						Match match = Regex.Match(usbDevice["Caption"].ToString(), "COM[0-9]+");
						if (match.Success)
						{
							return match.Value;
						}
					}
				}
			}
			// Reached when no matching device exposes a serial port.
			throw new BluegigaWorkerNoDongle();
		}

		#endregion

		#region Constants and definitions

		public delegate void ConnectionAcceptedEventHandler(BluegigaConnection connection);

		public event Bluegiga.BLE.Events.GAP.ScanResponseEventHandler BleEventGapScanResponse;

		public event ConnectionAcceptedEventHandler ConnectionAccepted;

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// All values are milliseconds. A command waits 500 polling every 100, so about five
		/// retries. A procedure waits 2000 polling every 500, so about four.
		/// </summary>
		private static int CommandTimeoutMs = 500;
		private static int WaitCommandDelayMs = 100;
		private static int ProcedureTimeoutMs = 2000;
		private static int WaitProcedureDelayMs = 500;
		private static int ConnectTimeoutMs = 2000;

		#endregion

		#region Members

		private BGLib _bgLib;
		private SerialPort _serialPort;


		/// <summary>
		/// At most one BGLib command is outstanding. This flag is set by SendCommandLock and
		/// cleared by the response handler, the command watchdog or ResetInternalState.
		/// </summary>
		private bool _isCommandPending = false;
		private string _pendingCommandName = "";
		private CancellationTokenSource _commandWatchdogTokenSource = new CancellationTokenSource();

		/// <summary>
		/// At most one procedure runs at a time. A connection of -1 means the procedure is not tied
		/// to a connection handle, as with Connect.
		/// </summary>
		private BluegigaProcedures _pendingProcedure = BluegigaProcedures.None;
		private int _pendingProcedureConnection = -1;
		private CancellationTokenSource _procedureWatchdogTokenSource = new CancellationTokenSource();

		// A dictionary of all active connections
		private readonly Dictionary<byte, BluegigaConnection> _activeConnections;

		private Thread _dataReader;
		private bool _dataReaderRunning;

		#endregion

		#region Ctor

		private BluegigaWorker()
		{
			// List all the active connections
			_activeConnections = new Dictionary<byte, BluegigaConnection>();
		}

		#endregion

		#region Open & close

		/// <summary>
		/// COM port thread data receiver which call the library parser "async"
		/// </summary>
		private void DataReaderThread()
		{
			// The loop only keeps the DataReceived subscription alive. Parsing runs in
			// DongleDataReceivedHandler on the serial port's event thread.
			_dataReaderRunning = true;
			_serialPort.DataReceived += DongleDataReceivedHandler;
			while (_dataReaderRunning)
			{
				Thread.Sleep(50);
			}
			// Detached once Close clears _dataReaderRunning, so nothing more is parsed after
			// Close.
			_serialPort.DataReceived -= DongleDataReceivedHandler;
		}

		private string LogPrefix => $"BluegigaWorker :";

		/// <summary>
		/// Opens the connection between the dongle and library
		/// </summary>
		public void Open()
		{
			// Does nothing when no dongle is present, so _serialPort and _bgLib keep their
			// previous values.
			if (HasBluegigaDongle())
			{
				// Clears stale connections and pending flags from an earlier session, which would
				// otherwise block the first commands.
				ResetInternalState();

				_serialPort = new SerialPort
				{
					Handshake = Handshake.RequestToSend,
					BaudRate = 115200,
					PortName = GetBluegigaDongleCom(),
					DataBits = 8,
					StopBits = StopBits.One,
					Parity = Parity.None
				};

				Logger.Trace($"{LogPrefix} Opening Bluegiga dongle");
				_serialPort.Open();
				SerialPortDataReceivedWatcher.Watch(_serialPort);
				Logger.Trace($"{LogPrefix} Bluegiga dongle has been connected");

				// Init the BLE library with default options
				_bgLib = new BGLib();

				// Data reader, started once the port is open and the parser exists
				_dataReader = new Thread(DataReaderThread)
				{
					Priority = ThreadPriority.AboveNormal
				};
				_dataReader.Start();

				// Handlers must be attached before the disconnect loop below. Each Disconnect only
				// sends; the next SendCommandLock waits for the previous response. Without
				// OnDisconnectResponse every step would wait the full command timeout.
				_bgLib.BLEResponseGAPSetScanParameters += OnSetScanParametersDiscoveryResponse;
				_bgLib.BLEResponseGAPDiscover += OnStartGapDiscoveryResponse;
				_bgLib.BLEResponseGAPEndProcedure += OnEndProcedureResponse;
				_bgLib.BLEResponseGAPConnectDirect += OnConnectResponse;
				_bgLib.BLEResponseConnectionDisconnect += OnDisconnectResponse;
				_bgLib.BLEResponseATTClientReadByGroupType += OnStartServiceDiscoveryResponse;
				_bgLib.BLEResponseATTClientFindInformation += OnStartCharacteristicDiscoveryResponse;
				_bgLib.BLEResponseATTClientAttributeWrite += OnAttributeWriteResponse;
				_bgLib.BLEResponseATTClientReadByHandle += OnAttributeReadResponse;

				_bgLib.BLEEventSystemBoot += SystemBootEvent;
				_bgLib.BLEEventGAPScanResponse += GapScanResponseEvent;
				_bgLib.BLEEventConnectionStatus += ConnectionStatusEvent;
				_bgLib.BLEEventATTClientGroupFound += AttClientGroupFoundEvent;
				_bgLib.BLEEventATTClientFindInformationFound += AttClientFindInformationFoundEvent;
				_bgLib.BLEEventATTClientProcedureCompleted += AttClientProcedureCompletedEvent;
				_bgLib.BLEEventATTClientAttributeValue += AttClientAttributeValueEvent;
				_bgLib.BLEEventConnectionDisconnected += ConnectionDisconnected;
				_bgLib.BLEEventSystemProtocolError += OnProtocolError;

				// Disconnect all devices that'd be connected
				for (byte i = 0; i < 7; i++)
				{
					// Handles 0 to 6 are each sent a disconnect. Busy or write failures are
					// swallowed per handle, so Open always finishes the loop.
					try
					{
						Disconnect(i);
					}
					catch
					{
						// We don't care if it fails, it is a security
					}
				}

				Logger.Trace($"{LogPrefix} BGLib initialized");
			}
		}

		/// <summary>
		/// Closes the connection between the dongle and library
		/// </summary>
		public void Close()
		{
			// Nothing is open when Open found no dongle or Close already ran.
			if (_bgLib == null)
			{
				return;
			}

			// Close all open connections on close
			try
			{
				// The try encloses the whole loop, so the first failing Disconnect skips the
				// remaining handles.
				for (byte i = 0; i < 7; i++)
				{
					Disconnect(i);
				}
			}
			catch
			{
				Logger.Info($"{LogPrefix} Could not close all Bluegiga connections, dongle probably removed");
			}

			// Done before the port closes so no connection or pending flag carries into the next
			// Open.
			ResetInternalState();

			try
			{
				_serialPort.Close();
			}
			catch
			{
				Logger.Info($"{LogPrefix} Could not close Bluegiga dongle, it is probably removed");
			}
			// Runs even when Close threw, because a removed dongle still needs its port disposed.
			_serialPort.Dispose();

			_bgLib.BLEResponseGAPSetScanParameters -= OnSetScanParametersDiscoveryResponse;
			_bgLib.BLEResponseGAPDiscover -= OnStartGapDiscoveryResponse;
			_bgLib.BLEResponseGAPEndProcedure -= OnEndProcedureResponse;
			_bgLib.BLEResponseGAPConnectDirect -= OnConnectResponse;
			_bgLib.BLEResponseConnectionDisconnect -= OnDisconnectResponse;
			_bgLib.BLEResponseATTClientReadByGroupType -= OnStartServiceDiscoveryResponse;
			_bgLib.BLEResponseATTClientFindInformation -= OnStartCharacteristicDiscoveryResponse;
			_bgLib.BLEResponseATTClientAttributeWrite -= OnAttributeWriteResponse;
			_bgLib.BLEResponseATTClientReadByHandle -= OnAttributeReadResponse;
			_bgLib.BLEEventSystemBoot -= SystemBootEvent;
			_bgLib.BLEEventGAPScanResponse -= GapScanResponseEvent;
			_bgLib.BLEEventConnectionStatus -= ConnectionStatusEvent;
			_bgLib.BLEEventATTClientGroupFound -= AttClientGroupFoundEvent;
			_bgLib.BLEEventATTClientFindInformationFound -= AttClientFindInformationFoundEvent;
			_bgLib.BLEEventATTClientProcedureCompleted -= AttClientProcedureCompletedEvent;
			_bgLib.BLEEventATTClientAttributeValue -= AttClientAttributeValueEvent;
			_bgLib.BLEEventConnectionDisconnected -= ConnectionDisconnected;
			_bgLib.BLEEventSystemProtocolError -= OnProtocolError;
			// Every command dereferences _bgLib, so Open must run again before any further
			// command.
			_bgLib = null;

			_dataReaderRunning = false;
			// The reader polls every 50, so it normally sees the flag within this 100 wait.
			_dataReader.Join(100);
		}

		#endregion

		#region Commands

		/// <summary>
		/// Returns 0 when no response arrives within 750. The polling lasts longer than the 500
		/// command watchdog.
		/// </summary>
		public int GetMaxConnection()
		{
			int maxConnectionCount = 0;
			bool responseReceived = false;
			string commandName = "Get max connections";

			StartProcedureWaitUnlock();
			SendCommandLock(commandName);

			void OnGetConnections(object sender, Bluegiga.BLE.Responses.System.GetConnectionsEventArgs e)
			{
				_bgLib.BLEResponseSystemGetConnections -= OnGetConnections;
				CommandSentSuccessfully();
				maxConnectionCount = e.maxconn;
				responseReceived = true;
			}
			// Attached before sending so a fast response is not missed. The handler detaches
			// itself on the first response.
			_bgLib.BLEResponseSystemGetConnections += OnGetConnections;

			SendCommandAsync(_bgLib.BLECommandSystemGetConnections(), commandName);

			DateTime timeout = DateTime.Now + TimeSpan.FromMilliseconds(750);
			while (!responseReceived && DateTime.Now <= timeout)
			{
				Thread.Sleep(WaitCommandDelayMs);
			}

			return maxConnectionCount;
		}

		#region Discovery

		/// <summary>
		/// Sends to scan parameters and GAP discovery command
		/// </summary>
		/// <param name="mode">The scanning mode</param>
		public void StartDiscovery(BluegigaDiscoveryMode mode)
		{
			// The second command's SendCommandLock waits for the first command's response.
			SetScanParametersDiscovery(mode);
			StartGapDiscovery(mode);
		}

		/// <summary>
		/// Sends the scan parameters command
		/// </summary>
		/// <param name="mode">The scanning mode</param>
		public void SetScanParametersDiscovery(BluegigaDiscoveryMode mode)
		{
			string commandName = "Set scan parameters";
			SendCommandLock(commandName);
			// Interval and window are passed equal, both 200 in BGLib units.
			SendCommandAsync(_bgLib.BLECommandGAPSetScanParameters(200, 200, (byte)mode), commandName);
		}

		private void OnSetScanParametersDiscoveryResponse(object s, EventArgs e)
		{
			CommandSentSuccessfully();
		}

		/// <summary>
		/// Sends the GAP scanning command
		/// </summary>
		/// <param name="mode">The scanning mode</param>
		public void StartGapDiscovery(BluegigaDiscoveryMode mode)
		{
			string commandName = "GAP discover";
			SendCommandLock(commandName);
			SendCommandAsync(_bgLib.BLECommandGAPDiscover((byte)mode), commandName);
		}

		private void OnStartGapDiscoveryResponse(object s, EventArgs e)
		{
			CommandSentSuccessfully();
		}

		/// <summary>
		/// Sends the end procedure command
		/// </summary>
		public void StopDiscovery()
		{
			EndProcedure();
		}

		#endregion

		#region Connect & procedures

		/// <summary>
		/// Stops the currently running procedure
		/// </summary>
		public void EndProcedure()
		{
			string commandName = "End procedure";
			SendCommandLock(commandName);
			SendCommandAsync(_bgLib.BLECommandGAPEndProcedure(), commandName);
		}

		/// <summary>
		/// Releases both locks. A watchdog's EndProcedure frees a stuck procedure only through this
		/// response.
		/// </summary>
		private void OnEndProcedureResponse(object s, EventArgs e)
		{
			CommandSentSuccessfully();
			ProcedureEndedSuccessfully();
		}

		/// <summary>
		/// Connects to a device or stops trying
		/// </summary>
		/// <param name="address">The address</param>
		/// <param name="addressType">The address type</param>
		/// <param name="minimalConnectionInterval">The connection interval in ms</param>
		/// <param name="maximalConnectionInterval">The connection interval in ms</param>
		/// <param name="timeout">The timeout in ms</param>
		/// <param name="latency">The latency in connection intervals</param>
		public void Connect(byte[] address, byte addressType, ushort minimalConnectionInterval, ushort maximalConnectionInterval, ushort timeout, ushort latency)
		{
			string commandName = "GAP connect direct";
			// The procedure lock is taken before the command lock. It is released by
			// ConnectionStatusEvent or by the EndProcedure response after the watchdog.
			StartProcedureLock(BluegigaProcedures.Connect);
			try
			{
				SendCommandLock(commandName);
				// Converts to radio units with truncation: intervals in 1.25 ms steps, timeout in 10
				// ms steps. E.g. 30 ms gives 24, 31 ms gives 24 (24.8 truncated), and timeout 1000
				// gives 100. Latency is passed unchanged.
				SendCommandAsync(_bgLib.BLECommandGAPConnectDirect(address, addressType, (ushort)(minimalConnectionInterval / 1.25), (ushort)(maximalConnectionInterval / 1.25), (ushort)(timeout / 10), latency), commandName);
			}
			catch
			{
				// The command was not sent, so no completion will release the procedure.
				ProcedureEndedSuccessfully();
				throw;
			}
		}

		private void OnConnectResponse(object s, ConnectDirectEventArgs eventArgs)
		{
			CommandSentSuccessfully();
			// Sends EndProcedure after ConnectTimeoutMs, unless ProcedureEndedSuccessfully cancels
			// the token first.
			Task.Delay(ConnectTimeoutMs).ContinueWith(t =>
			{
				try
				{
					Logger.Debug($"{LogPrefix} Connect timed out, aborting");
					EndProcedure();
				}
				catch
				{
					// We don't want a crash on TPL side, it has been cancelled anyway
				}
			}, _procedureWatchdogTokenSource.Token);
		}

		/// <summary>
		/// Disconnects from a BG connection
		/// </summary>
		/// <param name="connection">The connection ID</param>
		public void Disconnect(byte connection)
		{
			string commandName = "Disconnect";
			// We are actually force breaking any procedure to disconnect
			StartProcedureWaitUnlock();
			SendCommandLock(commandName);
			SendCommandAsync(_bgLib.BLECommandConnectionDisconnect(connection), commandName);
		}

		private void OnDisconnectResponse(object s, DisconnectEventArgs disconnectEventArgs)
		{
			CommandSentSuccessfully();
			Logger.Trace($"{LogPrefix} Disconnect result : '{disconnectEventArgs.result}'");
		}

		/// <summary>
		/// Starts a discovering procedure to get all of the GATT services
		/// </summary>
		/// <param name="connection">The connection ID</param>
		/// <param name="start">An hexadecimal equivalent service ID to start</param>
		/// <param name="end">An hexadecimal euivalent service ID to end</param>
		/// <param name="uuid">A service UUID to filter</param>
		public void StartServiceDiscovery(byte connection, ushort start, ushort end, byte[] uuid)
		{
			string commandName = "Service discovery";
			// Tied to the connection so its ATT completion event or its disconnect releases the
			// procedure.
			StartProcedureLock(BluegigaProcedures.ServiceDiscovery, connection);
			try
			{
				SendCommandLock(commandName);
				SendCommandAsync(_bgLib.BLECommandATTClientReadByGroupType(connection, start, end, uuid), commandName);
			}
			catch
			{
				// The command was not sent, so no completion will release the procedure.
				ProcedureEndedSuccessfully();
				throw;
			}
		}

		private void OnStartServiceDiscoveryResponse(object s, ReadByGroupTypeEventArgs readByGroupTypeEventArgs)
		{
			CommandSentSuccessfully();
			Task.Delay(ProcedureTimeoutMs).ContinueWith(t =>
			{
				try
				{
					Logger.Warn($"{LogPrefix} Service discovery timed out, aborting");
					EndProcedure();
				}
				catch
				{
					// We don't want a crash on TPL side, it has been cancelled anyway
				}
			}, _procedureWatchdogTokenSource.Token);
		}

		/// <summary>
		/// Finds all of the characteristic of service given the handle range
		/// </summary>
		/// <param name="connection">The connection ID</param>
		/// <param name="start">A start handle</param>
		/// <param name="end">An end handle</param>
		public void StartCharacteristicDiscovery(byte connection, ushort start, ushort end)
		{
			string commandName = "Characteristic discovery";
			StartProcedureLock(BluegigaProcedures.CharacteristicDiscovery, connection);
			try
			{
				SendCommandLock(commandName);
				SendCommandAsync(_bgLib.BLECommandATTClientFindInformation(connection, start, end), commandName);
			}
			catch
			{
				// The command was not sent, so no completion will release the procedure.
				ProcedureEndedSuccessfully();
				throw;
			}
		}

		private void OnStartCharacteristicDiscoveryResponse(object s, EventArgs e)
		{
			CommandSentSuccessfully();
			Task.Delay(ProcedureTimeoutMs).ContinueWith(t =>
			{
				try
				{
					Logger.Warn($"{LogPrefix} Charateristic discovery timed out, aborting");
					EndProcedure();
				}
				catch
				{
					// We don't want a crash on TPL side, it has been cancelled anyway
				}
			}, _procedureWatchdogTokenSource.Token);
		}

		#endregion

		#region Attributes

		/// <summary>
		/// Writes an attribute on a given connection
		/// </summary>
		/// <param name="connection">The connection ID</param>
		/// <param name="atthandle">An att handle</param>
		/// <param name="data">The data to send</param>
		public void AttributeWrite(byte connection, ushort atthandle, byte[] data)
		{
			// Takes no procedure lock and waits for none, yet its response still arms a procedure
			// watchdog.
			string commandName = "Attribute write";
			SendCommandLock(commandName);
			SendCommandAsync(_bgLib.BLECommandATTClientAttributeWrite(connection, atthandle, data), commandName);
		}

		private void OnAttributeWriteResponse(object s, EventArgs e)
		{
			CommandSentSuccessfully();
			Task.Delay(ProcedureTimeoutMs).ContinueWith(t =>
			{
				try
				{
					Logger.Warn($"{LogPrefix} Attribute write timed out, aborting");
					EndProcedure();
				}
				catch
				{
					// We don't want a crash on TPL side, it has been cancelled anyway
				}
			}, _procedureWatchdogTokenSource.Token);
		}

		/// <summary>
		/// Reads an attribute on a given connection
		/// </summary>
		/// <param name="connection">The connection ID</param>
		/// <param name="atthandle">An att handle</param>
		public void AttributeRead(byte connection, ushort atthandle)
		{
			string commandName = "Attribute read";
			// Waits for running procedures but claims none. The value arrives later through
			// AttClientAttributeValueEvent.
			StartProcedureWaitUnlock();
			SendCommandLock(commandName);
			SendCommandAsync(_bgLib.BLECommandATTClientReadByHandle(connection, atthandle), commandName);
		}

		private void OnAttributeReadResponse(object s, Bluegiga.BLE.Responses.ATTClient.ReadByHandleEventArgs readByHandleEventArgs)
		{
			CommandSentSuccessfully();
			// Results for unregistered handles are only logged.
			if (_activeConnections.ContainsKey(readByHandleEventArgs.connection))
			{
				_activeConnections[readByHandleEventArgs.connection].AttributeReadResponse(s, readByHandleEventArgs.result);
				return;
			}
			Logger.Warn($"{LogPrefix} ResponseAttClientReadByHandle for unknown connection '{readByHandleEventArgs.connection}'");
		}

		#endregion

		#region Connection

		/// <summary>
		/// Gets the connection quality
		/// </summary>
		/// <param name="connection">The connection ID</param>
		/// <returns>The signed RSSI quality of the connection</returns>
		public int GetRssi(byte connection)
		{
			// Returns 0 when no response arrives within 750, the same value as no reading.
			int rssi = 0;
			bool responseReceived = false;
			string commandName = "Get RSSI";

			StartProcedureWaitUnlock();
			SendCommandLock(commandName);

			void OnGetRssi(object s, Bluegiga.BLE.Responses.Connection.GetRssiEventArgs g)
			{
				_bgLib.BLEResponseConnectionGetRssi -= OnGetRssi;
				CommandSentSuccessfully();
				rssi = g.rssi;
				responseReceived = true;
			}
			_bgLib.BLEResponseConnectionGetRssi += OnGetRssi;

			SendCommandAsync(_bgLib.BLECommandConnectionGetRssi(connection), commandName);

			DateTime timeout = DateTime.Now + TimeSpan.FromMilliseconds(750);
			while (!responseReceived && DateTime.Now <= timeout)
			{
				Thread.Sleep(WaitCommandDelayMs);
			}

			return rssi;
		}

		#endregion

		#endregion

		#region Events

		private void SystemBootEvent(object sender, Bluegiga.BLE.Events.System.BootEventArgs e)
		{
			Logger.Trace($"{LogPrefix} ble_evt_system_boot: \tmajor={e.major}, minor={e.minor}, patch={e.patch}, build={e.build}, ll_version={e.ll_version}, protocol_version={e.protocol_version}, hw={e.hw}");
		}

		private void OnProtocolError(object sender, Bluegiga.BLE.Events.System.ProtocolErrorEventArgs e)
		{
			Logger.Error($"{LogPrefix} Protocol error : reason={e.reason}");
		}

		private void GapScanResponseEvent(object sender, Bluegiga.BLE.Events.GAP.ScanResponseEventArgs e)
		{
			BleEventGapScanResponse?.Invoke(sender, e);
		}

		private void ConnectionStatusEvent(object sender, Bluegiga.BLE.Events.Connection.StatusEventArgs e)
		{
			Logger.Trace($"{LogPrefix} ble_evt_connection_status: connection={e.connection}, flags={e.flags}, address=[{Utils.ByteArrayToHexString(e.address)}], address_type={e.address_type}, conn_interval={e.conn_interval}, timeout={e.timeout}, latency={e.latency}, bonding={e.bonding}");

			// If we are trying to connect successfully (a peer device is dictated the connection, we just need to end the procedure like the Bluegiga backend)
			lock (this)
			{
				// Any status event ends a Connect procedure, whatever its flags.
				if (_pendingProcedure == BluegigaProcedures.Connect)
				{
					ProcedureEndedSuccessfully();
				}
			}

			// New connection accepted
			if ((e.flags & 0x04) > 0)
			{
				// A reused handle gets a fresh BluegigaConnection instead of the old object.
				if (_activeConnections.ContainsKey(e.connection))
				{
					_activeConnections.Remove(e.connection);
				}
				BluegigaConnection connection = new BluegigaConnection(e.address, e.connection);
				_activeConnections.Add(e.connection, connection);
				ConnectionAccepted?.Invoke(connection);

				// We manually update the connection parameters because we can't fire an event from the constructor
				if (_activeConnections.ContainsKey(e.connection))
				{
					_activeConnections[e.connection].ConnectionStatusEvent(e);
				}
				else
				{
					Logger.Info($"{LogPrefix} Received a connection status event for device {Utils.ByteArrayToHexString(e.address)} but it isn't registered. Disconnecting.");
					Disconnect(e.connection);
				}
			}
		}

		private void DongleDataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
		{
			SerialPort sp = (SerialPort)sender;
			if (sp.IsOpen)
			{
				// BytesToRead is sampled once. Bytes arriving during the read wait for the next
				// DataReceived.
				int bytesToRead = sp.BytesToRead;
				byte[] recvBuffer = new byte[bytesToRead];
				sp.Read(recvBuffer, 0, bytesToRead);
				foreach (byte bytesReceived in recvBuffer)
				{
					_bgLib.Parse(bytesReceived);
				}
			}
		}

		private void AttClientGroupFoundEvent(object sender, Bluegiga.BLE.Events.ATTClient.GroupFoundEventArgs e)
		{
			if (_activeConnections.ContainsKey(e.connection))
			{
				_activeConnections[e.connection].ServiceFoundHandler(sender, e);
				return;
			}
			Logger.Warn($"{LogPrefix} AttClientGroupFoundEvent for unknown connection '{e.connection}'");
		}

		private void AttClientFindInformationFoundEvent(object sender, Bluegiga.BLE.Events.ATTClient.FindInformationFoundEventArgs e)
		{
			if (_activeConnections.ContainsKey(e.connection))
			{
				_activeConnections[e.connection].CharacteristicFoundHandler(sender, e);
				return;
			}
			Logger.Warn($"{LogPrefix} AttClientFindInformationFoundEvent for unknown connection '{e.connection}'");
		}

		private void AttClientProcedureCompletedEvent(object sender, Bluegiga.BLE.Events.ATTClient.ProcedureCompletedEventArgs e)
		{
			Logger.Trace($"{LogPrefix} AttClientProcedureCompletedEvent for connection '{e.connection}'");

			lock (this)
			{
				// A Connect procedure carries connection -1, so ATT completions never end it.
				if (e.connection == _pendingProcedureConnection)
				{
					ProcedureEndedSuccessfully();
				}
			}

			if (_activeConnections.ContainsKey(e.connection))
			{
				_activeConnections[e.connection].ProcedureCompletedHandler(sender, e);
				return;
			}
			Logger.Warn($"{LogPrefix} AttClientProcedureCompletedEvent for unknown connection '{e.connection}'");
		}

		private void AttClientAttributeValueEvent(object sender, Bluegiga.BLE.Events.ATTClient.AttributeValueEventArgs e)
		{
			if (_activeConnections.ContainsKey(e.connection))
			{
				_activeConnections[e.connection].ValueChangedHandler(sender, e);
				return;
			}
			Logger.Warn($"{LogPrefix} AttClientAttributeValueEvent for unknown connection '{e.connection}'");
		}

		private void ConnectionDisconnected(object sender, Bluegiga.BLE.Events.Connection.DisconnectedEventArgs e)
		{
			Logger.Debug($"{LogPrefix} ConnectionDisconnected event for connection '{e.connection}'. Reason : '{e.reason}'");

			lock (this)
			{
				// Releases a procedure whose connection dropped, so waiters need not run into the
				// procedure timeout.
				if (_pendingProcedure != BluegigaProcedures.None && _pendingProcedureConnection == e.connection)
				{
					ProcedureEndedSuccessfully();
				}
			}

			if (_activeConnections.ContainsKey(e.connection))
			{
				_activeConnections[e.connection].OnConnectionDisconnected(sender);
				return;
			}
			Logger.Warn($"{LogPrefix} ConnectionDisconnected event for unknown connection '{e.connection}'");
		}

		#endregion

		#region Command pipeline

		/// <summary>
		/// Spins until the command flag is free. Throws DeviceCommunicationBleBusyException after
		/// CommandTimeoutMs, measured from the first attempt rather than per retry.
		/// </summary>
		private void SendCommandLock(string commandName = "")
		{
			// Wait until the lock is released
			DateTime timeouthat = DateTime.Now;
			while (true)
			{
				lock (this)
				{
					if (!_isCommandPending)
					{
						_isCommandPending = true;
						_pendingCommandName = commandName;
						break;
					}
				}

				if (DateTime.Now > timeouthat + TimeSpan.FromMilliseconds(CommandTimeoutMs))
				{
					throw new DeviceCommunicationBleBusyException();
				}

				Thread.Sleep(WaitCommandDelayMs);
				Logger.Trace($"{LogPrefix} Command '{commandName}' waiting on command '{_pendingCommandName}'");
			}
			Logger.Trace($"{LogPrefix} Command '{commandName}' unlocked");
		}

		private void CommandSentSuccessfully()
		{
			lock (this)
			{
				Logger.Trace($"{LogPrefix} Command '{_pendingCommandName}' sent successfully");
				// Cancels the timer so that a late watchdog cannot clear the flag of the next
				// command.
				_commandWatchdogTokenSource.Cancel();
				_isCommandPending = false;
			}
		}

		private void SendCommandAsync(byte[] command, string name)
		{
			Logger.Debug($"{LogPrefix} Sending command '{name}'...");

			// If no response arrives within CommandTimeoutMs, clears the flag so later commands
			// are not blocked. Each command gets its own token, as the last one was cancelled.
			_commandWatchdogTokenSource = new CancellationTokenSource();
			Task.Delay(CommandTimeoutMs).ContinueWith(t =>
			{
				try
				{
					Logger.Warn($"{LogPrefix} Command '{_pendingCommandName}' timed out, aborting");
					_isCommandPending = false;
				}
				catch
				{
					// We don't want a crash on TPL side, it has been cancelled anyway
				}
			}, _commandWatchdogTokenSource.Token);

			// Serialises writes from callers and from watchdog tasks that send EndProcedure, so
			// their packets never interleave. Any write failure is reported as a removed dongle.
			lock (_serialPort)
			{
				try
				{
					_bgLib.SendCommand(_serialPort, command);
				}
				catch
				{
					// Dongle was removed
					throw new BluegigaWorkerNoDongle();
				}
			}
		}

		#endregion

		#region Procedure pipeline

		/// <summary>
		/// Also reached on timeout through the EndProcedure response, so it means "procedure
		/// released", not only success.
		/// </summary>
		private void ProcedureEndedSuccessfully()
		{
			lock (this)
			{
				Logger.Debug($"{LogPrefix} Procedure '{_pendingProcedure}' ended successfully, watchdogs cancelled");
				_procedureWatchdogTokenSource.Cancel();
				_pendingProcedure = BluegigaProcedures.None;
				_pendingProcedureConnection = -1;
			}
		}

		/// <summary>
		/// Claims the single procedure slot, polling every WaitProcedureDelayMs. Throws
		/// DeviceCommunicationBleBusyException after ProcedureTimeoutMs.
		/// </summary>
		private void StartProcedureLock(BluegigaProcedures procedure, int connection = -1)
		{
			// Wait until the lock is released
			DateTime timeout = DateTime.Now;
			while (true)
			{
				lock (this)
				{
					if (_pendingProcedure == BluegigaProcedures.None)
					{
						_pendingProcedure = procedure;
						_pendingProcedureConnection = connection;
						break;
					}
				}

				if (DateTime.Now > timeout + TimeSpan.FromMilliseconds(ProcedureTimeoutMs))
				{
					Logger.Error($"{LogPrefix} Procedure '{procedure}' waited too long for '{_pendingProcedure}' to end, it was aborted");
					throw new DeviceCommunicationBleBusyException();
				}

				Thread.Sleep(WaitProcedureDelayMs);
				Logger.Trace($"{LogPrefix} Procedure '{procedure}' waiting for '{_pendingProcedure}' to end");
			}
			Logger.Trace($"{LogPrefix} Procedure '{procedure}' unlocked");
		}

		/// <summary>
		/// Waits for the slot to be free but does not claim it. Used by commands that must not
		/// overlap a procedure.
		/// </summary>
		private void StartProcedureWaitUnlock()
		{
			// Wait until the procedure has ended
			DateTime timeout = DateTime.Now;
			while (true)
			{
				lock (this)
				{
					if (_pendingProcedure == BluegigaProcedures.None)
					{
						break;
					}
				}

				if (DateTime.Now > timeout + TimeSpan.FromMilliseconds(ProcedureTimeoutMs))
				{
					Logger.Error($"{LogPrefix} A command waited to long for '{_pendingProcedure}' to end, it was aborted");
					throw new DeviceCommunicationBleBusyException();
				}

				Thread.Sleep(WaitProcedureDelayMs);
				Logger.Trace($"{LogPrefix} A command is waiting for '{_pendingProcedure}' to end");
			}
		}

		private void ResetInternalState()
		{
			// Dropped without notifying the BluegigaConnection objects.
			_activeConnections.Clear();

			_commandWatchdogTokenSource.Cancel();
			_isCommandPending = false;

			_procedureWatchdogTokenSource.Cancel();
			_pendingProcedure = BluegigaProcedures.None;
			_pendingProcedureConnection = -1;
		}

		#endregion
	}
}
