using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Concept.Model;
using NLog;
using TlcConnectorApi;

namespace TlcConnector{
/// <summary>
/// Device detector manager. This class will monitor events related to USB devices to go looking for new devices (USB after plug-in) or check that existing ones are still available (USB through the COM events). It is the USB and BLE manager.
/// </summary>
public class DeviceDetectorManager : DallavelComponent, IDeviceDetectorManager{
	private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

	private ManagementEventWatcher _watcher;

    private DateTime _lastBleCheck = DateTime.Now;

    private bool _hadBluegigaDongle;

	/// <summary>
	/// Initialization at creation of this component. It starts the COM ports monitoring
	/// </summary>
	public void Initialize(){
		DeviceDetectors.AddNew<DeviceDetectorUsb>();
        DeviceDetectorUsb.TlcConnector = TlcConnector;
        foreach(var d in DeviceDetectors){
            d.Initialize();
        }
	    InitializeBle();
		Start();
	}

	/// <summary>
	/// Termination at deletion of this component
	/// </summary>
	public void Terminate(){
	}



	
	/// <summary>
	/// Device detectors handled by this manager
	/// </summary>
	[ConceptAutoCreate]
	public ConceptDynamicList<DeviceDetector> DeviceDetectors { get; set; }

	/// <summary>
	/// First USB detector found
	/// </summary>
	public DeviceDetectorUsb DeviceDetectorUsb
    {
	    get { return DeviceDetectors.OfType<DeviceDetectorUsb>().FirstOrDefault(); }
	}

    /// <summary>
    /// First USB detector found
    /// </summary>
    IDeviceDetector IDeviceDetectorManager.DeviceDetectorUsb
    {
        get { return DeviceDetectorUsb; }
    }

    /// <summary>
    /// First BLE detector found
    /// </summary>
    public DeviceDetectorBle DeviceDetectorBle
    {
	    get { return DeviceDetectors.OfType<DeviceDetectorBle>().FirstOrDefault(); }
	}

    /// <summary>
    /// First BLE detector found
    /// </summary>
    IDeviceDetector IDeviceDetectorManager.DeviceDetectorBle
    {
        get { return DeviceDetectorBle; }
    }

    public bool HasBle
    {
        get; 
        private set;
    }

    [ConceptAutoCreate]
    [ConceptSerialized]
    public ConceptStaticList<DeviceBleBluegiga> DevicesBluegiga { get; set; }

    [ConceptAutoCreate]
    [ConceptSerialized]
    public ConceptStaticList<DeviceBleUwp> DevicesUwp { get; set; }

	/// <summary>
	/// TLC-Connector instance containing this component
	/// </summary>
	public TlcConnector TlcConnector{
		get { return (TlcConnector) Container; }
	}


    /// <summary>
	/// Start COM ports event surveillance
	/// </summary>
	public void Start() {
	    // Any Windows device change, not only COM ports, triggers OnDeviceChanged.
	    _watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent"));
		_watcher.EventArrived += OnDeviceChanged;
		_watcher.Start();
	}

	/// <summary>
	/// Stop COM ports event surveillance
	/// </summary>
	public void Stop() {
		_watcher.Stop();
		_watcher.EventArrived -= OnDeviceChanged;
		// Start makes a new watcher.
		_watcher.Dispose();
	    // BLE detectors are removed on stop so their devices are uninstalled and the dongle is
	    // closed.
	    if (DeviceDetectorBle is DeviceDetectorBleBluegiga) {
	        RemoveBlueGigaDetector();
	    }
	    if (DeviceDetectorBle is DeviceDetectorBleUwp) {
	        RemoveUwpDetector();
        }

    }
    /// <summary>
    /// Method invoked when a device is plugged in
    /// </summary>
    private void OnDeviceChanged(object sender, EventArrivedEventArgs args) {
        // Throttle: bursts of device-change events within 2 s lead to a single BLE check.
        if (_lastBleCheck < DateTime.Now - TimeSpan.FromSeconds(2)) { 
            try {
                // Waited for, so that its failure is caught here.
                InitializeBle().GetAwaiter().GetResult();
            }
            catch (Exception e) {
                Logger.Error($"{LogPrefix} Error while checking for BLueGiga dongle.");
                Logger.Trace($"{LogPrefix} Details : {e.Message}");
            }
            _lastBleCheck = DateTime.Now;
        }
    }

	/// <summary>
	/// Launch scan processes. Invoked by connector start.
	/// </summary>
	public void StartDetectors(){
        if (DeviceDetectorUsb != null && DeviceDetectorUsb.IsAutoStartEnabled) {
	        DeviceDetectorUsb.Start();
	    }
        if ((DeviceDetectorBle != null) && (HasBle) && DeviceDetectorBle.IsAutoStartEnabled) {
	        DeviceDetectorBle.Start();
	    }
	}

	/// <summary>
	/// Stop scan processes. Invokes by connector stop.
	/// </summary>
	public void StopDetectors(){
        DeviceDetectorUsb?.Stop();
        DeviceDetectorBle?.Stop();
    }

