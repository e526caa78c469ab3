using System;

namespace ZenneRia
{
    /// <summary>
    /// Thrown while the dashboard is built when a BW2 workstation has no pairing code or cannot
    /// reach its BW1. The message says why BW2 does not start.
    /// </summary>
    internal sealed class W6100W2StartupBlockedException : Exception
    {
        internal W6100W2StartupBlockedException(string message) : base(message) { }
    }
}
