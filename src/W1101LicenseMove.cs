using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// Moving a full-version licence to another computer. After a verified full backup this
    /// installation is deactivated for good: a proof text is written to the data folder (main and
    /// mirror copy), and while either copy exists the installation stays deactivated, whatever its
    /// contents, its installation id or a later activation file say.
    /// </summary>
    internal static class W1101LicenseMove
    {
        private const string ProofFileName = "lizenzumzug-w1101.txt";
        private const string ProofFormat = "BW-LIZENZUMZUG-1";
        private static readonly object Gate = new object();
        private static string dataRoot = "";
        private static string installationId = "";
        private static bool deactivated;

        internal static bool IsDeactivated
        {
            get { lock (Gate) return deactivated; }
        }

        /// <summary>
        /// The proof text written at deactivation, or "" when the installation is active.
        /// </summary>
        internal static string DeactivationProof
        {
            get
            {
                string root;
                lock (Gate) root = dataRoot;
                if (root.Length == 0) return "";
                foreach (string path in ProofPaths(root))
                {
                    try { if (File.Exists(path)) return File.ReadAllText(path, new UTF8Encoding(false)); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                return "";
            }
        }

        /// <summary>
        /// Called by W6320ProLicense.Initialize with its data folder once the installation id is
        /// known.
        /// </summary>
        internal static void Initialize(string root, string id)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("Der BW-Datenordner fehlt.", "root");
            string full = Path.GetFullPath(root);
            bool found = false;
            foreach (string path in ProofPaths(full))
                found |= File.Exists(path);
            lock (Gate)
            {
                dataRoot = full;
                installationId = id ?? "";
                deactivated = found;
            }
        }

        /// <summary>
        /// A new installation id for a data folder that has none yet: a GUID in the 32-digit "N"
        /// form that W6320ProLicense and W6320Activation.IsCanonicalInstallationId expect.
        /// </summary>
        internal static string CreateFreshInstallationId(string root)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                throw new DirectoryNotFoundException("Der BW-Datenordner für die neue Installationskennung fehlt.");
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Reads the plain id file older versions wrote (BW1-INSTALLATIONS-ID.txt): one GUID, in
        /// any of the usual spellings, returned in the canonical "N" form.
        /// </summary>
        internal static string ReadLegacyUniversalInstallationId(string path)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length <= 0 || info.Length > 1024)
                throw new InvalidDataException("Die alte BW-Installationskennung fehlt oder besitzt eine unzulässige Größe.");
            string text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)).Trim('\uFEFF', ' ', '\r', '\n');
            Guid id;
            if (!Guid.TryParse(text, out id) || id == Guid.Empty)
                throw new InvalidDataException("Die alte BW-Installationskennung ist ungültig.");
            return id.ToString("N");
        }

        /// <summary>
        /// Deactivates the active full version after checking the backup made for the move, and
        /// returns the proof to send with the move request. The proof names installation, licence,
        /// first start, time of deactivation and the backup's SHA-256, and ends with the SHA-256 of
        /// these lines. Calling it again returns the existing proof.
        /// </summary>
        internal static string Deactivate(string backupPath, DateTime firstStartUtc)
        {
            string root, id;
            lock (Gate) { root = dataRoot; id = installationId; }
            if (root.Length == 0 || id.Length == 0)
                throw new InvalidOperationException("Die BW-Lizenzverwaltung ist noch nicht initialisiert.");
            if (IsDeactivated) return DeactivationProof;
            if (!W6320Activation.IsFullVersion)
                throw new InvalidOperationException("Nur eine aktive Vollversion kann für einen Lizenzumzug deaktiviert werden.");
            AppData backup;
            string format;
            if (string.IsNullOrWhiteSpace(backupPath) || !W6100DataSafety.TryLoadVerifiedFullBackup(backupPath, out backup, out format))
                throw new InvalidDataException("Die Sicherung für den Lizenzumzug fehlt oder konnte nicht geprüft werden. Die Lizenz bleibt aktiv.");
            string backupHash;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(backupPath))
                backupHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");

            string body = "FORMAT=" + ProofFormat + "\n" +
                "INSTALLATION_ID=" + id + "\n" +
                "LICENSE_ID=" + W6320Activation.EffectiveLicenseId + "\n" +
                "CUSTOMER_ID=" + W1703EditionConfig.CustomerId + "\n" +
                "FIRST_START_UTC=" + Utc(firstStartUtc) + "\n" +
                "DEACTIVATED_UTC=" + Utc(DateTime.UtcNow) + "\n" +
                "BACKUP_SHA256=" + backupHash + "\n";
            string proof;
            using (SHA256 sha = SHA256.Create())
                proof = body + "PROOF_SHA256=" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", "") + "\n";

            lock (Gate)
            {
                // The flag is set before the files are written: if writing fails half way, this
                // run stays deactivated and a copy already written keeps it so at the next start.
                deactivated = true;
                foreach (string path in ProofPaths(root))
                {
                    string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        File.WriteAllText(temporary, proof, new UTF8Encoding(false));
                        if (File.Exists(path)) File.Replace(temporary, path, null, true);
                        else File.Move(temporary, path);
                    }
                    finally
                    {
                        try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
                    }
                }
            }
            return proof;
        }

        private static string[] ProofPaths(string root)
        {
            string main = Path.Combine(root, ProofFileName);
            return new[] { main, main + ".mirror" };
        }

        private static string Utc(DateTime value)
        {
            DateTime utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
