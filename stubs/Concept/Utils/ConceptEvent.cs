// Stand-in for the Concept HMI framework (Concept.Utils): a shared event object, such as
// Dictionnary.SelectedLanguageChanged.
using System;

namespace Concept.Utils
{
    public class ConceptEvent
    {
        public event EventHandler Event;

        public void Raise(object sender)
        {
            Event?.Invoke(sender, EventArgs.Empty);
        }
    }
}
