/*
 * Gives concept components a log prefix built from their name.
 */
using Concept.Model;

namespace TlcConnector
{
	public class DallavelComponent : ConceptComponent
	{
		#region Methods

		protected string LogPrefix
		{
			get
			{
				
				// For Name "A1" this yields "A1 :".
				return Name + " :";
			}
		}
		
		#endregion
	}
}
