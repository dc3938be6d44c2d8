// Stand-in for the Concept HMI framework (Concept.Utils.Intl): the selected language and the
// translated texts. The stand-in carries no translations, so every text is its default text.
using Concept.Utils;

namespace Concept.Utils.Intl
{
    public static class Dictionnary
    {
        private static readonly object Sync = new object();
        private static string _selectedLanguageCode;

        /// <summary>Raised after SelectedLanguageCode changes.</summary>
        public static ConceptEvent SelectedLanguageChanged { get; } = new ConceptEvent();

        /// <summary>Code of the selected language (such as "EN"); null until set.</summary>
        public static string SelectedLanguageCode
        {
            get
            {
                lock (Sync)
                {
                    return _selectedLanguageCode;
                }
            }
            set
            {
                lock (Sync)
                {
                    if (_selectedLanguageCode == value)
                    {
                        return;
                    }
                    _selectedLanguageCode = value;
                }
                SelectedLanguageChanged.Raise(null);
            }
        }

        /// <summary>
        /// The text of a key in the selected language; with no translation for it, the default text.
        /// </summary>
        public static string GetText(string key, string defaultText)
        {
            return defaultText;
        }
    }
}
