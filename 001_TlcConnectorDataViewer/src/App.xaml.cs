using System.Windows;

namespace TlcConnector.DataViewer
{
    public partial class App : Application
    {
        /// <summary>
        /// The main window's view model, made before the window so that its screens find the
        /// service's root (Utils.Root) while they load.
        /// </summary>
        public MainViewModel Model { get; private set; }

        /// <summary>
        /// Shows the splash screen while the view model makes its first check of the service,
        /// then the main window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var splash = new SplashScreen();
            splash.Show();
            Model = new MainViewModel();
            MainWindow = new MainWindow { DataContext = Model };
            MainWindow.Show();
            splash.Close();
        }
    }
}
