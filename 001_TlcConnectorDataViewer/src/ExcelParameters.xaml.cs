/*
 * Code-behind for a WPF user control that offers every value of the
 * IoChannelVirtualKeyboardDirection enumeration for binding. It implements INotifyPropertyChanged
 * so bindings can be told when a property changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TlcConnectorApi;
using Application = System.Windows.Application;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// Logique d'interaction pour ExcelParameters.xaml
    /// </summary>
    public partial class ExcelParameters : UserControl, INotifyPropertyChanged
    {
        public ExcelParameters()
        {
            InitializeComponent();
        }

       

        /// <summary>
        /// Each read builds the sequence again, ordered by the enumeration's underlying values, and
        /// Cast turns the untyped Array from Enum.GetValues into a typed sequence.
        /// </summary>
        public IEnumerable<IoChannelVirtualKeyboardDirection> Directions =>
            Enum.GetValues(typeof(IoChannelVirtualKeyboardDirection)).Cast<IoChannelVirtualKeyboardDirection>();
        /// <summary>
        /// Rend accessible la propriété
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name, and does nothing when no handler is
        /// subscribed.
        /// </summary>
        private void DoPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
