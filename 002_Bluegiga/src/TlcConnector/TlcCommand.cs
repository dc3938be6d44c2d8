/*
 * Pairs a command key string with a Regex for its response. Both properties can be changed after
 * construction, and the pattern may be null.
 */
using System.Text.RegularExpressions;

namespace TlcConnector
{
    public class TlcCommand
    {
        public TlcCommand(string key, Regex responsePattern)
        {
            Key = key;
            ResponsePattern = responsePattern;
        }

        public string Key { get; set; }
        public Regex ResponsePattern { get; set; }
    }
}
