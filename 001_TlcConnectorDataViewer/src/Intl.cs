using Concept.Utils.Intl;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// Texts in the selected language.
    /// </summary>
    public static class Intl
    {
        public static string Text(string key, string defaultText)
        {
            return Dictionnary.GetText(key, defaultText);
        }
    }
}
