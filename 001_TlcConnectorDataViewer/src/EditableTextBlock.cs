using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using Concept.Utils.Wpf;
using Concept.Model.Wpf;
using Concept.Utils;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// A TextBox used as text in a list cell: double-click or CommandEdit makes it editable; Enter,
    /// Escape or a left click outside its area makes it read-only again.
    /// </summary>
    public class EditableTextBlock : TextBox, INotifyPropertyChanged
    {
        #region Ctor

        /// <summary>
        /// Creates a new instance of the <see cref="EditableTextBlock"/> class.
        /// </summary>
        public EditableTextBlock()
        {
            this.Focusable = false;
            // Listens on the main window so clicks outside this control are seen; the main window
            // must exist when this is loaded. Each Loaded adds the handler, Unloaded removes it.
            this.Loaded += (sender, e) => Application.Current.MainWindow.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(MainWindow_PreviewMouseLeftButtonUp);
            this.Unloaded += new RoutedEventHandler(EditableTextBlock_Unloaded);
        }
        #endregion
        #region Members

        private WpfCommand _commandEdit;

        #endregion


        #region Properties
        private bool _IsEditVisible;
        public bool IsEditVisible
        {
            get { return _IsEditVisible; }
            set
            {
                if (_IsEditVisible != value)
                {
                    _IsEditVisible = value;
                    DoPropertyChanged("IsEditVisible");
                }
            }
        }
        #endregion
         #region Command requests
        /// <summary>
        /// Gets command to enter edit mode.
        /// </summary>
        public WpfCommand CommandEdit
        {
            get
            {
                if (_commandEdit == null)
                {
                    _commandEdit = new WpfCommand();
                    _commandEdit.Executed += delegate
                    {
                        EnterEdit();
                    };
                }
                return _commandEdit;
            }
        }
        #endregion
        #region Private methods

        void MainWindow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // p is relative to this box. It stays in edit mode for X from -negativeSpace to
            // maxSize and Y from 0 to its height. Example: box 120 px into a 400 px wide item
            // gives -120 to 330.
            Point p = e.GetPosition(this);

            // Get the selected listviewitem, with this mechanism at mainwindow level we don't need to subscribe this event in
            // all listviewitems.
            ListViewItem item = Concept.Utils.Wpf.VisualTreeHelpers.FindFirstAncestor<ListViewItem>(this);

            // Now we have translate this textbox position to selected columns. We need for get the X position.
            double negativeSpace = this.TranslatePoint(new Point(0, 0), item).X; ;

            // Now calculante the max space of textbox in this column.
            double maxSize = item.ActualWidth - negativeSpace + 50;


            // Clicks are checked only while editing.
            if (!IsReadOnly)
            {
                if (p.X < -negativeSpace || p.X > maxSize || p.Y < 0 || p.Y > ActualHeight)
                {
                    LeaveEditor();
                }
            }
        }
        void EditableTextBlock_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow != null)
            {
                // A new delegate for the same method on this instance compares equal, so this
                // removes the one added on Loaded.
                Application.Current.MainWindow.PreviewMouseLeftButtonUp -= new MouseButtonEventHandler(MainWindow_PreviewMouseLeftButtonUp);
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {

            switch (e.Key)
            {
                // Escape keeps the typed text, just like Enter; marking the key handled keeps the
                // TextBox from also processing it.
                case Key.Enter:
                case Key.Escape:
                    LeaveEditor();
                    e.Handled = true;
                    break;
                default:
                    break;
            }

            base.OnPreviewKeyDown(e);
        }

        protected override void OnPreviewMouseDoubleClick(MouseButtonEventArgs e)
        {
            EnterEdit();
            base.OnPreviewMouseDoubleClick(e);
        }
        /// <summary>
        /// The edit indicator shows on hover only while read-only, and is hidden again on leave and
        /// on entering edit.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            IsEditVisible = IsReadOnly;
            base.OnMouseEnter(e);

        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            IsEditVisible = false;
            base.OnMouseLeave(e);
        }

        private void EnterEdit()
        {
            IsReadOnly = false;
            IsEditVisible = false;
        }
        private void LeaveEditor()
        {
            this.IsReadOnly = true;

        }
        #endregion
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notify changes to properties on the View side.
        /// </summary>
        /// <param name="propertyName">Property.</param>
        private void DoPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion




    }
}
