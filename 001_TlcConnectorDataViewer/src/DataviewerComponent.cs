using System.ComponentModel;

namespace TlcConnector.DataViewer
{
	public class DataviewerComponent : INotifyPropertyChanged
	{
		/// <summary>
		/// Every component returns the shared AlarmManager.Instance, so bindings on any derived
		/// component reach the same manager; nothing is stored per component.
		/// </summary>
		public AlarmManager AlarmManager
		{
			get { return AlarmManager.Instance; }
		}



		#region Events
		/// <summary>
		/// Propriété de mise à jour des infos affichées
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Evenement Property Changed
		/// </summary>
		/// <param name="propertyName"> nom de la propriété </param>
		protected void DoPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}
}
