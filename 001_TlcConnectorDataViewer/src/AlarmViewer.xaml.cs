/*
 * User control that shows one alarm, given through the bindable Alarm dependency property, and
 * exposes the shared AlarmManager for bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace TlcConnector.DataViewer
{
    public partial class AlarmViewer : UserControl
    {
        public AlarmViewer()
        {
            InitializeComponent();
        }

        public AlarmManager AlarmManager
        {
            get
            {
                // Every viewer returns the same singleton.
                return AlarmManager.Instance;
            }
        }

        public Alarm Alarm
        {
            get { return (Alarm)GetValue(AlarmProperty); }
            set { SetValue(AlarmProperty, value); }
        }

        /// <summary>
        /// Defaults to null until a binding or caller sets it.
        /// </summary>
        public static readonly DependencyProperty AlarmProperty =
            DependencyProperty.Register("Alarm", typeof(Alarm), typeof(AlarmViewer),
            new PropertyMetadata(null));
    }
}
