// Stand-in for the Concept HMI framework (Concept.Utils): a text shown in the selected language.
using Concept.Utils.Intl;

namespace Concept.Utils
{
    /// <summary>
    /// A text known by its dictionary key; its text is looked up in the selected language each
    /// time it is read.
    /// </summary>
    public class IntlText
    {
        public IntlText(string key, string defaultText)
        {
            Key = key;
            DefaultText = defaultText;
        }

        public string Key { get; }

        public string DefaultText { get; }

        public string Text => Dictionnary.GetText(Key, DefaultText);

        public override string ToString()
        {
            return Text;
        }
    }
}
