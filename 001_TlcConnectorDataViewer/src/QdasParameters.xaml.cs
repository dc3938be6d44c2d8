/*
 * Code-behind for a WPF user control whose Comport property supplies the port numbers 1 through
 * 254 for binding, with INotifyPropertyChanged support.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// Logique d'interaction pour QdasParameters.xaml
    /// </summary>
    public partial class QdasParameters : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Inclusive upper bound of the numbers that Comport yields.
        /// </summary>
        private const int MaxComPort = 254;

        public QdasParameters()
        {
            InitializeComponent();
        }


        public IEnumerable<uint> Comport
        {
            get
            {
                // The iterator yields lazily, so each enumeration starts again at 1 and produces
                // 254 values, and 0 is never one of them.
                for (uint i = 1u; i <= MaxComPort; i++)
                    yield return i;
            }
        }

        /// <summary>
        /// Rend accessible la propriété
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void DoPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
