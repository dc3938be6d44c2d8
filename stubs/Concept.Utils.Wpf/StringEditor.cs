// Stand-in for the Concept HMI framework (Concept.Utils.Wpf): StringEditor, the control that shows and
// edits a text.
using System.Windows.Controls;

namespace Concept.Utils.Wpf
{
    /// <summary>
    /// Shows and edits a string (its Text); IsReadOnly makes it a display only.
    /// </summary>
    public class StringEditor : TextBox
    {
    }
}
