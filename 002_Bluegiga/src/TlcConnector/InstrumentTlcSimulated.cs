namespace TlcConnector{
/// <summary>
/// Identification data of a simulated instrument
/// </summary>
public class InstrumentTlcSimulated{
	/// <summary>
	/// Instrument's serial number
	/// </summary>
	public string SerialNumber { get; set; }

	/// <summary>
	/// Instrument's model reference
	/// </summary>
	public string Reference { get; set; }

	/// <summary>
	/// Instrument's family
	/// </summary>
	public string Family { get; set; }
}
}
