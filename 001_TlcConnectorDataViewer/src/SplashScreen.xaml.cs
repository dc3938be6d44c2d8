/*
 * Shows a splash window that binds to the entry assembly's version and to an IsAboutMode flag. The
 * same window serves as an about box. When IsAboutMode is true, a left mouse press closes it;
 * otherwise presses are ignored. PropertyChanged lets bindings follow changes to IsAboutMode.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// Splash screen (with loading progress).
    /// </summary>
    public partial class SplashScreen : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the current version of the entry assembly.
        /// </summary>
        public string Version
        {
            get { return Assembly.GetEntryAssembly().GetName().Version.ToString(); }
        }

        private bool _IsAboutMode;
       
        #region Ctor

        /// <summary>
        /// Creates a new instance of the <see cref="SplashScreen"/> class.
        /// </summary>
        public SplashScreen()
        {
            InitializeComponent();
        }
        #endregion

        #region Properties
        public bool IsAboutMode
        {
            get { return _IsAboutMode; }
            set
            {
                // The event is raised only on a real change, so setting the same value again
                // notifies no one.
                if (_IsAboutMode != value)
                {
                    _IsAboutMode = value;
                    DoPropertyChanged("IsAboutMode");
                }
            }
        }
        
        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        private void DoPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        private void Instance_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Outside about mode, clicks do nothing, so this window cannot be dismissed by
            // clicking while it is loading.
            if (IsAboutMode)
            {
                Close();
            }
        }

        


    }
}
