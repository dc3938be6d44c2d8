/*
 * Keeps the output targets for instrument readings and sends each reading to the one active
 * target. Initialize probes the virtual serial port driver and makes sure one output of each type
 * exists, creating the two types that need virtual COM ports only when the driver is present. It
 * then defines every output over the devices and picks an active one. Changing the selected index
 * switches the active output on a background task, under a lock that InstrumentValueUpdated also
 * takes. Errors from that switch are queued and rethrown one at a time by
 * DequeueActiveApplicationCommunicationChangeError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Concept.Model;
using NLog;
using TlcConnectorApi;

namespace TlcConnector
{
    public class ApplicationCommunicationManager : DallavelComponent, IApplicationCommunicationManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Copy of the devices taken in Initialize and passed to Define of every output.
        /// </summary>
        private IEnumerable<Device> _devices;

        /// <summary>
        /// Errors from the background output switch, waiting to be rethrown to a caller.
        /// </summary>
        private readonly Queue<DallavelException> _activeApplicationCommunicationChangeErrors;

        public ApplicationCommunicationManager()
        {
            _activeApplicationCommunicationChangeErrors = new Queue<DallavelException>();
        }

        /// <summary>
        /// Sets HasVirtualCom before anything else, because the StatExpress output's Available flag
        /// reads it and the availability checks further down depend on it.
        /// </summary>
        public void Initialize(IEnumerable<Device> devices)
        {
            if (VirtualSerialPort.VirtualSerialPortDriver.QueryBus() == null)
            {
                HasVirtualCom = false;
                Logger.Error($"{LogPrefix} Virtual serial port driver was not found. Some outputs will be disabled.");
            }
            else
            {
                HasVirtualCom = true;
                VirtualSerialPort.VirtualSerialPortDriver.DeleteAll();
            }

            _devices = devices.ToList();

            // The list is serialized, so after loading it may already hold these outputs; each
            // type is added only when missing, so running Initialize again creates no duplicates.
            if (!ApplicationCommunications.Any(ac => ac is ApplicationCommunicationExcel))
            {
                ApplicationCommunications.Add(new ApplicationCommunicationExcel());
            }

            if (!ApplicationCommunications.Any(ac => ac is ApplicationCommunicationCsv))
            {
                ApplicationCommunications.Add(new ApplicationCommunicationCsv());
            }

            // Without the driver the Qdas and StatExpress outputs are not created, though
            // instances loaded from the serialized list stay in it.
            if (HasVirtualCom)
            {
                if (!ApplicationCommunications.Any(ac => ac is ApplicationCommunicationQdas))
                {
                    ApplicationCommunications.Add(new ApplicationCommunicationQdas());
                }

                if (!ApplicationCommunications.Any(ac => ac is ApplicationCommunicationStatExpress))
                {
                    ApplicationCommunications.Add(new ApplicationCommunicationStatExpress());
                }

            }

            if (!ApplicationCommunications.Any(ac => ac is ApplicationCommunicationCustom))
            {
                ApplicationCommunications.Add(new ApplicationCommunicationCustom());
            }

            foreach (var ac in ApplicationCommunications)
            {
                ac.Define(_devices);
            }

            // A stored active output that no longer resolves falls back to the first available
            // one, or to null when none is available.
            if (!ApplicationCommunicationActiveOutput.ValidReference)
            {
                ApplicationCommunicationActiveOutput.Reference = AvailableApplicationCommunications.FirstOrDefault();
            }

            // When the active output is not among the available ones, this count equals the number
            // of available outputs.
            _selectedApplicationCommunicationIndex = AvailableApplicationCommunications.TakeWhile((p) => p != ApplicationCommunicationActiveOutput.Reference).Count();
        }

        public string ActiveApplicationCommunication => ApplicationCommunicationActiveOutput.Reference?.Name;

        public IEnumerable<ApplicationCommunication> AvailableApplicationCommunications => ApplicationCommunications.Where(ac => ac.Available);

        /// <summary>
        /// Every known output, unavailable ones included; serialized, so the set persists.
        /// </summary>
        [ConceptAutoCreate, ConceptSerialized]
        public ConceptDynamicList<ApplicationCommunication> ApplicationCommunications { get; set; }

        /// <summary>
        /// Serialized, so the chosen output is restored on load.
        /// </summary>
        [ConceptAutoCreate, ConceptSerialized]
        public ConceptSingleLink<ApplicationCommunication> ApplicationCommunicationActiveOutput { get; set; }

        /// <summary>
        /// True from the moment a switch is requested until its background task ends, whether the
        /// switch succeeded or failed.
        /// </summary>
        public bool ActiveApplicationCommunicationIsChanging { get; protected set; }

        /// <summary>
        /// Last requested index into the available outputs;
        /// SetActiveSelectedApplicationCommunication picks its output from this field.
        /// </summary>
        private int _selectedApplicationCommunicationIndex;

        public int SelectedApplicationCommunicationIndex
        {
            get
            {
                // Derived from the active output, not the cached field: with available [Excel,
                // Csv, Custom] and Csv active the count is 1; with an active output missing from
                // the list it is 3, and 0 is returned.
                var i = AvailableApplicationCommunications.TakeWhile((p) => p != ApplicationCommunicationActiveOutput.Reference).Count();
                if (i >= AvailableApplicationCommunications.Count())
                {
                    return 0;
                }
                return i;
            }
            set
            {
                // Setting the index already shown and cached again does not restart the output;
                // the cached field alone goes stale when the available outputs change.
                if (_selectedApplicationCommunicationIndex != value || SelectedApplicationCommunicationIndex != value)
                {
                    // Stored first because the call below reads this field to choose the output.
                    _selectedApplicationCommunicationIndex = value;
                    SetActiveSelectedApplicationCommunication();
                }
            }
        }

        /// <summary>
        /// Defaults to true; when false, InstrumentValueUpdated drops every reading.
        /// </summary>
        [ConceptSerialized, ConceptDefaultValue(true)]
        public bool OutputEnabled { get; set; }

        public bool HasVirtualCom { get; set; }

        public void Start()
        {
            ApplicationCommunicationActiveOutput.Reference?.Start();
        }

        public void Stop()
        {
            ApplicationCommunicationActiveOutput.Reference?.Stop();
        }

        /// <summary>
        /// Runs on the caller's thread, so an exception from the output's Write, such as a missing
        /// port mapping, reaches the caller.
        /// </summary>
        public void InstrumentValueUpdated(InstrumentTlc instrument)
        {
            if (OutputEnabled)
            {
                // Serialises writes with the output switch in
                // SetActiveSelectedApplicationCommunication, which takes the same lock.
                lock (ApplicationCommunicationActiveOutput)
                {
                    ApplicationCommunicationActiveOutput.Reference?.Write(instrument);
                }
            }
        }

        /// <summary>
        /// Each call rethrows only the oldest queued error and returns normally once the queue is
        /// empty, so repeated calls drain it one error at a time.
        /// </summary>
        public void DequeueActiveApplicationCommunicationChangeError()
        {
            // The switch task fills the queue on another thread, so both take its lock.
            lock (_activeApplicationCommunicationChangeErrors)
            {
                if (_activeApplicationCommunicationChangeErrors.Count > 0)
                {
                    throw _activeApplicationCommunicationChangeErrors.Dequeue();
                }
            }
        }

        /// <summary>
        /// Returns before the switch is done: stopping and starting run on a thread-pool task, and
        /// their errors go to the queue, not to this caller. An index outside the available outputs
        /// makes ElementAt throw ArgumentOutOfRangeException here, on the caller's thread.
        /// </summary>
        private void SetActiveSelectedApplicationCommunication()
        {
            var selected = AvailableApplicationCommunications.ElementAt(_selectedApplicationCommunicationIndex);

            if (selected != ApplicationCommunicationActiveOutput.Reference)
            {
                // Set synchronously, so the change shows as in progress as soon as the setter
                // returns.
                ActiveApplicationCommunicationIsChanging = true;
                if (selected != null)
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            // The old output is stopped before the reference moves, so at no time
                            // are two outputs started at once; readings wait for the switch under
                            // the lock of InstrumentValueUpdated.
                            lock (ApplicationCommunicationActiveOutput)
                            {
                                ApplicationCommunicationActiveOutput.Reference?.Stop();
                                ApplicationCommunicationActiveOutput.Reference = selected;
                                // If Start throws, the reference already points at the new output
                                // and stays there.
                                ApplicationCommunicationActiveOutput.Reference.Start();
                            }
                            Logger.Info($"Service application communication is now '{selected.Name}'");
                        }
                        catch (Exception ex)
                        {
                            // Any other exception is queued as a DallavelException with its message.
                            lock (_activeApplicationCommunicationChangeErrors)
                            {
                                _activeApplicationCommunicationChangeErrors.Enqueue(ex as DallavelException ?? new DallavelException(ex.Message));
                            }
                            Logger.Error($"Could not start / stop {ApplicationCommunicationActiveOutput.Reference?.Name}");
                        }
                        finally
                        {
                            ActiveApplicationCommunicationIsChanging = false;
                        }
                    });
                }
                else
                {
                    throw new ArgumentException();
                }
            }
        }


        /// <summary>
        /// Each typed property returns the first output of its type whose Available flag is true,
        /// or null. CurrentApplicationCommunication goes through the index getter, so an active
        /// output that is not available maps to the first available one.
        /// </summary>
        IEnumerable<IApplicationCommunication> IApplicationCommunicationManager.ApplicationCommunications => AvailableApplicationCommunications;

        IApplicationCommunicationQdas IApplicationCommunicationManager.ApplicationCommunicationQdas => ApplicationCommunications.FirstOrDefault(ac => ac is ApplicationCommunicationQdas && ac.Available) as ApplicationCommunicationQdas;

        IApplicationCommunicationStatExpress IApplicationCommunicationManager.ApplicationCommunicationStatExpress => ApplicationCommunications.FirstOrDefault(ac => ac is ApplicationCommunicationStatExpress && ac.Available) as ApplicationCommunicationStatExpress;

        IApplicationCommunicationExcel IApplicationCommunicationManager.ApplicationCommunicationExcel => ApplicationCommunications.FirstOrDefault(ac => ac is ApplicationCommunicationExcel && ac.Available) as ApplicationCommunicationExcel;
        IApplicationCommunicationCsv IApplicationCommunicationManager.ApplicationCommunicationCsv => ApplicationCommunications.FirstOrDefault(ac => ac is ApplicationCommunicationCsv && ac.Available) as ApplicationCommunicationCsv;

        IApplicationCommunicationCustom IApplicationCommunicationManager.ApplicationCommunicationCustom => ApplicationCommunications.FirstOrDefault(ac => ac is ApplicationCommunicationCustom && ac.Available) as ApplicationCommunicationCustom;
        /// <summary>
        /// The selected index counts available outputs only, so it indexes those.
        /// </summary>
        IApplicationCommunication IApplicationCommunicationManager.CurrentApplicationCommunication => AvailableApplicationCommunications.ElementAt(SelectedApplicationCommunicationIndex);
    }
}
