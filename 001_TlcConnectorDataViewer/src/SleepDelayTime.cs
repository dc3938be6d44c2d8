namespace TlcConnector.DataViewer.DataModel
{
    /// <summary>
    /// A sleep delay of a Bluetooth device, in minutes.
    /// </summary>
    public class SleepDelayTime
    {
        public SleepDelayTime(int minutes)
        {
            Minutes = minutes;
        }

        public int Minutes { get; }
    }
}
