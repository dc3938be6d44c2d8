using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Concept.Model;
using NLog;
using TlcConnectorApi;

namespace TlcConnector{
/// <summary>
/// Abstract class for device detector. There is two ways to look for instruments : through the USB ports for USB instruments, and through lookup for BLE instruments. This is the base class of these two detectors.
/// </summary>
public abstract class DeviceDetector : DallavelComponent, IDeviceDetector{
	private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private static readonly string ModelReferencesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources\\ModelReferences.csv");

    /// <summary>
    /// Indicate if the detector starts automatically
    /// </summary>
    public abstract bool IsAutoStartEnabled { get; }

    /// <summary>
    /// Indicate id the detector installs automatically detected instruments
    /// </summary>
    public abstract bool IsAutoInstallEnabled { get; }

    /// <summary>
    /// Returns the existing devices related to this detector (USB or BLE)
    /// </summary>
    protected abstract IEnumerable<Device> SpecificDevices { get; }

    /// <summary>
    /// Returns true if the detector has no device attached, and therefore can add one
    /// </summary>
    public abstract bool CanAddDevice { get; }

    /// <summary>
    /// Each line after the header needs at least six ';' fields, the second holding comma-separated
    /// alternative references. A missing file or a short line ends the application.
    /// </summary>
    static DeviceDetector() {
        try {
            // Load default model references (overriden by dynamically loaded references)
            using (var sr = new StreamReader(ModelReferencesPath)) {

                ModelReferenceInformation = new List<ModelReferenceInformation>();
                string line;
                bool isFirstLine = true;
                while ((line = sr.ReadLine()) != null) {
                    if (isFirstLine) {
                        isFirstLine = false;
                    } else {
                        string[] split = line.Split(';');
                        ModelReferenceInformation.Add(new ModelReferenceInformation(split[0], split[1].Split(','), split[2], split[3], split[4], split[5]));
                    }

                }

                sr.Close();
            }
        }
        catch (Exception e) {
            Logger.Fatal($"Could not read instrument model references from the application ({e.Message}). Please reinstall the software.");
            Utils.ApplicationFatalExit();
        }

    }

    /// <summary>
	/// Check that the serial number given in parameter complies with DALLAVEL norms
	/// </summary>
	/// <param name="serialNumber">Serial number to check</param>
	/// <returns>True if valid, false otherwise</returns>
	public static bool IsValidSerialNumber(string serialNumber) {
		// Exactly six ASCII letters or digits.
		if (serialNumber.Length != 6){
			return false;
		}
		if (!Regex.IsMatch(serialNumber, @"^[a-zA-Z0-9]*$")){
			return false;
		}
		return true;
	}

	/// <summary>
	/// Return the informations regarding the model reference
	/// </summary>
	/// <param name="reference">Reference of the instrument</param>
	/// <returns>Information from the model reference file</returns>
	public static ModelReferenceInformation GetInfoFromReference(string reference)
        {
		    ModelReferenceInformation result;
            // Matches the main reference first, then the alternatives; both go through the
            // ReferenceEquals below.
            result = ModelReferenceInformation.FirstOrDefault(i => ReferenceEquals(i.Reference, reference));
            if (result == null) {
                result = ModelReferenceInformation.FirstOrDefault(i => i.AlternativeReferences.Any(ar => ReferenceEquals(ar, reference)));
            }
            if (result != null) {
		        return result;
		    }
		    throw new ReferenceNotFound();
	}

	public static List<ModelReferenceInformation> ModelReferenceInformation { get; set; } 

    /// <summary>
    /// Shadows object.ReferenceEquals inside these classes. Null or empty never matches. Numeric
    /// strings compare by value, so "00530427" equals "530427".
    /// </summary>
    public static bool ReferenceEquals(string reference1, string reference2) {
        if (string.IsNullOrEmpty(reference1) || string.IsNullOrEmpty(reference2)) {
            return false;
        }
        if (reference1.Equals(reference2)) {
            return true;
        } 
        if (int.TryParse(reference1, out var r1) && int.TryParse(reference2, out var r2) && r1 == r2) {
            return true;
        }
        return false;
    }

	protected DeviceDetector (){
		Logger.Trace($"Initializing {Name}");
		AvailableDevices = new ConceptStaticList<Device>();
	}

	/// <summary>
	/// Collection of detected instruments (not installed)
	/// </summary>
	public ConceptStaticList<Device> AvailableDevices { get; set; }

    /// <summary>
    /// Collection of detected instruments (not installed)
    /// </summary>
    IEnumerable<IDevice> IDeviceDetector.AvailableDevices {
        get { return AvailableDevices; }
    }

    /// <summary>
    /// True if the detector is running, that is scanning 
    /// </summary>
    public virtual bool IsRunning { get; protected set; }

    /// <summary>
    /// True if the detector is running, that is actively scanning in order to detect instruments. 
    /// </summary>
    public virtual bool IsDiscoveryRunning { get; protected set; }


    public virtual void Initialize() {
    }

    /// <summary>
	/// Install an instrument
	/// </summary>
	/// <param name="deviceName"> Name of the object serie to install</param>
	/// <exception cref="InstrumentNotFound">Instrument not found</exception>
	public void InstallDevice (string deviceName) {
        // Only devices already detected can be installed; an unknown name raises
        // InstrumentNotFound.
        var d = AvailableDevices.FirstOrDefault(d1 => d1.Name == deviceName);
	    if (d != null) {
		    TlcConnector.Install(d);
		    return;
		}
		throw new InstrumentNotFound();
	}

    /// <summary>
    /// Starts the scanning process
    /// </summary>
    public abstract void Start();

    /// <summary>
    /// TLC-Connector instance
    /// </summary>
    public TlcConnector TlcConnector { get; set; }

    /// <summary>
    /// Stops the scanning process
    /// </summary>
    public abstract void Stop();
}
}
