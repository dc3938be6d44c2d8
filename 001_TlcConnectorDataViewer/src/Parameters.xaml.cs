/*
 * Parameters control with no logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace TlcConnector.DataViewer {

    public partial class Parameters : UserControl {
        public Parameters() {
            InitializeComponent();
        }
    }
}
