using System;

namespace ZenneRia
{
    /// <summary>
    /// Label keys of BW1131StartupOptions.Text for the entries that open the startup options.
    /// </summary>
    internal static class BW1131StartupOption
    {
        /// <summary>Key of the caption "Vorspann" that opens the startup variant selector.</summary>
        internal const int OpenWinLuxOptionsWindow = 0;
    }
}
