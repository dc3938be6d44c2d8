/*
 * Lets the user pick where CSV measures are saved. The constructor makes sure a DATA-VIEWER folder
 * exists under the user's Documents folder. The browse command opens a save dialog in that folder
 * and writes the chosen path into the FilePath member of whatever object is the DataContext.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Controls;
using Concept.Utils;
using Concept.Utils.Wpf;
using Microsoft.Win32;

namespace TlcConnector.DataViewer {
    public partial class CsvParameters : UserControl, INotifyPropertyChanged {

        /// <summary>
        /// Built from the Personal (Documents) special folder plus DATA-VIEWER, and used as the
        /// save dialog's starting directory.
        /// </summary>
        private string DefaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DATA-VIEWER");

        public CsvParameters() {
            InitializeComponent();

            // Created at construction so the dialog's InitialDirectory exists when the user first
            // browses.
            if (!Directory.Exists(DefaultFolder)) {
                Directory.CreateDirectory(DefaultFolder);
            }
        }

        private WpfCommand _commandBrowse;

        public WpfCommand CommandBrowse {
            get {
                // Created on first access and cached, so the Executed handler is attached only
                // once.
                if (_commandBrowse == null) {
                    _commandBrowse = new WpfCommand();
                    _commandBrowse.Executed += (sender, e) => {
                        SaveFileDialog dialog = new SaveFileDialog {
                            Filter = "Comma-separated values file (*.csv)|*.csv",
                            InitialDirectory = DefaultFolder,
                            DefaultExt = "csv",
                            FileName = "measures",
                            Title = Intl.Text("SelectFile", "Select file")
                        };
                        // ShowDialog returns a bool?, so only an explicit true (OK) stores the
                        // path, and cancelling leaves it unchanged. The dynamic cast resolves
                        // FilePath at run time, so a DataContext without a settable FilePath
                        // throws a runtime binder exception.
                        if (dialog.ShowDialog() == true) {
                            ((dynamic)this.DataContext).FilePath = dialog.FileName;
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
}
