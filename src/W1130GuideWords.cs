using System;
using System.Collections.Generic;

namespace ZenneRia
{
    /// <summary>
    /// W1130: button words of the activation guide bar on the dashboard, by key. The German text
    /// is shown in the current language where a translation table holds it.
    /// </summary>
    internal static class W1130GuideWords
    {
        private static readonly Dictionary<string, string> German = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Open", "Freischaltung öffnen" },
            { "Help", "Hilfe" }
        };

        /// <summary>An unknown key is shown as it is, so a missing entry is visible.</summary>
        internal static string T(string key)
        {
            string text;
            return W500Localization.T(key != null && German.TryGetValue(key, out text) ? text : key);
        }
    }
}
