/*
 * Code-behind for a WPF user control that lists instrument units and sleep delays, holds a preset
 * value, and forwards user actions to the selected device of the MainViewModel in its DataContext.
 * When the language changes, it re-raises notifications for the unit list and Instrument and then
 * reselects the current item. CommandSetPreset sends Preset to the device's instrument, and a
 * sleep-delay selection calls SetSleepDelay.
 */
using Concept.Utils.Intl;
using Concept.Utils.Wpf;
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
    /// Logique d'interaction pour ValueParameters.xaml
    /// </summary>
    public partial class ValueParameters : UserControl, INotifyPropertyChanged
    {
        public ValueParameters()
        {
            InitializeComponent();
            Dictionnary.SelectedLanguageChanged.Event += SelectedLanguageChanged_Event;
        }

        private void SelectedLanguageChanged_Event(object sender, System.EventArgs e)
        {
            //On déclene le changement de liste
            DoPropertyChanged(nameof(InstrumentUnits));
            DoPropertyChanged(nameof(Instrument));
            //On resélectionne l'élément courant.
            int index = SelectedBox.SelectedIndex;
            SelectedBox.SelectedIndex = -1;
            // Setting -1 first makes this a real selection change, because assigning the same
            // index again would raise nothing.
            SelectedBox.SelectedIndex = index;
        }

        /// <summary>
        /// Each read builds a new array of all InstrumentUnit values, so a notification for this
        /// name hands bindings a fresh sequence.
        /// </summary>
        public IEnumerable<InstrumentUnit> InstrumentUnits =>
            ((InstrumentUnit[])Enum.GetValues(typeof(InstrumentUnit))).Skip(0);

        /// <summary>
        /// The choices start at 0, and the selected item is passed unchanged to SetSleepDelay.
        /// </summary>
        public IEnumerable<int> DeviceSleepDelays => (new List<int> { 0, 5, 15, 30, 60, 120 }).Skip(0);

        private MainViewModel Model => DataContext as MainViewModel;

        public static readonly DependencyProperty InstrumentProperty =
            DependencyProperty.Register("Instrument", typeof(object), typeof(ValueParameters));

        public dynamic Instrument
        {
            get => GetValue(InstrumentProperty);
            set => SetValue(InstrumentProperty, value);
        }

        private double _Preset;

        public double Preset
        {
            get => _Preset;
            set
            {
                // Only a different value raises PropertyChanged, which avoids redundant
                // notifications.
                if (_Preset != value)
                {
                    _Preset = value;
                    DoPropertyChanged(nameof(Preset));

                }
            }
        }

        private WpfCommand _commandSetPreset;

        public WpfCommand CommandSetPreset
        {
            get
            {
                // The command is created on first read and cached, so the Executed handler is
                // attached only once.
                if (_commandSetPreset == null)
                {
                    _commandSetPreset = new WpfCommand();
                    _commandSetPreset.Executed += (sender, e) =>
                    {
                        // Preset is read when the command executes, so the latest bound value is
                        // sent.
                        Model.SelectedDevice.Instrument.Preset(this.Preset);
                    };
                }

                return _commandSetPreset;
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

        private void SleepDelaySelectBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes that arrive before a model and a selected device exist are
            // ignored.
            if (Model != null && Model.SelectedDevice != null)
                if (sender is ComboBox cb)
                    Model.SelectedDevice.SetSleepDelay(cb.SelectedItem);
        }
    }
}
