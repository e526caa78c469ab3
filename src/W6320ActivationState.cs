/*
 * Holds license activation data as plain mutable fields, with a factory that fills in demo
 * placeholder values for the case of no valid activation. The import result pairs outcome flags
 * and a message with such a state, starting from the inactive one so that a result never set up
 * further still carries a non-null state.
 */
using System;

namespace ZenneRia
{
internal sealed class W6320ActivationState {
    internal bool IsValid = false;
    internal string LicenseFormat = "";
    internal string PackageChannel = "";
    internal string SourceCustomerId = "";
    internal string CustomerId = "";
    internal string LicenseId = "";
    internal string TargetW1InstallationId = "";
    internal W2000LicensedIdentity PersonalIdentity = null;
    internal string Edition = "";
    internal bool FullVersion = false;
    internal int AdditionalWorkstations = 0;
    internal string SignedDataSubfolder = "";
    /// <summary>
    /// DateTime.MinValue serves as the no-issue-time marker, and Inactive keeps it.
    /// </summary>
    internal DateTime IssuedUtc = DateTime.MinValue;
    internal string ClubName = "";
    internal string Address = "";
    internal string ContactPerson = "";
    internal string DataSubfolder = "";
    internal string LogoFileName = "";
    internal string LogoSha256 = "";
    /// <summary>
    /// The empty-array default gives a Length of zero instead of a null reference when no logo was
    /// ever loaded.
    /// </summary>
    internal byte[] LogoPng = new byte[0];
    internal string StoredLogoPath = "";
    internal string SourceText = "";

    /// <summary>
    /// Each call builds a new instance, so changing one inactive state leaves others untouched;
    /// LicenseFormat and PersonalIdentity stay at their field defaults, empty and null.
    /// </summary>
    internal static W6320ActivationState Inactive() {
        return new W6320ActivationState {
            IsValid = false,
            PackageChannel = "BW-DEMO-NEUGENERATION",
            SourceCustomerId = "BW-DEMO-NEUGENERATION",
            CustomerId = "BW-DEMO-NEUGENERATION",
            LicenseId = "",
            TargetW1InstallationId = "",
            Edition = "45-Tage-Demo",
            IssuedUtc = DateTime.MinValue,
            FullVersion = false,
            AdditionalWorkstations = 0,
            ClubName = "45-Tage-Demo",
            Address = "Noch nicht personalisiert",
            ContactPerson = "Demo-Benutzer",
            DataSubfolder = "DATEN",
            LogoFileName = "",
            LogoSha256 = "",
            LogoPng = new byte[0],
            StoredLogoPath = "",
            SourceText = ""
        };
    }
}

internal sealed class W6320ActivationImportResult {
    internal bool Recognized = false;
    internal bool Success = false;
    internal bool AlreadyActive = false;
    internal bool DowngradeRejected = false;
    internal string Message = "";
    /// <summary>
    /// The initializer runs per result, so each result gets its own inactive state instead of a
    /// shared one.
    /// </summary>
    internal W6320ActivationState State = W6320ActivationState.Inactive();
}

}
