/*
 * Menu control whose command asks the main view model's Root to refresh instrument values on a
 * thread-pool task.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Concept.Utils.Wpf;

namespace TlcConnector.DataViewer {
    public partial class OutputMenu : UserControl {
        public OutputMenu() {
            InitializeComponent();
        }

        public MainViewModel Model {
            // Null when the DataContext is not a MainViewModel, in which case the command throws
            // on Model.Root.
            get { return DataContext as MainViewModel; }
        }

        private WpfCommand _commandRefreshInstrumentsValue;

        public WpfCommand CommandRefreshInstrumentsValue {
            get {
                if (_commandRefreshInstrumentsValue == null) {
                    _commandRefreshInstrumentsValue = new WpfCommand();
                    _commandRefreshInstrumentsValue.Executed += (sender, e) => {
                        // Root is read on the UI thread before Task.Run. The command returns
                        // without waiting, and any exception stays inside the unobserved task.
                        var root = Model.Root;
                        Task.Run(() => root.RefreshInstrumentsValue());
                    };
                }
                return _commandRefreshInstrumentsValue;
            }
        }
    }
}
