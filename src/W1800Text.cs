using System;

namespace ZenneRia
{
    /// <summary>
    /// W1800: texts of the starter list exchange. Callers pass the German text; it is shown in the
    /// current language where a translation table holds it, otherwise in German.
    /// </summary>
    internal static class W1800Text
    {
        internal static string T(string german)
        {
            return W500Localization.ProgramText(german);
        }
    }
}
