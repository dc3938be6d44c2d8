using System.Linq;

namespace TlcConnector
{
    /// <summary>
    /// The TLC Connector service application. With --simulated, the simulated instruments are
    /// detected and installed as well.
    /// </summary>
    public class TlcConnectorApplication : Application
    {
        private bool _simulated;

        public TlcConnectorApplication(string[] args) : base(args)
        {
        }

        protected override void ManageArgs(string[] args)
        {
            _simulated = args.Contains("--simulated");
        }

        public override void Start()
        {
            base.Start();
            if (_simulated)
            {
                var detector = TlcConnector.DeviceDetectorManager.DeviceDetectors.AddNew<DeviceDetectorSimulated>();
                detector.TlcConnector = TlcConnector;
                detector.Start();
            }
        }
    }
}
