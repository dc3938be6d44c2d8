/*
 * Base for the application lifecycle: the constructor runs a fixed sequence of overridable setup
 * steps, and Start and Stop bracket the run. Between construction and Stop, diagnostic messages
 * from ConceptUtilsUtils are forwarded to NLog at Info level; Stop removes that hook and the
 * exception handler.
 */
using System;
using System.IO;
using Concept.Model;
using Concept.Utils;
using NLog;

namespace TlcConnector
{
    public abstract class Environment
    {
        #region Variables

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #endregion // Variables

        #region Methods

        #region Constructor

        /// <summary>
        /// Order matters: the exception handler is hooked first so that failures in later steps
        /// reach it, and the data path is set before the steps after it. All these calls run before
        /// any derived constructor body.
        /// </summary>
        protected Environment(string[] args)
        {
            RegisterExceptionHandler();
            InitializeApplicationPath();
            RegisterServices();
            LoadRuntimeLicense();
            ManageArgs(args);
        }

        #endregion // Constructor

        #region Initialize

        protected abstract void RegisterExceptionHandler();

        protected virtual void LoadRuntimeLicense()
        {
            // Don't do anything by default
        }

        protected virtual void InitializeApplicationPath()
        {
            // Settings and error logs go under the user's roaming AppData, in
            // DALLAVEL\TlcConnector.
            ConceptUtilsUtils.ApplicationDataPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "DALLAVEL", "TlcConnector");
        }

        protected virtual void RegisterServices()
        {
            InitializeConceptDiagnostic();
        }

        protected virtual void ManageArgs(string[] args)
        {
            /* Nothing to do */
        }

        private void OnDiagnosticMessageCreated(object sender, EventArgs<string> e)
        {
            // Every diagnostic message is logged at Info level, whatever its content.
            Logger.Info(e.Value);
        }

        private void InitializeConceptDiagnostic()
        {
            ConceptUtilsUtils.DiagnosticMessageCreated += OnDiagnosticMessageCreated;
        }
        #endregion // Initialize

        #region Terminate

        private void FinalizeConceptDiagnostic()
        {
            ConceptUtilsUtils.DiagnosticMessageCreated -= OnDiagnosticMessageCreated;
        }

        public virtual void Start()
        {
            // Don't do anything by default
        }

        public virtual void Stop()
        {
            // The diagnostic hook is removed before the exception handler.
            FinalizeConceptDiagnostic();
            UnregisterExceptionHandler();
        }

        protected abstract void UnregisterExceptionHandler();
        #endregion // Terminate

        #endregion // Methods
    }
}
