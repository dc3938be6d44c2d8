/*
 * A Control that adds only Source, a dependency property holding a WPF Image element, null by
 * default, for a template or binding to display.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TlcConnector.DataViewer
{
	public class VectorialIcon : Control, INotifyPropertyChanged
	{
		#region DependenceProperties

		public static readonly DependencyProperty SourceProperty = DependencyProperty
						.Register("Source", typeof(Image), typeof(VectorialIcon), new PropertyMetadata(null));

		#endregion

		#region Public Propreties

		/// <summary>
		/// Only a wrapper: XAML and bindings set SourceProperty directly, not through this setter.
		/// </summary>
		public Image Source
		{
			get { return (Image)GetValue(SourceProperty); }
			set { SetValue(SourceProperty, value); }
		}

		#endregion

		public event PropertyChangedEventHandler PropertyChanged;
		private void DoPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
