using TlcConnectorApi;

namespace TlcConnector
{
	/// <summary>
	/// The dongle is removed (handle invalidated by driver)
	/// </summary>
	public class BluegigaWorkerNoDongle : DallavelException
	{
		/// <summary>
		/// Thrown when no matching device has a COM port, and when a command write fails.
		/// </summary>
		public BluegigaWorkerNoDongle() { }
	}
}
