using Concept.Utils.Wpf;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// How serious an alarm is; the AlarmManager shows the most serious one.
    /// </summary>
    public enum AlarmSeverity
    {
        Warning,
        Error
    }

    /// <summary>
    /// A message shown by the alarm viewer until it is acknowledged.
    /// </summary>
    public class Alarm
    {
        private WpfCommand _commandAcknowledge;

        public Alarm(string message, AlarmSeverity severity)
        {
            Message = message;
            Severity = severity;
        }

        public string Message { get; }

        public AlarmSeverity Severity { get; }

        /// <summary>
        /// Removes the alarm from the AlarmManager.
        /// </summary>
        public WpfCommand CommandAcknowledge
        {
            get
            {
                if (_commandAcknowledge == null)
                {
                    _commandAcknowledge = new WpfCommand();
                    _commandAcknowledge.Executed += (sender, e) => AlarmManager.Instance.Remove(this);
                }

                return _commandAcknowledge;
            }
        }
    }
}
