using System.Collections;
using ALTEVEL.Win.Updater;

namespace ALTEVEL.Core.Models
{
    public static class RasConfig
    {
        /// <summary>
        /// Reads KConfig text ("key=value" lines, '#' comments) with KConfig into a dictionary of the
        /// top-level keys, lower-cased. A missing key throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, string> ParseKConfigText(string text)
        {
            var config = new KConfig();
            config.parse(text);
            return config.parameters.Cast<DictionaryEntry>()
                .Where(e => e.Value is string && ((string)e.Key).Length > 0)
                .ToDictionary(e => (string)e.Key, e => (string)e.Value!);
        }
    }
}
