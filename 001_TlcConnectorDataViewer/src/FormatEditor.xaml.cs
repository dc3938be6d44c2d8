/*
 * Edits an output format string and previews it. Bracketed lowercase tokens in the format text box
 * are replaced with fixed sample values to build Exemple, which is recomputed whenever the text or
 * a combo box selection changes. Field labels can be dragged out of bordered labels. The drag
 * carries the label's Tag wrapped in square or angle brackets, and a floating copy of the label
 * follows the cursor over the control. The preview drag handlers are attached on each Loaded and
 * detached on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TlcConnector.DataViewer {
    public partial class FormatEditor : UserControl, INotifyPropertyChanged {

        public static readonly DependencyProperty FormatProperty = DependencyProperty.Register(nameof(Format), typeof(string), typeof(FormatEditor), new PropertyMetadata(null));
        public static readonly DependencyProperty DecimalSeparatorProperty = DependencyProperty.Register(nameof(DecimalSeparator), typeof(string), typeof(FormatEditor), new PropertyMetadata(null));

        /// <summary>
        /// Sample values for the preview. Being a static initializer, date and time are captured
        /// once, when the class is first used, and never refreshed.
        /// </summary>
        private static readonly Dictionary<string, string> DynamicFields = new Dictionary<string, string>() {
            { "date", $"{DateTime.Now:d}" },
            { "time", $"{DateTime.Now:T}" },
            { "value", "12.53" },
            { "unit", "mm" },
            { "serial", "7Q4947" },
            { "label", "TWIN-CAL DALLAVEL IP67 150 SQ" },
            { "model", "00530319" },
            { "family", "CALIPER" },
            { "channel", "2" }
        };

        public FormatEditor() {
            InitializeComponent();
            // Added on each Loaded, as Unloaded removes them.
            Loaded += (sender, e) => InitializeDragDropHandlers();
            Unloaded += CursorPositionParameters_Unloaded;
        }

        public string Format {
            get { return (string)GetValue(FormatProperty); }
            set { SetValue(FormatProperty, value); }
        }

        public string DecimalSeparator {
            get { return (string)GetValue(DecimalSeparatorProperty); }
            set { SetValue(DecimalSeparatorProperty, value); }
        }

        private string _Exemple;

        public string Exemple {
            get { return _Exemple; }
            set {
                if (_Exemple != value) {
                    _Exemple = value;
                    DoPropertyChanged(nameof(Exemple));
                }
            }
        }

        private string UpdateExemple() {
            // Matches tokens of lowercase letters, underscores and hyphens in square brackets.
            // Uppercase or angle-bracket tokens such as <TAB> are left untouched.
            Regex regex = new Regex(@"\[([a-z_-]+)\]");
            return regex.Replace(format.Text, (match) => {
                // Captures[0] is the whole match, so removing the brackets leaves the key. For
                // example, "[unit]" becomes "unit".
                string key = match.Captures[0].Value.Replace("[", "").Replace("]", "");
                // A known key gives its sample and an unknown one keeps its bracketed text. The
                // 12.53 sample then gets the current separator: "[value] [unit]" with "," gives
                // "12,53 mm", and a null DecimalSeparator gives "1253 mm".
                return (DynamicFields.ContainsKey(key) ? DynamicFields[key] : match.Value).Replace("12.53", $"12{DecimalSeparator}53");
            });
        }

        private void Format_TextChanged(object sender, TextChangedEventArgs e) {
            Exemple = UpdateExemple();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            Exemple = UpdateExemple();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed) {
                // The sender must be a Border whose Child is a Label, and the Label's Tag holds
                // the field name as a string.
                Label label = (Label)((Border)sender).Child;
                this._currentDragDropValue = (string)label.Tag;
                this.DragDropLabel.Content = label.Content;
                // A tag equal to its uppercase form is wrapped in angle brackets, for example
                // "TAB" becomes "<TAB>", and anything else in square brackets, so "value" becomes
                // "[value]". A tag with no letters also counts as uppercase, and a null Tag throws
                // here.
                if (this._currentDragDropValue == this._currentDragDropValue.ToUpper()) {
                    this._currentDragDropValue = $"<{this._currentDragDropValue}>";
                } else {
                    this._currentDragDropValue = $"[{this._currentDragDropValue}]";
                }
                // DoDragDrop blocks until the drag ends and offers the token string as data with
                // the Copy effect.
                DragDrop.DoDragDrop(this, this._currentDragDropValue, DragDropEffects.Copy);
            }
        }

        private string _currentDragDropValue;

        private void InitializeDragDropHandlers() {
            DragDrop.AddPreviewDragOverHandler(this, DragOverHandler);
            DragDrop.AddPreviewDropHandler(this, DropHandler);
            DragDrop.AddPreviewDragLeaveHandler(this, DragLeaveHandler);
            DragDrop.AddPreviewDragEnterHandler(this, DragEnterHandler);
        }

        private void CursorPositionParameters_Unloaded(object sender, RoutedEventArgs e) {
            DragDrop.RemovePreviewDragOverHandler(this, DragOverHandler);
            DragDrop.RemovePreviewDropHandler(this, DropHandler);
            DragDrop.RemovePreviewDragLeaveHandler(this, DragLeaveHandler);
            DragDrop.RemovePreviewDragEnterHandler(this, DragEnterHandler);
        }

        private void DragOverHandler(object sender, DragEventArgs e) {
            Point point = e.GetPosition(this);
            // The floating label follows the cursor only while it is more than 40 pixels above the
            // bottom edge. With an ActualHeight of 300 it tracks up to Y 260 and stays at its last
            // position below that.
            if (point.Y < this.ActualHeight - 40) {
                this.DragDropLabel.Margin = new Thickness(point.X, point.Y, 0, 0);
            }
        }

        private void DropHandler(object sender, DragEventArgs e) {
            // The event is not marked handled, so after this tunneling handler runs, the element
            // under the cursor still receives the drop.
            this.DragDropLabel.Visibility = Visibility.Hidden;
        }

        private void DragLeaveHandler(object sender, DragEventArgs e) {
            this.DragDropLabel.Visibility = Visibility.Hidden;
            e.Handled = true;
        }

        private void DragEnterHandler(object sender, DragEventArgs e) {
            this.DragDropLabel.Visibility = Visibility.Visible;
            e.Handled = true;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void DoPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged
    }
}
