/*
 * Shows the model's devices in a WPF list, keeps a remembered selection index that survives
 * regeneration of the list, and lets the user reorder devices with up/down commands or by dragging
 * a shadow copy of a row. When containers are generated, each row's vertical span is recorded. A
 * mouse press then picks the row under the pointer, movement past a threshold moves the shadow,
 * and release turns the shadow's position into a target index for MoveDevice. Floating instrument
 * windows are kept in the model's DockedWindows dictionary keyed by device, and a window is closed
 * when its device leaves the list.
 */
using Concept.Utils;
using Concept.Utils.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TlcConnector.DataViewer {
  public partial class MenuInstruments : UserControl, System.ComponentModel.INotifyPropertyChanged {
    public static IntlText NoInstrument = new IntlText("TlcConnector.DataViewer.DeviceMenuView.NoInstrument", "No instrument");

    /// <summary>
    /// Vertical travel from the press point needed before a drag starts: pressed at Y=50, dragging
    /// begins once Y passes 70 or drops below 30.
    /// </summary>
    private const int MarginDragEnabled = 20;

    private WpfCommand _commandDown;
    private WpfCommand _commandUp;
    private WpfCommand _commandUninstall;
    private WpfCommand _commandDockWindow;

    private bool _DeleteMode;
    private bool _EditMode;

    private Point _startPoint;
    private List<DragItem> _dragItems;
    private DragItem _selectedItem;
    private bool _dragging;

    /// <summary>
    /// Index re-applied as the selection after containers regenerate; commands and drops set it,
    /// and UpdateNextSelectedIndex moves it forward past unconnected items.
    /// </summary>
    private int _nextSelectedIndex;
    /// <summary>
    /// Item count seen at the last CurrentChanged, compared against the new count to detect the
    /// first item arriving and items being removed.
    /// </summary>
    private int _itemsCount;

    public MenuInstruments() {
      InitializeComponent();

      List.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;
      List.Items.CurrentChanged += Items_CurrentChanged;
      List.SelectionChanged += List_SelectionChanged;
    }

    private void Items_CurrentChanged(object sender, EventArgs e) {
      if (List.Items.Count > 0) {
        // The list just went from empty to non-empty, so the first item is selected.
        if(_itemsCount == 0) {
          List.SelectedIndex = 0;
        }

        NoDeviceText.Visibility = Visibility.Hidden;
      } else {
        NoDeviceText.Visibility = Visibility.Visible;
      }

      // The count shrank, so each docked window whose device is no longer listed is closed. Keys
      // are copied out first so the dictionary is not changed while the Except query still
      // enumerates it.
      if(_itemsCount > List.Items.Count) {
        List<object> deleted = new List<object>();
        foreach(object item in Model.DockedWindows.Select(p => p.Key).Except(List.Items.Cast<object>())) {
          deleted.Add(item);
        }
        foreach(object item in deleted) {
          Model.DockedWindows[item].Close();
          Model.DockedWindows.Remove(item);
        }
      }

      _itemsCount = List.Items.Count;
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      if(List.SelectedItem != null) {
        _nextSelectedIndex = List.SelectedIndex;
      } else {
        // Selection was cleared; the remembered index is kept but moved forward to a connected
        // item.
        UpdateNextSelectedIndex();
      }
    }

    private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e) {
      if(List.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated) {
        // Row bounds are rebuilt only when more than one item was counted; otherwise _dragItems
        // keeps its previous value, which is null at first, and a press then selects nothing.
        if(_itemsCount > 1) {
          _dragItems = new List<DragItem>();
          foreach(var item in List.Items) {
            Border border = List.ItemContainerGenerator.ContainerFromItem(item).GetVisualDescendent<Border>();
            // Rows with no size yet are skipped, so drag items can have gaps relative to list
            // indices.
            if(border.ActualHeight>0 && border.ActualWidth > 0) {
              // Bounds are in List coordinates, the same space as the GetPosition(List) calls in
              // the mouse handlers.
              Point top = border.TranslatePoint(new Point(0d, 0d), List);
              _dragItems.Add(new DragItem() {
                Item = item,
                Index = List.Items.IndexOf(item),
                Top = top.Y,
                Bottom = top.Y + border.ActualHeight
              });
            }
          }

          UpdateNextSelectedIndex();
          List.SelectedIndex = _nextSelectedIndex;
        }
      }
    }

    public MainViewModel Model {
      get { return DataContext as MainViewModel; }
    }

    public bool DeleteMode {
      get {
        return _DeleteMode;
      }
      set {
        if(_DeleteMode != value) {
          _DeleteMode = value;
          DoPropertyChanged("DeleteMode");
        }
      }
    }

    public bool EditMode {
      get {
        return _EditMode;
      }
      set {
        if(_EditMode != value) {
          _EditMode = value;
          DoPropertyChanged("EditMode");
        }
      }
    }

    public WpfCommand CommandUp {
      get {
        if(_commandUp == null) {
          _commandUp = new WpfCommand();
          _commandUp.Executed += (sender, e) => {
            // Moves the selected device one place up and remembers the target index so the
            // selection follows it after regeneration.
            Model.Root.MoveDevice(Model.SelectedDevice.Name, List.SelectedIndex - 1);
            _nextSelectedIndex = List.SelectedIndex - 1;
          };
          _commandUp.CanExecuteChecking += (sender, e) => {
            // Enabled only when a row other than the first is selected.
            e.CanExecute = List?.SelectedItem != null && List?.SelectedIndex > 0;
          };
        }
        return _commandUp;
      }
    }

    public WpfCommand CommandDown {
      get {
        if (_commandDown == null) {
          _commandDown = new WpfCommand();
          _commandDown.Executed += (sender, e) => {
            Model.Root.MoveDevice(Model.SelectedDevice.Name, List.SelectedIndex + 1);
            _nextSelectedIndex = List.SelectedIndex + 1;
          };
          _commandDown.CanExecuteChecking += (sender, e) => {
            // Enabled only when a row other than the last is selected.
            e.CanExecute = List?.SelectedItem != null && List?.SelectedIndex < List?.Items.Count - 1;
          };
        }
        return _commandDown;
      }
    }

    public WpfCommand CommandUninstall {
      get {
        if (_commandUninstall == null) {
          _commandUninstall = new WpfCommand();
          _commandUninstall.Executed += (sender, e) => {
            ((dynamic)e.Value).Uninstall();
            DeleteMode = false;
          };
        }
        return _commandUninstall;
      }
    }

    public WpfCommand CommandDockWindow {
      get {
        if (_commandDockWindow == null) {
          _commandDockWindow = new WpfCommand();
          _commandDockWindow.Executed += (sender, e) => {
            object device = e.Value;
            // One window per device: an existing one is brought forward instead of opening
            // another.
            if (Model.DockedWindows.ContainsKey(device)) {
              Model.DockedWindows[device].Activate();
            } else {
              InstrumentWindow wnd = new InstrumentWindow() {
                Device = device
              };
              wnd.Show();
              Model.DockedWindows[device] = wnd;
              wnd.Closed += Window_Closed;
            }
          };
        }
        return _commandDockWindow;
      }
    }

    private void Window_Closed(object sender, EventArgs e) {
      InstrumentWindow window = (InstrumentWindow)sender;
      window.Closed -= Window_Closed;
      // Only the window arrives here, so its entry is found by value.
      Model.DockedWindows.Remove(Model.DockedWindows.First(p => p.Value == window).Key);
    }

    private void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      if(_dragItems != null) {
        _startPoint = e.GetPosition(List);
        // The row whose span strictly contains the press point; a press on a boundary or in a gap
        // gives null, which leaves BeginDrag doing nothing.
        _selectedItem = _dragItems.Where(p => _startPoint.Y > p.Top && _startPoint.Y < p.Bottom).FirstOrDefault();
      }
    }

    private void List_PreviewMouseMove(object sender, MouseEventArgs e) {
      Point position = e.GetPosition(List);
      // A drag starts when the left button is held inside the list and the pointer has moved far
      // enough vertically; once dragging, it continues even outside those bounds.
      if ((e.LeftButton == MouseButtonState.Pressed && position.X > 0 && position.X < List.ActualWidth && position.Y > 0 && position.Y < List.ActualHeight && Math.Abs(position.Y - _startPoint.Y) > MarginDragEnabled) || _dragging) {
        BeginDrag(position);
      } else if(!_dragging) {
        Shadow.Visibility = Visibility.Hidden;
      }
    }

    private void List_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
      Point position = e.GetPosition(List);
      Shadow.Visibility = Visibility.Hidden;

      DragItem selectedItem = _dragItems?.Where(p => _startPoint.Y > p.Top && _startPoint.Y < p.Bottom).FirstOrDefault();
      if (_dragging) {
        _dragging = false;
        List.IsHitTestVisible = true;
        double movedTop = Shadow.Margin.Top;

        int newIndex;
        // The shadow's top is compared with the row's own top. Moving up targets the first row
        // below the shadow; moving down targets that row's index minus one, and when no row lies
        // below, FirstOrDefault yields 0, so -1 becomes the last index. Example: rows at 0, 40 and
        // 80; row 0 dropped at 50 gives 2 - 1 = 1.
        if (selectedItem.Top > movedTop) {
          newIndex = _dragItems.Where(p => p.Top > movedTop).Select(p => p.Index).FirstOrDefault();
        } else {
          newIndex = _dragItems.Where(p => p.Top > movedTop).Select(p => p.Index).FirstOrDefault() - 1;
          if (newIndex < 0) {
            newIndex = List.Items.Count - 1;
          }
        }

        Model.Root.MoveDevice(selectedItem.Item.Name, newIndex);
        // The selection follows the moved row only if its container is enabled; otherwise it
        // resets to 0, and regeneration then moves it to a connected item.
        if(List.ItemContainerGenerator.ContainerFromIndex(selectedItem.Index).GetVisualDescendent<Border>().IsEnabled)
          _nextSelectedIndex = newIndex;
        else
          _nextSelectedIndex = 0;

      }
    }

    private void BeginDrag(Point position) {
      if (_selectedItem != null) {
        // Shadow content is filled on the first call of a drag only; later calls just move it.
        if (!_dragging) {
          if (_selectedItem.Item.Instrument != null) {
            ShadowIcon.Family = _selectedItem.Item.Instrument.Family;
            ShadowName.Text = _selectedItem.Item.Instrument.Label;
            ShadowReference.Text = _selectedItem.Item.Instrument.SerialNumber;
          } else {
            ShadowIcon.Family = "-";
            ShadowName.Text = NoInstrument.ToString();
            ShadowReference.Text = _selectedItem.Item.Label;
          }
          Shadow.Visibility = Visibility.Visible;
        }
        // The row's top plus pointer travel: a row at 40, pressed at 55 and now at 85, puts the
        // shadow at 70.
        Shadow.Margin = new Thickness(0, _selectedItem.Top + position.Y - _startPoint.Y, 0, 0);
        _dragging = true;
      }
    }

    private void UpdateNextSelectedIndex() {
      // Stops at the first connected item from the current index; if none is connected, it ends at
      // Items.Count.
      while (List.Items.Count > _nextSelectedIndex && !((dynamic)List.Items[_nextSelectedIndex]).IsConnected) {
        _nextSelectedIndex++;
      }
    }

    /// <summary>
    /// Snapshot of one row: its item, list index and vertical span in List coordinates.
    /// </summary>
    private class DragItem {
      public dynamic Item { get; set; }
      public int Index { get; set; }
      public double Top { get; set; }
      public double Bottom { get; set; }
    }

    #region INotifyPropertyChanged

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raised by the mode setters only when a value actually changes.
    /// </summary>
    private void DoPropertyChanged(string propertyName) {
      PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    #endregion
  }
}
