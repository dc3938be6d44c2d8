/*
 * Backs the main viewer window by connecting one Woopsa client to a local HTTP API and wrapping
 * the root and detector-manager endpoints in dynamic adapters. It exposes those adapters, along
 * with the selection, popup and mode state, as change-notifying properties for data binding. A
 * one-shot timer calls Root.IsRunning to set ServiceConnected, and it re-arms itself with a longer
 * interval while the service answers and a shorter one while it fails. Commands are created on
 * first read and route to a BLE add popup, uninstalling the selected instrument, toggling
 * parameter mode, refreshing devices and an about dialog. On application exit the docked windows
 * are closed before the client and the keyboard hook are disposed.
 */
namespace TlcConnector.DataViewer
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Concept.Utils;
    using Concept.Utils.Intl;
    using Concept.Utils.Wpf;
    using TlcConnectorApi;
    using Woopsa;

    public class MainViewModel : INotifyPropertyChanged
    {
        private const string DefaultUrl = "http://localhost:10000/api";
        private const string ApiDetectorManagerLink = "/DeviceDetectorManager";
        private const string ApiDetectorBleLink = "/DeviceDetectorManager/DeviceDetectorBle";
        /// <summary>
        /// Polling intervals in milliseconds: a check every 3000 ms while the service answers, and
        /// every 500 ms while it is unreachable, so a returning service is seen within about half a
        /// second.
        /// </summary>
        private const int ConnectedPoolingService = 3000;
        private const int UnConnectedPoolingService = 500;

        private WoopsaClient _client;
        private readonly KeyboardHook _hook;
        private dynamic _Root;
        private dynamic _DeviceDetectorManager;
        /// <summary>
        /// Starts true, so bindings show a connected state until the first check, which runs during
        /// construction, decides otherwise.
        /// </summary>
        private bool _ServiceConnected = true;
        private dynamic _SelectedDevice;
        private Control _Popup;
        private bool _ParameterMode = false;
        private WpfCommand _commandAddBleInstrument;
        private WpfCommand _commandDeleteInstrument;
        private WpfCommand _commandParameterMode;
        private WpfCommand _commandRefreshInstruments;
        private WpfCommand _commandAbout;

        public MainViewModel()
        {
            // Only when no language was chosen yet, the UI culture's two-letter code is used in
            // upper case, for example "en" becomes "EN".
            if (string.IsNullOrEmpty(Dictionnary.SelectedLanguageCode))
                Dictionnary.SelectedLanguageCode = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToUpper();

            // Must run before InitializeServiceTimer, because the first check calls Root.IsRunning
            // synchronously; with a null Root that call would throw and the service would be
            // reported as disconnected.
            InitializeWoopsa();

            Application.Current.Exit += Current_Exit;
            Dictionnary.SelectedLanguageChanged.Event += SelectedLanguageChanged_Event;
            DockedWindows = new Dictionary<object, InstrumentWindow>();
            InitializeServiceTimer();

            // Pressing F12 raises KeyCombinationPressed, which KeyPressed handles.
            _hook = new KeyboardHook { SelectedKey = Key.F12 };
            _hook.KeyCombinationPressed += KeyPressed;
        }

        public AlarmManager AlarmManager => AlarmManager.Instance;
        /// <summary>
        /// Each setter raises PropertyChanged only when the new value differs, so assigning the
        /// same object again notifies nothing.
        /// </summary>
        public dynamic Root
        {
            get => _Root;
            set
            {
                if (_Root != value)
                {
                    _Root = value;
                    DoPropertyChanged("Root");
                }
            }
        }

        public dynamic DeviceDetectorManager
        {
            get => _DeviceDetectorManager;
            set
            {
                if (_DeviceDetectorManager != value)
                {
                    _DeviceDetectorManager = value;
                    DoPropertyChanged("DeviceDetectorManager");
                }
            }
        }

        public dynamic SelectedDevice
        {
            get => _SelectedDevice;
            set
            {
                if (_SelectedDevice != value)
                {
                    _SelectedDevice = value;
                    DoPropertyChanged("SelectedDevice");
                }
            }
        }

        public Control Popup
        {
            get => _Popup;
            set
            {
                if (_Popup != value)
                {
                    _Popup = value;
                    DoPropertyChanged("Popup");
                }
            }
        }

        public bool ParameterMode
        {
            get => _ParameterMode;
            set
            {
                if (_ParameterMode != value)
                {
                    _ParameterMode = value;
                    DoPropertyChanged("ParameterMode");
                }
            }
        }

        /// <summary>
        /// Keys map to open InstrumentWindow instances.
        /// </summary>
        public Dictionary<object, InstrumentWindow> DockedWindows { get; protected set; }

        public bool ServiceConnected
        {
            get => _ServiceConnected;
            set
            {
                if (_ServiceConnected != value)
                {
                    _ServiceConnected = value;
                    DoPropertyChanged("ServiceConnected");
                }
            }
        }

        /// <summary>
        /// Each command is built once on first read and cached, so every later read returns the
        /// same instance with a single Executed handler.
        /// </summary>
        public WpfCommand CommandAddBleInstrument
        {
            get
            {
                if (_commandAddBleInstrument == null)
                {
                    _commandAddBleInstrument = new WpfCommand();
                    _commandAddBleInstrument.Executed += (sender, e) => AddBleInstrument();
                }

                return _commandAddBleInstrument;
            }
        }

        public WpfCommand CommandDeleteInstrument
        {
            get
            {
                if (_commandDeleteInstrument == null)
                {
                    _commandDeleteInstrument = new WpfCommand();
                    _commandDeleteInstrument.Executed += (sender, e) => DeleteSelectedInstrument();
                }

                return _commandDeleteInstrument;
            }
        }

        public WpfCommand CommandParameterMode
        {
            get
            {
                if (_commandParameterMode == null)
                {
                    _commandParameterMode = new WpfCommand();
                    _commandParameterMode.Executed +=  (sender, e) => { ParameterMode = !ParameterMode; };
                }

                return _commandParameterMode;
            }
        }

        public WpfCommand CommandRefreshDevices
        {
            get
            {
                if (_commandRefreshInstruments == null)
                {
                    _commandRefreshInstruments = new WpfCommand();
                    // Root is dynamic, so RefreshDevices is resolved on the adapter at run time
                    // and throws then if it cannot be bound.
                    _commandRefreshInstruments.Executed += (sender, e) => Root.RefreshDevices();
                }

                return _commandRefreshInstruments;
            }
        }

        public WpfCommand CommandAbout
        {
            get
            {
                if (_commandAbout == null)
                {
                    _commandAbout = new WpfCommand();
                    // ShowDialog blocks until the about screen closes, and the screen binds to
                    // this view model.
                    _commandAbout.Executed += (sender, e) => new SplashScreen { IsAboutMode = true, DataContext = this }.ShowDialog();
                }

                return _commandAbout;
            }
        }

        public void CloseDockedWindows()
        {
            // The loop ends only if closing a window removes its entry from DockedWindows;
            // otherwise it would close the same first entry forever.
            while (DockedWindows.Count > 0)
                DockedWindows.ElementAt(0).Value.Close();
        }

        private void InitializeWoopsa()
        {
            _client = new WoopsaClient(DefaultUrl, null, 1000);
            Root = new WoopsaHmiTlcConnectorAdapter<ITlcConnector>(_client, "/", true);
            // Both adapters share _client, which Current_Exit disposes.
            DeviceDetectorManager = new WoopsaHmiTlcConnectorAdapter<IDeviceDetectorManager>(_client, ApiDetectorManagerLink, true);
        }

        private void InitializeServiceTimer()
        {
            // AutoReset is false, so each Start yields one Elapsed and the handler restarts the
            // timer in its finally block; checks therefore never overlap, even when a call
            // outlasts the interval.
            var timer = new Timer(500) { AutoReset = false };
            // The direct call performs the first check at once, and its finally block already
            // starts the timer.
            _checkServiceTimer_Elapsed(timer, null);
            timer.Elapsed += _checkServiceTimer_Elapsed;
            timer.Start();
        }

        private void AddBleInstrument()
        {
            // A fresh BLE adapter is created per opening; when the view closes, Popup is cleared
            // and the adapter's Stop is called.
            dynamic deviceDetectorBle = new WoopsaHmiTlcConnectorAdapter<IDeviceDetector>(_client, ApiDetectorBleLink, true);
            var view = new AddBleInstrumentView { DataContext = deviceDetectorBle };
            view.Initialize();
            view.Closed += (sender, args) =>
            {
                Popup = null;
                deviceDetectorBle.Stop();
            };
            Popup = view;
        }

        private void DeleteSelectedInstrument()
        {
            // Requires a selected device; when SelectedDevice is null, the dynamic member access
            // throws at run time.
            Root.UninstallInstrument(SelectedDevice.Instrument.SerialNumber);
        }

        #region Events

        private void Current_Exit(object sender, ExitEventArgs e)
        {
            // Docked windows are closed before the shared client is disposed.
            CloseDockedWindows();
            _client.Dispose();
            _hook?.Dispose();
        }

        private void SelectedLanguageChanged_Event(object sender, EventArgs e)
        {
            // Clearing Root first makes bindings detach from the old adapter before one built
            // after the language switch is bound.
            Root = null;
            Root = new WoopsaHmiTlcConnectorAdapter<ITlcConnector>(_client, "/", true);
        }

        private void KeyPressed(object sender, EventArgs e)
        {
            // Runs on a thread-pool task so the hook callback returns immediately; an exception
            // there stays inside the task.
            Task.Run(() => Root.RefreshInstrumentsValue());
        }

        /// <summary>
        /// Timer ticks arrive on a thread-pool thread, while the first call runs on the
        /// constructing thread. Any exception from IsRunning counts as disconnected: when the
        /// service is reachable the next check comes 3000 ms later, and when it is unreachable it
        /// comes 500 ms later.
        /// </summary>
        private void _checkServiceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var timer = (Timer)sender;
            try
            {
                Root.IsRunning();
                ServiceConnected = true;
                timer.Interval = ConnectedPoolingService;
            }
            catch
            {
                ServiceConnected = false;
                timer.Interval = UnConnectedPoolingService;
            }
            finally
            {
                timer.Start();
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        private void DoPropertyChanged(string propertyName)
        {
            // The handler list is read once, so a subscriber leaving between the check and the
            // call cannot cause a null invocation.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
