/*
 * WPF Button with an added bool Activated dependency property, false by default, which bindings,
 * styles and triggers can read or set; the class also implements INotifyPropertyChanged.
 */
using System.ComponentModel;
using System.Windows;

using System.Windows.Controls;

namespace TlcConnector.DataViewer
{
	/// <summary>
	/// Wpf Button with a "Activated" property
	/// </summary>
	public class DeleteButton : Button, INotifyPropertyChanged
	{
		public static readonly DependencyProperty ActivatedProperty = DependencyProperty.Register("Activated", typeof(bool), typeof(DeleteButton), new PropertyMetadata(false));

		/// <summary>
		/// This is only a CLR wrapper: XAML and bindings call GetValue/SetValue directly, so any
		/// logic added to this getter or setter would be skipped.
		/// </summary>
		public bool Activated
		{

			get { return (bool)GetValue(ActivatedProperty);}
			set { SetValue(ActivatedProperty, value); }
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void DoPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
