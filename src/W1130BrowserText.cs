using System;
using System.Text.RegularExpressions;

namespace ZenneRia
{
    /// <summary>
    /// W1130: status texts that the BW1 server sends to browser workstations. Each browser asks for
    /// its own language (header X-W-Language), independent of the language of the server screen.
    /// </summary>
    internal static class W1130BrowserText
    {
        private static readonly Regex ProductName = new Regex(@"\bBW(?=\d|\b)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Translates a German text into the given language code ("de", "EN", ...); an unknown
        /// code gives German. The texts name the product "BW"; another product name given here
        /// replaces it.
        /// </summary>
        internal static string ForLanguage(string german, string language, string product)
        {
            string text = W500Localization.ProgramTextForLanguage(german, language);
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(product) || product == "BW") return text;
            return ProductName.Replace(text, product);
        }
    }
}
