/*
 * Hosts the connector for the whole process. The base constructor registers a crash handler, sets
 * the data folder, hooks diagnostics and loads the runtime license; this constructor then creates
 * the TlcConnector and sets the timer resolution and process priority. Start rebuilds saved state
 * from a file in the data folder, using factories found by reflection, and then starts the base
 * environment and the connector. Stop reverses those steps and saves the state before terminating.
 * Any unhandled exception in the app domain reaches ManageTerminatingException, which shows the
 * error in a console, appends it to a log file and exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Concept.Model;
using Concept.Utils;
using NLog;

namespace TlcConnector
{
    public abstract class Application : Environment
    {
        #region Variables

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const string TerminatingErrorLogFilename = "TerminatingErrorLogFile.txt";

        const int DefaultTickResolution = 1;
        const ProcessPriorityClass DefaultProcessPriority = ProcessPriorityClass.Normal;

        #endregion // Variables

        #region Properties

        public TlcConnector TlcConnector { get; set; }

        /// <summary>
        /// Resolved on each read from ConceptUtilsUtils.ApplicationDataPath, which the base
        /// constructor sets in InitializeApplicationPath.
        /// </summary>
        private string PersistanceFilePath => Path.Combine(ConceptUtilsUtils.ApplicationDataPath, "TLCConnector.cxml");

        #endregion // Properties

        #region Methods

        #region Constructor

        /// <summary>
        /// The base constructor runs first, so RegisterExceptionHandler, LoadRuntimeLicense and the
        /// other base steps execute before TlcConnector exists. Overrides of those steps must not
        /// touch it.
        /// </summary>
        protected Application(string[] args) : base(args)
        {
            TlcConnector = new TlcConnector();
            // Called from the constructor, so a subclass that overrides TickResolution or
            // ProcessPriority must not rely on its own constructor body having run.
            InitializeProcessPriority();
        }

        #endregion // Constructor

        #region Initialize

        protected override void RegisterExceptionHandler()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
        }

        private void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Passes displayDetails as true, so the console shows the type, source, message and
            // stack trace rather than a pointer to the log file.
            ManageTerminatingException(e.ExceptionObject, "An unhandled exception occured in the application.", true);
        }

        public override void Start()
        {
            MessageCollection messageCollection = new MessageCollection();
            Logger.Trace($"Extracting persistant data from file {PersistanceFilePath}");

            /* Find factories to be able to load data without compilation issues */
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // Every loaded type deriving from ConceptElement gets its own factory before
            // LoadFromFile runs, including types from assemblies loaded at run time.
            ConceptFactories factories = new ConceptFactories();
            foreach (Assembly assembly in assemblies)
            {
                // Specific part to avoid exceptions when dynamically loaded assemblies depend on not referenced one
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // A partly loadable assembly still yields the types that did load; the entries
                    // that failed are null in e.Types, hence the null check below.
                    types = e.Types;
                }

                foreach (Type type in types)
                {
                    if (type != null && type.IsSubclassOf(typeof(ConceptElement)))
                    {
                        factories.RegisterFactory(new ConceptFactory(type));
                    }
                }
            }
            // Load problems are collected in messageCollection rather than thrown, and are only
            // logged as warnings, so startup continues with whatever state was read.
            TlcConnector.LoadFromFile(PersistanceFilePath, factories, messageCollection);
            if (messageCollection.Count > 0)
            {
                Logger.Warn("Some errors occured when loading the service data");
                foreach (string message in messageCollection)
                {
                    Logger.Warn($" {message}");
                }
            }

            base.Start();

            TlcConnector.Initialize();
            TlcConnector.Start();
        }

        #endregion // Initialize

        #region Terminate

        public override void Stop()
        {
            TlcConnector.Stop();

            // base.Stop removes the unhandled-exception handler, so an exception thrown later by
            // SaveToFile or Terminate is not routed to ManageTerminatingException.
            base.Stop();

            Logger.Trace($"Saving persistant data to file {PersistanceFilePath}");
            TlcConnector.SaveToFile(PersistanceFilePath);

            TlcConnector.Terminate();
        }

        protected override void UnregisterExceptionHandler()
        {
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomainUnhandledException;
        }
        #endregion // Terminate

        #region Priority

        protected virtual void InitializeProcessPriority()
        {
            // Sets the shared Timer.TickResolution (default 1) and the current process's priority
            // class (default Normal) from the two virtual properties below.
            Timer.TickResolution = TickResolution;
            Process.GetCurrentProcess().PriorityClass = ProcessPriority;
        }

        protected virtual int TickResolution => DefaultTickResolution;
        protected virtual ProcessPriorityClass ProcessPriority => DefaultProcessPriority;
        #endregion // Priority

        #endregion // Methods

        #region License
        protected override void LoadRuntimeLicense()
        {
            // Specific Concept HMI Runtime license loading from embedded resources
            ConceptLicenseUtils.RuntimeLicenseFileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TlcConnector.Framework.Resources.ConceptHmi.RunTime.clic");

            // A failed license check only logs a warning; nothing here stops startup.
            if (!ConceptLicenseUtils.TestCheckRuntimeLicense())
            {
                Logger.Warn("The application did not find a valid Concept HMI runtime licence. The application will close after 1h");
            }
        }
        #endregion

        #region Terminating Error Management

        protected virtual string TerminatingErrorLogFilePath
        {
            get { return Path.Combine(ConceptUtilsUtils.ApplicationDataPath, TerminatingErrorLogFilename); }
        }

        protected virtual void ManageTerminatingException(object exception, string message, bool displayDetails = true)
        {
            // When details are hidden, the console message points to the log file instead.
            if (!displayDetails)
            {
                message = message + "\n" + "See terminating error log file for more detail. (" + TerminatingErrorLogFilePath + ").";
            }

            DisplayTerminatingExceptionInConsole(exception, message, displayDetails);
            LogTerminatingExceptionInErrorFile(exception);
            Console.WriteLine("Please contact your administrator.\n\nThe application will close.");
            // Blocks until input is read from the console, then ends the process with exit code 0.
            Console.Read();
            System.Environment.Exit(0);
        }

        private void DisplayTerminatingExceptionInConsole(object objectException, string message = null, bool displayDetails = true)
        {
            // Called with the diagnostic banner before any output is written.
            Utils.AllocateConsole("TLC Framework\n******************\n\nTerminating diagnostic output :\n\n");

            if (objectException is Exception)
            {
                Exception exception = objectException as Exception;
                if (message != null)
                {
                    Console.WriteLine("Error: " + message);
                }

                if (displayDetails)
                {
                    Console.WriteLine("Type: " + exception.GetType().FullName);
                    Console.WriteLine("Source: " + exception.Source);
                    Console.WriteLine("Message: " + Utils.GetFullMessage(exception));
                    Console.WriteLine("Stack trace:");
                    Console.WriteLine(Utils.GetFullStackTrace(exception));
                    Console.WriteLine("");
                }
                else
                {
                    Console.WriteLine("Message: " + Utils.GetFullMessage(exception));
                }
            }
            else
            {
                // The runtime can deliver a non-Exception object through UnhandledException; such
                // an object is shown only by its ToString.
                Console.WriteLine("Message: " + objectException.ToString());
            }
        }

        private void LogTerminatingExceptionInErrorFile(object exception)
        {
            try
            {
                using StreamWriter streamWriter = new StreamWriter(TerminatingErrorLogFilePath, true);
                // The file is opened in append mode, so each crash adds an entry after earlier
                // ones instead of overwriting them. AutoFlush writes every line through as it is
                // written.
                streamWriter.AutoFlush = true;
                /* Write the error to the file */
                streamWriter.WriteLine(DateTime.Now + " - An unhandled exception occured :");
                if (exception is Exception)
                {
                    streamWriter.WriteLine("Type: " + exception.GetType().FullName);
                    streamWriter.WriteLine("Source: " + (exception as Exception).Source);
                    streamWriter.WriteLine("Message: " + Utils.GetFullMessage(exception as Exception));
                    streamWriter.WriteLine("Stack trace:");
                    string stackTrace = Utils.GetFullStackTrace(exception as Exception);
                    // A null or empty stack trace is written as the word null, so the entry keeps
                    // its shape.
                    if (string.IsNullOrEmpty(stackTrace))
                    {
                        stackTrace = "null";
                    }
                    streamWriter.WriteLine(stackTrace);
                    streamWriter.WriteLine();
                }
                else
                {
                    streamWriter.WriteLine("Message: " + exception.ToString());
                }
            }
            catch (Exception e)
            {
                // If the log file can't be written, the write error itself is shown on the console
                // with full details. The original exception was already displayed before this
                // call.
                DisplayTerminatingExceptionInConsole(e, "Not able to save unhandled exception in error file.");
            }
        }
        #endregion // Terminating Error Management
    }
}
