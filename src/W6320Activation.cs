using System;
using System.IO;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// The personal full-version activation (.bwliz, format BS-LIZENZ-5). W2000LicenseV5 parses a
    /// file and checks its RSA signature; this class keeps the verified state of the stored
    /// activation of a BW1 and, on a BW2, the licence text inherited from its BW1. Without a
    /// verified activation, or after the licence was deactivated for a move, every accessor
    /// reports the demo: IsActivated and IsFullVersion are false and the ...Or accessors return
    /// their fallback.
    /// </summary>
    internal static class W6320Activation
    {
        internal const string StoredFileName = "aktivierung-w6320.bwliz";
        private static readonly object Gate = new object();
        private static W6320ActivationState stored = W6320ActivationState.Inactive();
        private static W6320ActivationState inherited;
        /// <summary>
        /// The installation id the stored activation was last loaded for; null until the first
        /// load. A different id (for example once W6320ProLicense is initialized) reloads.
        /// </summary>
        private static string loadedForInstallationId;
        private static string loadProblem = "";

        /// <summary>
        /// Empty, or the reason why a stored activation exists but is not accepted.
        /// </summary>
        internal static string LoadProblem
        {
            get { EnsureLoaded(); lock (Gate) return loadProblem; }
        }

        private static W6320ActivationState Active
        {
            get
            {
                EnsureLoaded();
                if (W1101LicenseMove.IsDeactivated) return null;
                lock (Gate)
                {
                    W6320ActivationState state = inherited ?? stored;
                    return state != null && state.IsValid ? state : null;
                }
            }
        }

        internal static bool IsActivated { get { return Active != null; } }
        internal static bool IsFullVersion { get { W6320ActivationState state = Active; return state != null && state.FullVersion; } }
        internal static bool HasSignedLogo { get { W6320ActivationState state = Active; return state != null && state.LogoPng != null && state.LogoPng.Length > 0 && !string.IsNullOrWhiteSpace(state.StoredLogoPath); } }
        internal static int AdditionalWorkstations { get { return EffectiveAdditionalWorkstations; } }
        internal static int EffectiveAdditionalWorkstations { get { W6320ActivationState state = Active; return state == null ? 0 : state.AdditionalWorkstations; } }
        internal static string EffectiveLicenseId { get { W6320ActivationState state = Active; return state == null ? "" : state.LicenseId; } }
        internal static string LicenseFamilyId { get { return EffectiveLicenseId; } }
        internal static W2000LicensedIdentity VerifiedPersonalIdentity { get { W6320ActivationState state = Active; return state == null ? null : state.PersonalIdentity; } }

        /// <summary>
        /// The exact signed text of this BW1's own activation, which BW1 hands to its BW2 clients.
        /// An inherited licence is never passed on.
        /// </summary>
        internal static string SignedSourceTextForNetwork
        {
            get
            {
                W6320ActivationState state = Active;
                lock (Gate) return state != null && inherited == null ? state.SourceText : "";
            }
        }

        internal static string EditionNameOr(string fallback) { W6320ActivationState s = Active; return Pick(s == null ? null : s.Edition, fallback); }
        internal static string EditionTextOr(string fallback) { W6320ActivationState s = Active; return Pick(s == null ? null : s.Edition, fallback); }
        internal static string CustomerIdOr(string fallback) { W6320ActivationState s = Active; return Pick(s == null ? null : s.CustomerId, fallback); }
        internal static string LicenseFamilyIdOr(string fallback) { W6320ActivationState s = Active; return Pick(s == null ? null : s.LicenseId, fallback); }
        internal static string OrganizationIdOr(string fallback) { W6320ActivationState s = Active; return Pick(s == null ? null : s.CustomerId, fallback); }
        /// <summary>
        /// The signed format carries no user code of its own, so the licence's customer id stands
        /// for it.
        /// </summary>
        internal static string UserCodeOr(string fallback) { W6320ActivationState s = Active; return Pick(s == null ? null : s.CustomerId, fallback); }
        internal static string LogoFileOr(string fallback) { W6320ActivationState s = Active; return Pick(HasSignedLogo && s != null ? s.StoredLogoPath : null, fallback); }
        internal static string ClubNameOr(string fallback) { W6320ActivationState s = Active; return Pick(s == null ? null : s.ClubName, fallback); }
        internal static string AddressOr(string fallback) { W6320ActivationState s = Active; return Pick(s == null ? null : s.Address, fallback); }
        internal static string ContactOr(string fallback) { W6320ActivationState s = Active; return Pick(s == null ? null : s.ContactPerson, fallback); }
        internal static string ContactFirstNameOr(string fallback) { W6320ActivationState s = Active; return Pick(s == null || s.PersonalIdentity == null ? null : s.PersonalIdentity.FirstName, fallback); }
        internal static string ContactLastNameOr(string fallback) { W6320ActivationState s = Active; return Pick(s == null || s.PersonalIdentity == null ? null : s.PersonalIdentity.LastName, fallback); }

        private static string Pick(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Verifies RSA-SHA256 (PKCS#1 v1.5) with W6320ProLicense's public key. With universalKey
        /// the universal key is asked for; both are the same key in this edition, and a differing
        /// universal key is refused rather than checked with the wrong one.
        /// </summary>
        internal static bool VerifySignature(byte[] data, byte[] signature, bool universalKey)
        {
            if (universalKey && !string.Equals(W6320ProLicense.UniversalPublicModulus, W6320ProLicense.PublicModulus, StringComparison.Ordinal))
                return false;
            return W6320ProLicense.VerifySignature(data, signature);
        }

        internal static bool TryParseCanonicalUtc(string text, out DateTime value)
        {
            return W6320ProLicense.TryParseCanonicalUtc(text, out value);
        }

        /// <summary>
        /// Installation ids are GUIDs in the 32-digit lower-case "N" form, as
        /// W1101LicenseMove.CreateFreshInstallationId makes them.
        /// </summary>
        internal static bool IsCanonicalInstallationId(string value)
        {
            Guid parsed;
            return !string.IsNullOrEmpty(value) && Guid.TryParseExact(value, "N", out parsed) &&
                string.Equals(value, parsed.ToString("N"), StringComparison.Ordinal);
        }

        /// <summary>
        /// Loads and verifies the stored activation again. The file must verify like a fresh import
        /// and belong to this installation's id; otherwise the demo state applies and LoadProblem
        /// says why. It does not throw for a missing or refused file.
        /// </summary>
        internal static void Refresh()
        {
            string installationId = W6320ProLicense.InstallationId ?? "";
            W6320ActivationState state = W6320ActivationState.Inactive();
            string problem = "";
            try
            {
                // Before W6320ProLicense knows the installation id nothing can be bound to it;
                // EnsureLoaded loads again as soon as the id is known.
                string path = installationId.Length == 0 ? "" : StoredFilePath();
                if (path.Length > 0 && File.Exists(path))
                {
                    string error;
                    W6320ActivationState parsed;
                    if (!W2000LicenseV5.TryParseAndVerify(ReadLicenseText(path), out parsed, out error))
                        problem = error;
                    else if (!string.Equals(parsed.TargetW1InstallationId, installationId, StringComparison.Ordinal))
                        problem = "Die gespeicherte BW-Aktivierung gehört nicht zu dieser Installation.";
                    else
                        state = parsed;
                }
            }
            catch (Exception ex)
            {
                problem = "Die gespeicherte BW-Aktivierung konnte nicht gelesen werden: " + ex.Message;
            }
            lock (Gate)
            {
                stored = state;
                loadProblem = problem;
                loadedForInstallationId = installationId;
            }
        }

        private static void EnsureLoaded()
        {
            string current;
            lock (Gate) current = loadedForInstallationId;
            if (current == null || !string.Equals(current, W6320ProLicense.InstallationId ?? "", StringComparison.Ordinal))
                Refresh();
        }

        /// <summary>
        /// Checks a .bwliz and stores it as this BW1's activation. The file must verify, be issued
        /// for this installation id, and may not replace an active licence of another family, a
        /// higher workstation level or a later issue.
        /// </summary>
        internal static W6320ActivationImportResult ImportFile(string path)
        {
            W6320ActivationImportResult result = new W6320ActivationImportResult();
            if (W1101RoleSetup.RoleChangePending)
                return Refuse(result, W1101RoleSetupWords.PendingMessage);
            if (W1101LicenseMove.IsDeactivated)
                return Refuse(result, "Diese Installation wurde für einen Lizenzumzug deaktiviert.");
            if (!W1703InstalledRole.IsW1)
                return Refuse(result, "Eine BW-Freischaltdatei kann nur auf der BW1 eingelesen werden.");
            string text;
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !string.Equals(Path.GetExtension(path), ".bwliz", StringComparison.OrdinalIgnoreCase))
                    return Refuse(result, "Die ausgewählte Datei ist keine BW-Freischaltdatei (.bwliz).");
                text = ReadLicenseText(Path.GetFullPath(path));
            }
            catch (Exception ex)
            {
                return Refuse(result, "Die BW-Freischaltdatei konnte nicht gelesen werden: " + ex.Message);
            }
            result.Recognized = text.StartsWith("FORMAT=" + W2000LicenseV5.Format + "\n", StringComparison.Ordinal);
            W6320ActivationState parsed;
            string error;
            if (!W2000LicenseV5.TryParseAndVerify(text, out parsed, out error))
                return Refuse(result, error);
            string installationId = W6320ProLicense.InstallationId ?? "";
            if (!string.Equals(parsed.TargetW1InstallationId, installationId, StringComparison.Ordinal))
                return Refuse(result, "Die BW-Freischaltdatei wurde für eine andere Installationskennung ausgestellt.");

            W6320ActivationState current;
            EnsureLoaded();
            lock (Gate) current = stored;
            if (current.IsValid)
            {
                if (string.Equals(current.SourceText, parsed.SourceText, StringComparison.Ordinal))
                {
                    result.Success = true;
                    result.AlreadyActive = true;
                    result.State = current;
                    result.Message = "Diese BW-Freischaltdatei ist bereits aktiv. Es wurde nichts verändert.";
                    return result;
                }
                if (!string.Equals(current.LicenseId, parsed.LicenseId, StringComparison.Ordinal))
                    return Refuse(result, "Die eingelesene BW-Freischaltdatei gehört zu einer anderen Lizenzfamilie. Die vorhandene Freischaltung bleibt unverändert.");
                if (parsed.AdditionalWorkstations < current.AdditionalWorkstations)
                {
                    result.DowngradeRejected = true;
                    return Refuse(result, "Die eingelesene Lizenzstufe ist niedriger als die bereits aktive Stufe. Die vorhandene Freischaltung bleibt unverändert.");
                }
                if (parsed.IssuedUtc < current.IssuedUtc)
                    return Refuse(result, "Die eingelesene BW-Freischaltdatei ist älter als die bereits aktive Freischaltung. Die vorhandene Freischaltung bleibt unverändert.");
            }

            try
            {
                string target = StoredFilePath();
                string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temporary, new UTF8Encoding(false, true).GetBytes(parsed.SourceText));
                    if (File.Exists(target)) File.Replace(temporary, target, null, true);
                    else File.Move(temporary, target);
                }
                finally
                {
                    try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
                }
            }
            catch (Exception ex)
            {
                return Refuse(result, "Die BW-Freischaltdatei konnte nicht gespeichert werden: " + ex.Message);
            }
            Refresh();
            lock (Gate) current = stored;
            if (!current.IsValid || !string.Equals(current.SourceText, parsed.SourceText, StringComparison.Ordinal))
                return Refuse(result, "Die gespeicherte BW-Freischaltdatei hat die Rückleseprüfung nicht bestanden.");
            result.Success = true;
            result.State = current;
            result.Message = "BW wurde erfolgreich als " + current.Edition + " für " + current.ClubName + " freigeschaltet.";
            return result;
        }

        /// <summary>
        /// BW2: takes over the licence text its BW1 sent, after the same signature check, when it
        /// was issued for that BW1's installation id. It lives only in memory until cleared.
        /// </summary>
        internal static bool ApplyInheritedFromW1(string text, string w1InstallationId, out string error)
        {
            W6320ActivationState parsed;
            if (!W2000LicenseV5.TryParseAndVerify(text, out parsed, out error))
            {
                ClearInheritedAuthorization();
                return false;
            }
            if (!IsCanonicalInstallationId(w1InstallationId) || !string.Equals(parsed.TargetW1InstallationId, w1InstallationId, StringComparison.Ordinal))
            {
                ClearInheritedAuthorization();
                error = "Die BWLIZ gehört nicht zu der verbundenen BW1.";
                return false;
            }
            lock (Gate) inherited = parsed;
            error = "";
            return true;
        }

        internal static void ClearInheritedAuthorization()
        {
            lock (Gate) inherited = null;
        }

        private static string StoredFilePath()
        {
            return Path.Combine(W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder), StoredFileName);
        }

        /// <summary>
        /// Reads at most W2000LicenseV5.MaximumBytes and decodes strict UTF-8, so invalid bytes are
        /// refused instead of replaced.
        /// </summary>
        private static string ReadLicenseText(string path)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("Die BW-Freischaltdatei wurde nicht gefunden.", path);
            if (info.Length <= 0 || info.Length > W2000LicenseV5.MaximumBytes)
                throw new InvalidDataException("Die BW-Freischaltdatei besitzt eine unzulässige Größe.");
            return new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path));
        }

        private static W6320ActivationImportResult Refuse(W6320ActivationImportResult result, string message)
        {
            result.Success = false;
            result.Message = message;
            lock (Gate) result.State = stored.IsValid ? stored : W6320ActivationState.Inactive();
            return result;
        }
    }
}