	/// <summary>
	/// Initialization of the BLE part, called at creation, and in case of dongle plugin
	/// </summary>
	public async Task InitializeBle() {

	    bool hasBluegigaDongle = BluegigaWorker.HasBluegigaDongle();
	    bool hasWindowsBle = false;
	    // The Windows BLE check runs only on OS build 15063 or later; on older builds native BLE
	    // always counts as absent.
	    if (Utils.OsVersionBuild() >= 15063) {
	        hasWindowsBle = await BleAdapterChecker.HasBleAdapter();
	    }

	    Logger.Trace($"Has native BLE : {hasWindowsBle}");

        // Acts only when the dongle state changes. A dongle replaces the Windows detector, since
        // only one BLE detector is kept.
        if (hasBluegigaDongle != _hadBluegigaDongle) {
            if (hasBluegigaDongle) {
                _hadBluegigaDongle = true;
                try {
                    if (DeviceDetectorBle is DeviceDetectorBleUwp) {
                        RemoveUwpDetector();
                    }
                }
                catch (Exception e) {
                    Logger.Error($"{LogPrefix} Could not remove Windows Bluetooth support");
                    Logger.Trace($"Details : {e.Message}");
                }
                try {
                    if (!(DeviceDetectorBle is DeviceDetectorBleBluegiga)) {
                        CreateBlueGigaDetector();
                    }
                }
                catch (Exception e) {
                    Logger.Error($"{LogPrefix} Could not initialize Bluegiga Bluetooth support");
                    Logger.Trace($"Details : {e.Message}");
                }
            }

            if (!hasBluegigaDongle) {
                _hadBluegigaDongle = false;
                try {
                    if (DeviceDetectorBle is DeviceDetectorBleBluegiga) {
                        RemoveBlueGigaDetector();
                    }
                }
                catch (Exception e) {
                    Logger.Error($"{LogPrefix} Could not remove Bluegiga Bluetooth support");
                    Logger.Trace($"Details : {e.Message}");
                }
            }
        }

	    // The Windows detector is created only when no BLE detector exists at all, so a Bluegiga
	    // detector takes precedence.
	    if ((DeviceDetectorBle == null) && hasWindowsBle) {
	        try {
	            if (!(DeviceDetectorBle is DeviceDetectorBleUwp) && hasWindowsBle) {
	                CreateUwpDetector();
	            }

	        }
	        catch (Exception e) {
	            Logger.Error($"{LogPrefix} Could not initialize Windows Bluetooth support");
	            Logger.Trace($"Details : {e.Message}");
	        }
	    } else if ((DeviceDetectorBle != null) && !hasWindowsBle) {
	        try {
	            if (DeviceDetectorBle is DeviceDetectorBleUwp) {
	                RemoveUwpDetector();
	            }
	        }
	        catch (Exception e) {
	            Logger.Error($"{LogPrefix} Could not remove Windows Bluetooth support");
	            Logger.Trace($"Details : {e.Message}");
	        }
	    }
	}

    private void CreateUwpDetector() {
        try {
            DeviceDetectors.AddNew<DeviceDetectorBleUwp>();
            // DeviceDetectorBle returns the first BLE detector, which is the one just added only
            // while no other BLE detector exists.
            DeviceDetectorBle.TlcConnector = TlcConnector;
            DeviceDetectorBle.Initialize();
            HasBle = true;
            // Copy first, because Install may change DevicesUwp while it is being iterated.
            var aux = new List<DeviceBleUwp>(DevicesUwp);
            foreach (var device in aux) {
                TlcConnector.Install(device);
            }
        }
        catch {
            Logger.Warn($"{LogPrefix} Could not create standard Bluetooth detector. BLE is disabled.");
        }
    }

    private void RemoveUwpDetector() {
        HasBle = false;
        DeviceDetectorBle.Stop();
        DeviceDetectors.Remove(DeviceDetectorBle);
	    // Uninstalled Windows BLE devices are kept in DevicesUwp so CreateUwpDetector can
	    // reinstall them later.
	    var uwps = TlcConnector.Devices.Where(d => d is DeviceBleUwp).ToList();
        foreach(var d in uwps){
            TlcConnector.Uninstall(d);
            DevicesUwp.Add(d);
        }
    }

    private void CreateBlueGigaDetector() {
        Logger.Debug($"{LogPrefix} Initializing Bluegiga dongle");
        // The dongle is opened before the detector is created and initialised.
        BluegigaWorker.Instance.Open();
        DeviceDetectors.AddNew<DeviceDetectorBleBluegiga>();
        DeviceDetectorBle.TlcConnector = TlcConnector;
        DeviceDetectorBle.Initialize();
        HasBle = true;
        var blueGigas = new List<DeviceBleBluegiga>(DevicesBluegiga);
        foreach (var device in blueGigas) {
            TlcConnector.Install(device);
        }
        Logger.Info($"{LogPrefix} BlueGiga is initialized and ready");
    }

    private void RemoveBlueGigaDetector() {
        Logger.Info($"{LogPrefix} Bluegiga removed");
        HasBle = false;
	    try {
	        // Stop failures are ignored so that the detector and its devices are still removed
	        // after the dongle is unplugged.
	        DeviceDetectorBle.Stop();
	    }
	    catch {
	    }
	    // The dongle outlives its detector, which no longer takes its advertisements.
	    BluegigaWorker.Instance.BleEventGapScanResponse -= ((DeviceDetectorBleBluegiga)DeviceDetectorBle).GapScanResponseEvent;
	    DeviceDetectors.Remove(DeviceDetectorBle);
	    var bluegigas = TlcConnector.Devices.Where(d => d is DeviceBleBluegiga).ToList();
	    foreach (var d in bluegigas) {
	        TlcConnector.Uninstall(d);
            DevicesBluegiga.Add(d);
	    }
	    // The dongle is closed last, after every Bluegiga device has been uninstalled.
	    BluegigaWorker.Instance.Close();
    }
}
}
