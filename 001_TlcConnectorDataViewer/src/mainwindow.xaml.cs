/*
 * Code-behind for the main window: it closes the view model's docked windows when the window
 * closes, and it toggles a side panel through the ClosePanel and OpenPanel storyboards. _isOpen
 * tracks the panel state, and the element named button stays visible while the panel is closed.
 */
namespace TlcConnector.DataViewer
{
    using System.Windows;
    using System.Windows.Media.Animation;
    using Concept.Utils.Wpf;
    using System.ComponentModel;
    using System;

    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Assumes the panel starts open; each command run starts the matching storyboard and then
        /// flips this flag.
        /// </summary>
        bool _isOpen = true;
        WpfCommand _commandHideViewMenu;

        public MainWindow()
        {
            InitializeComponent();

            Closed += MainWindow_Closed;
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            ((MainViewModel)DataContext).CloseDockedWindows();
        }

        public WpfCommand CommandHideViewMenu
        {
            get
            {
                if(_commandHideViewMenu == null)
                {
                    _commandHideViewMenu = new WpfCommand();
                    _commandHideViewMenu.Executed +=(sender, e) => {

                        if (_isOpen)
                        {
                            
                            BeginStoryboard(FindResource("ClosePanel") as Storyboard);
                            // The button is shown while the panel is closed, because MouseLeave
                            // hides it only when the panel is open.
                            button.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            BeginStoryboard(FindResource("OpenPanel") as Storyboard);
                        }
                        _isOpen = !_isOpen;
                    };
                }

                return _commandHideViewMenu;
            }
        }

        private void MenuInstruments_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            button.Visibility = Visibility.Visible;
        }

        private void MenuInstruments_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if(_isOpen)
                button.Visibility = Visibility.Hidden;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void DoPropertyChanged(string propertyName)
        {
            // With no subscribers nothing is raised.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
