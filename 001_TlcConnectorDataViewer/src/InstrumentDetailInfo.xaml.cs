/*
 * A WPF control that shows a device bound as its DataContext and, on load, starts background
 * refreshes of RSSI and instrument battery level without awaiting them.
 */
using System.ComponentModel;
using System.Windows.Controls;
using TlcConnector.DataViewer.DataModel;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// Interaction logic for InstrumentDetailInfo.xaml
    /// </summary>
    public partial class InstrumentDetailInfo : UserControl, INotifyPropertyChanged
    {
        private SleepDelayTime _SelectedSleepDelay;

        public InstrumentDetailInfo()
        {
            InitializeComponent();
            // The refreshes run on each Loaded event, so they repeat whenever the control
            // re-enters the visual tree.
            Loaded += InstrumentDetailInfo_Loaded;
        }

        private void InstrumentDetailInfo_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // DataContext is read as dynamic, so members resolve at run time and a missing member
            // throws.
            dynamic device = DataContext;
            if (device.IsConnected)
            {
                // The RSSI refresh applies only to BLE devices that report having RSSI.
                if (device.TypeModelFullName == typeof(TlcConnectorApi.IDeviceBle).FullName && device.HasRssi())
                    // only for refresh in background, not to wait for it
                    System.Threading.Tasks.Task.Run(() => device.RefreshRssi());
                if (device.HasInstrument && device.Instrument?.IsConnected)
                    System.Threading.Tasks.Task.Run(() => device.Instrument.RefreshInstrumentBatteryLevel());
            }
        }

        public object Root
        {
            get
            {
                return Utils.Root;
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        private void DoPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
