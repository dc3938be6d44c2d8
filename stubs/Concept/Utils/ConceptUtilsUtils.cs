// Stand-in for the Concept HMI framework (Concept.Utils): application-wide settings and the
// framework's diagnostic messages.
using System;

namespace Concept.Utils
{
    public static class ConceptUtilsUtils
    {
        private static string _applicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>Folder of the application's data files; the user's application data folder until set.</summary>
        public static string ApplicationDataPath
        {
            get { return _applicationDataPath; }
            set { _applicationDataPath = value; }
        }

        /// <summary>Raised with a text each time the framework meets a problem it works around.</summary>
        public static event EventHandler<EventArgs<string>> DiagnosticMessageCreated;

        internal static void RaiseDiagnosticMessage(string message)
        {
            DiagnosticMessageCreated?.Invoke(null, new EventArgs<string>(message));
        }
    }
}
