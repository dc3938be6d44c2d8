using Concept.Utils.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// Logique d'interaction pour ValueView.xaml
    /// </summary>
    public partial class ValueView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Temps de readfrehs
        /// </summary>
        private const int RefreshPeriodDefault = 200;

        /// <summary>
        /// Temps de readfrehs en connecté bluetooth.
        /// </summary>
        private const int RefreshPeriodLowSpeed = 500;

        /// <summary>
        /// Temps de readfrehs en connecté usb.
        /// </summary>
        private const int RefreshPeriodHighSpeed = 50;

        /// <summary>
        /// Tick interval only. The actual read period comes from _currentRefreshPeriod, so over
        /// Bluetooth (500 ms) a read happens about every fifth 100 ms tick.
        /// </summary>
        private const int RefreshPeriodPolling = 100;

        public ValueView()
        {
            // 1) Permet de s' ajouter dans la liste lors de l' affichage des ValuesViews.
            this.Unloaded += ValueView_Unloaded;
            // Static registry used to notify all views when a shared flag changes. It is added on
            // each Loaded and removed on Unloaded.
            this.Loaded += (sender, e) => _views.Add(this);

            InitializeComponent();

            // AutoReset is off, and the handler restarts the timer itself only while auto-update
            // is on, so ticks of one view never overlap.
            _timer = new System.Timers.Timer()
            {
                AutoReset = false,
                Interval = RefreshPeriodPolling
            };
            _timer.Elapsed += _timer_Elapsed;

            this.IsVisibleChanged += ValueView_IsVisibleChanged;
        }

        /// <summary>
        /// lors de la suppression de cette vue, elle s' efface de la liste des vues présentes à l' affichage.
        /// </summary>
        private void ValueView_Unloaded(object sender, RoutedEventArgs e)
        {
            _views.Remove(this);
        }

        #region Dependency Properties

        /// <summary>Gets or sets the Instrument property. This dependency property 
        /// indicates the Instrument to display.</summary>
        public static readonly DependencyProperty InstrumentProperty =
            DependencyProperty.Register("Instrument", typeof(object), typeof(ValueView),
                new PropertyMetadata(null, (sender, e) =>
                {
                    var obj = (ValueView)sender;

                    // The auto-update flag is looked up by instrument, so a new instrument changes
                    // IsAutoUpdate and the timer state.
                    obj.OnPropertyChanged(nameof(IsAutoUpdate));
                    obj.RefreshTimer();
                }));

        /// <summary>
        /// Instrumentation à afficher et modifier
        /// </summary>
        public dynamic Instrument
        {
            get { return (object)GetValue(InstrumentProperty); }
            set { SetValue(InstrumentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Device property. This dependency property 
        /// indicates the Device used.
        /// </summary>
        public static readonly DependencyProperty DeviceProperty =
            DependencyProperty.Register("Device", typeof(object), typeof(ValueView),
                new PropertyMetadata(null));

        /// <summary>
        /// périphérique utilisé pour la communication avec l' instrumentation, afin d' adapter dynamiquement le temps de refresh. 
        /// en cas d' instrumentation sans communication, l' instrumentation et le device sont identique.
        /// en cas de valueview présentés en design, il n' y a pas de device => null.
        /// </summary>
        public dynamic Device
        {
            get { return (object)GetValue(DeviceProperty); }
            set { SetValue(DeviceProperty, value); }
        }

        /// <summary>
        /// Keyed by the instrument and static, so every view showing the same instrument shares one
        /// auto-update flag. A view whose Instrument is null reads false.
        /// </summary>
        private static Dictionary<object, bool> _inAutoUpdate = new Dictionary<object, bool>();
        /// <summary>
        /// Autorise l' auto-update des instruments et du statut
        /// </summary>
        public bool IsAutoUpdate
        {
            get { return Instrument != null && _inAutoUpdate.ContainsKey(Instrument) && (_inAutoUpdate[Instrument]); }
            set
            {
                _inAutoUpdate[Instrument] = value;
                // The flag is shared per instrument, so every listed view is notified, not just
                // this one.
                _views.ForEach(v=>v.OnPropertyChanged(nameof(IsAutoUpdate)));
                RefreshTimer();
            }
        }

        /// <summary>
        /// Indique que la lecture est en cours
        /// </summary>
        private bool _Refreshing;
        public bool Refreshing
        {
            get { return _Refreshing; }
            set
            {
                if (_Refreshing != value)
                {
                    _Refreshing = value;
                    OnPropertyChanged(nameof(Refreshing));
                }
            }
        }
        #endregion

        #region Timer & Refresh frequency

        private void ValueView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RefreshTimer();
        }

        /// <summary>
        /// démarre ou arrete le timer de polling en fonction de la visibilité de l' user control et du flag autorefresh indiqué dans le viewmodel par vu.
        /// </summary>
        private void RefreshTimer()
        {
            // Device.IsConnected is only evaluated once the earlier conditions hold; a design view
            // has no Device.
            if (IsVisible && IsAutoUpdate && _inAutoUpdate.ContainsKey(Instrument) && _inAutoUpdate[Instrument] && Device?.IsConnected == true)
            {
                UpdateRefreshFrequency();
                _timer.Start();
            }
            else
            {
                _timer.Stop();
            }
        }

        /// <summary>
        /// définit la vitesse de polling en fonction du device utilisé
        /// </summary>
        private void UpdateRefreshFrequency()
        {
            // With no Device the previous period is kept, which is 200 ms initially.
            if (Device != null)
            {
                string deviceType = Device.TypeModelFullName;

                // Compared by full type name string, so only an exact match with these interface
                // names selects a speed.
                if (deviceType == typeof(TlcConnectorApi.IDeviceBle).FullName)
                {
                    _currentRefreshPeriod = RefreshPeriodLowSpeed;
                }
                else if (deviceType == typeof(TlcConnectorApi.IDeviceUsb).FullName)
                {
                    _currentRefreshPeriod = RefreshPeriodHighSpeed;
                }
                else
                {
                    _currentRefreshPeriod = RefreshPeriodDefault;
                }
            }
        }

        /// <summary>
        /// Polling status
        /// </summary>
        private System.Timers.Timer _timer;
        private int _currentRefreshPeriod = RefreshPeriodDefault;
        /// <summary>
        /// MinValue makes the first tick after start read immediately.
        /// </summary>
        private DateTime _nextRrefresh = DateTime.MinValue;
        private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            DateTime now = DateTime.Now;
            if (_nextRrefresh <= now)
            {
                dynamic instrument = null;
                // Elapsed runs on a thread-pool thread, so the dependency property is read through
                // the UI dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    return instrument = this.Instrument;
                });

                // When the instrument, its Device or IsConnected is null, nothing is read, but the
                // timer is still restarted below if auto-update is on.
                if (instrument?.Device?.IsConnected is bool connected)
                {
                    // This is called before the connected check, so one silent read is attempted
                    // even when the device reports disconnected.
                    instrument?.RefreshInstrumentValueSilent();

                    if (connected)
                    {
                        // The next read is scheduled from the tick's start time, e.g. with USB at
                        // 50 ms a read at t lets the next eligible tick read from t+50 ms.
                        _nextRrefresh = now.AddMilliseconds(_currentRefreshPeriod);
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // A disconnected device turns auto-update off for the instrument,
                            // which also notifies and re-evaluates every view sharing it.
                            return IsAutoUpdate = false;
                        });
                        _timer.Stop();
                    }
                }
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (IsAutoUpdate)
                    _timer.Start();
            });
        }

        #endregion

        private WpfCommand _commandRefreshInstrumentValueAsync;

        public WpfCommand CommandRefreshInstrumentValue
        {
            get
            {
                if (_commandRefreshInstrumentValueAsync == null)
                {
                    _commandRefreshInstrumentValueAsync = new WpfCommand();
                    _commandRefreshInstrumentValueAsync.Executed += (sender, e) =>
                    {
                        // Captured on the UI thread because the dependency property cannot be read
                        // inside Task.Run.
                        var ins = Instrument;
                        Refreshing = true;
                        Task.Run(() =>
                        {
                            try
                            {
                                ins?.RefreshInstrumentValue();
                            }
                            catch
                            {
                            }
                            finally
                            {
                                Refreshing = false;
                            }
                        });
                    };
                }

                return _commandRefreshInstrumentValueAsync;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        private static List<ValueView> _views = new List<ValueView>();
    }
}
