/*
 * Window that shows one instrument held in the Device dependency property, with a command that
 * closes the window. Device is typed dynamic, so code and bindings reach its members only at run
 * time.
 */
using System.ComponentModel;
using System.Windows;
using Concept.Utils.Wpf;


namespace TlcConnector.DataViewer {
    public partial class InstrumentWindow : Window, INotifyPropertyChanged {

        /// <summary>
        /// Registered as object so that any device type can be assigned. The default is null.
        /// </summary>
        public static readonly DependencyProperty DeviceProperty = DependencyProperty.Register(nameof(Device), typeof(object), typeof(InstrumentWindow), new PropertyMetadata(null));

        public InstrumentWindow() {
            InitializeComponent();
        }

        public dynamic Device {
            get { return GetValue(DeviceProperty); }
            set { SetValue(DeviceProperty, value); }
        }

        private WpfCommand _commandClose;
        public WpfCommand CommandClose {
            get {
                // Built on first access and cached, so Close is subscribed only once.
                if (_commandClose == null) {
                    _commandClose = new WpfCommand();
                    _commandClose.Executed += (sender, e) => Close();
                }
                return _commandClose;
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void DoPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged
    }
}
