using System;

namespace ZenneRia
{
    /// <summary>
    /// The form's copy of the last W1703LicenseStatus. MainForm.EvaluateLicense fills it field by
    /// field, and the demo banner, the status text and the expiry notice read it.
    /// </summary>
    internal sealed class DemoLicenseState
    {
        public DateTime FirstStartUtc;
        public DateTime LastRunUtc;
        public DateTime ExpiresUtc;
        public bool ClockRollbackDetected;
        public bool IsExpired;
        public int DaysRemaining;
    }
}
