/*
 * Edits the settings of a custom I/O channel. It exposes COM port numbers 1 to 256 for selection
 * and a browse command that stores the chosen file in DataContext.IoChannel.FilePath. A XAML
 * converter turns a channel interface's full type name into a localized label. The DataContext is
 * reached through dynamic, so its shape is checked only at run time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Controls;
using Concept.Utils;
using Concept.Utils.Wpf;
using Microsoft.Win32;
using TlcConnectorApi;

namespace TlcConnector.DataViewer {
    public partial class CustomParameters : UserControl, INotifyPropertyChanged {

        /// <summary>
        /// Inclusive upper bound for the port numbers that Comport yields.
        /// </summary>
        private const int MaxComPort = 256;

        private string DefaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DATA-VIEWER");

        public CustomParameters() {
            InitializeComponent();
        }

        /// <summary>
        /// Lazily yields 1 through 256 again on each enumeration, so the sequence is never stored.
        /// </summary>
        public IEnumerable<uint> Comport {
            get {
                for (uint i = 1; i <= MaxComPort; i++) {
                    yield return i;
                }
            }
        }

        private WpfCommand _commandBrowse;

        public WpfCommand CommandBrowse {
            get {
                if (_commandBrowse == null) {
                    _commandBrowse = new WpfCommand();
                    // The dialog has no filter, so any file can be chosen. When the user types a
                    // name without an extension, DefaultExt appends .txt.
                    _commandBrowse.Executed += (sender, e) => {
                        SaveFileDialog dialog = new SaveFileDialog {
                            InitialDirectory = DefaultFolder,
                            DefaultExt = "txt",
                            FileName = "measures",
                            Title = Intl.Text("SelectFile", "Select file")
                        };
                        // Only an explicit true from ShowDialog writes the path. The dynamic chain
                        // fails at run time if the DataContext has no IoChannel with a settable
                        // FilePath.
                        if (dialog.ShowDialog() == true) {
                            ((dynamic)this.DataContext).IoChannel.FilePath = dialog.FileName;
                        }
                    };
                }
                return _commandBrowse;
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void DoPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged
    }

    #region Convert

    /// <summary>
    /// Compares the incoming string with the full type names of three channel interfaces and
    /// returns the matching localized IntlText.
    /// </summary>
    public class IIoChannelTypeToNameConverter : BaseConverterMarkupExtension {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // A null value matches none of the names and falls through to "-". A non-string value
            // makes this cast throw InvalidCastException.
            string type = (string)value;
            if (type == typeof(IIoChannelVirtualKeyboard).FullName) {
                return new IntlText("TlcConnector.DataViewer.CustomParameters.Keyboard", "Keyboard");
            } else if (type == typeof(IIoChannelVirtualCom).FullName) {
                return new IntlText("TlcConnector.DataViewer.CustomParameters.Com", "Com");
            } else if (type == typeof(IIoChannelFile).FullName) {
                return new IntlText("TlcConnector.DataViewer.CustomParametersFile.File", "File");
            }
            // Returned for any other type name, including null.
            return "-";
        }
    }
    #endregion Convert
}
