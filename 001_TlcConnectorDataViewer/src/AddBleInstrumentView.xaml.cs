/*
 * Lets the user pick a Bluetooth LE device and add it, using the DataContext as a dynamically
 * typed device detector that is looked up again on every access. Call Initialize after DataContext
 * is set, so that detection starts. The Add command stops detection, installs the selected device
 * by its Name and raises Closed. The Cancel command only stops detection and raises Closed.
 * SelectedDevice raises PropertyChanged so the bound selection stays in sync.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using Concept.Utils;
using Concept.Utils.Wpf;
using TlcConnectorApi.Models;
using WoopsaHmiWpf;
using Microsoft.Win32;

namespace TlcConnector.DataViewer
{
    public partial class AddBleInstrumentView : INotifyPropertyChanged
    {
        public delegate void ClosedEventHandler(object sender, EventArgs e);
        public event ClosedEventHandler Closed;

        #region Members

        /// <summary>
        /// Typed dynamic, so the Name read when adding is bound at run time and only needs some
        /// member called Name.
        /// </summary>
        private dynamic _selectedDevice;
        private WpfCommand _commandAdd;
        private WpfCommand _commandCancel;

        #endregion
        #region Ctor

        /// <summary>
        /// Creates a new instance of the <see cref="AddBleInstrumentView"/> class.
        /// </summary>
        public AddBleInstrumentView()
        {
            InitializeComponent();
        }
        public dynamic SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                // The event is raised only on a real change; assigning the same reference again
                // stays silent.
                if (_selectedDevice != value)
                {
                    _selectedDevice = value;
                    DoPropertyChanged("SelectedDevice");
                }
            }
        }
        #endregion


        public void Initialize()
        {
            DeviceDetectorBle.Start();
            

        }
        /// <summary>
        /// Start, Stop and InstallDevice are resolved against DataContext at call time, so a
        /// DataContext without them fails only when a command or Initialize runs.
        /// </summary>
        private dynamic DeviceDetectorBle
        {
            get { return DataContext; }
        }

        public WpfCommand CommandAdd
        {
            get
            {
                // The command is built on first read and then reused, so the handler is attached
                // once.
                if (_commandAdd == null)
                {
                    _commandAdd = new WpfCommand();
                    _commandAdd.Executed += delegate
                    {
                        // Detection is stopped before installing, so the device list stops
                        // changing during the install.
                        DeviceDetectorBle.Stop();
                        String deviceName = SelectedDevice.Name;
                        // With no selection, reading Name from a null dynamic throws at run time
                        // before Closed is raised.
                        DeviceDetectorBle.InstallDevice(SelectedDevice.Name);

                        // Closed passes null as its EventArgs, so handlers must not read e.
                        if (Closed != null)
                            Closed(this, null);
 
                    };
                }
                return _commandAdd;
            }
        }

        public WpfCommand CommandCancel
        {
            get
            {
                if (_commandCancel == null)
                {
                    _commandCancel = new WpfCommand();
                    _commandCancel.Executed += delegate
                    {
                        DeviceDetectorBle.Stop();

                        if (Closed != null)
                            Closed(this, null);
 
                    };
                }
                return _commandCancel;
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        private void DoPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
