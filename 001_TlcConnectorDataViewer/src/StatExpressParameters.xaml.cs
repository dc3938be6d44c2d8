/*
 * Settings control offering COM port numbers 1 to 254 for selection, plus an unraised
 * property-changed event.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using TlcConnectorApi;

namespace TlcConnector.DataViewer {
    public partial class StatExpressParameters : UserControl, INotifyPropertyChanged {

        /// <summary>
        /// Inclusive upper bound of the port numbers that Comport yields.
        /// </summary>
        private const int MaxComPort = 254;

        public StatExpressParameters() {
            InitializeComponent();
        }

        /// <summary>
        /// Lazily yields 1 through 254 again on each enumeration, without storing them.
        /// </summary>
        public IEnumerable<uint> Comport {
            get {
                for (uint i = 1; i <= MaxComPort; i++) {
                    yield return i;
                }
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
