/*
 * Keeps the program's data on local storage and splits the application data across two XML files.
 * Every storage path is canonicalized and must lie on the fixed C: drive. It may not be a network
 * path, lie inside a OneDrive folder or pass through a reparse point. Profile identifiers used as
 * folder names are checked against a strict ASCII rule and against the active edition
 * configuration before DataRoot builds paths from them. AppData is split into a competition part
 * and a shared master-data part, which are saved to separate files through SaveAtomic and
 * recombined with Merge. W1703LicenseStatus is a plain holder of licence timing fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ZenneRia
{
    internal static class W1703DataSeparation
    {
        public const string NoLegacyMigration = "__KEINE_MIGRATION__";
        /// <summary>
        /// Cached result of validating the product root; stays empty until a validation succeeds.
        /// </summary>
        private static string validatedProductRoot;
        private static readonly object LocalStorageGate = new object();

        internal static string ProductRoot
        {
            get
            {
                // The lock ensures concurrent first readers validate the root once; if validation
                // throws, the field stays empty and the next read tries again.
                lock (LocalStorageGate)
                {
                    if (string.IsNullOrWhiteSpace(validatedProductRoot))
                        validatedProductRoot = ValidateLocalCStoragePolicy(W1101Installation.ProductRoot, "BW-Produktstamm");
                    return validatedProductRoot;
                }
            }
        }

        /// <summary>
        /// GetFullPath resolves relative segments, and trimming trailing separators makes "C:\BW\"
        /// and "C:\BW" compare equal. Paths starting with \\ or // are rejected as network or
        /// device paths.
        /// </summary>
        private static string CanonicalFullPath(string path, string purpose)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidDataException("Der Pfad für " + (purpose ?? "BW") + " fehlt.");
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(full) || !Path.IsPathRooted(full) || full.StartsWith(@"\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal))
                throw new InvalidDataException("Der Pfad für " + (purpose ?? "BW") + " muss ein lokaler Windows-Pfad sein.");
            return full;
        }

        /// <summary>
        /// Appending a separator before the prefix test keeps siblings apart: "C:\OneDriveX\a" is
        /// not a child of "C:\OneDrive", but "C:\OneDrive\a" is.
        /// </summary>
        private static bool SamePathOrChild(string candidate, string root)
        {
            string c = CanonicalFullPath(candidate, "Pfadprüfung");
            string r = CanonicalFullPath(root, "Pfadprüfung");
            return string.Equals(c, r, StringComparison.OrdinalIgnoreCase) ||
                   c.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                   c.StartsWith(r + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Catches OneDrive folders by name, such as "OneDrive" or "OneDrive - Verein", even when
        /// no OneDrive environment variable is set.
        /// </summary>
        private static bool HasOneDrivePathSegment(string fullPath)
        {
            string[] segments = fullPath.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string segment in segments)
                if (string.Equals(segment, "OneDrive", StringComparison.OrdinalIgnoreCase) ||
                    segment.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private static void RejectOneDriveManagedPath(string fullPath, string purpose)
        {
            if (HasOneDrivePathSegment(fullPath))
                throw new InvalidDataException("Der Pfad für " + (purpose ?? "BW") + " liegt in OneDrive und ist nicht zulässig.");

            // The second pass uses the folder locations Windows reports through these environment
            // variables; a value that fails canonicalization is skipped instead of aborting the
            // check.
            string[] knownRoots = new string[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" };
            foreach (string name in knownRoots)
            {
                string value = Environment.GetEnvironmentVariable(name);
                if (string.IsNullOrWhiteSpace(value))
                    continue;
                string root;
                try { root = CanonicalFullPath(value, name); }
                catch { continue; }
                if (SamePathOrChild(fullPath, root))
                    throw new InvalidDataException("Der Pfad für " + (purpose ?? "BW") + " liegt in einem von Windows gemeldeten OneDrive-Ordner.");
            }
        }

        /// <summary>
        /// Walks from the path up to the drive root and rejects any existing component marked as a
        /// reparse point, such as a junction or symbolic link. Components that do not exist yet are
        /// skipped, so a folder not yet created passes while its existing ancestors are still
        /// checked. Other I/O exceptions propagate to the caller.
        /// </summary>
        private static void RejectExistingReparsePath(string fullPath, string purpose)
        {
            string current = fullPath;
            while (!string.IsNullOrWhiteSpace(current))
            {
                try
                {
                    FileAttributes attributes = File.GetAttributes(current);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException("Der Pfad für " + (purpose ?? "BW") + " führt über eine Verknüpfung oder Umleitung.");
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                DirectoryInfo parent;
                try { parent = Directory.GetParent(current); }
                catch { parent = null; }
                // GetParent returns null at the drive root, which ends the walk.
                if (parent == null)
                    break;
                current = parent.FullName;
            }
        }

        /// <summary>
        /// DriveInfo is built from the path's root, so only the drive of the path is judged, not
        /// the folders below it.
        /// </summary>
        private static DriveType RequireAllowedDrive(string fullPath, string purpose, bool allowRemovable)
        {
            string root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrWhiteSpace(root))
                throw new InvalidDataException("Das Laufwerk für " + (purpose ?? "BW") + " fehlt.");
            DriveInfo drive = new DriveInfo(root);
            DriveType type = drive.DriveType;
            // Only a fixed drive whose root is C: passes; under Mono on Linux the local fixed
            // root "/" stands for C:. Removable drives pass only when allowRemovable is set, and
            // ValidateLocalCStoragePolicy always passes false.
            bool isFixedC = type == DriveType.Fixed && (string.Equals(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), "C:", StringComparison.OrdinalIgnoreCase) || (Path.DirectorySeparatorChar == '/' && root == "/"));
            if (!isFixedC && !(allowRemovable && type == DriveType.Removable))
                throw new InvalidDataException("Der Pfad für " + (purpose ?? "BW") + (allowRemovable
                    ? " muss auf dem festen Laufwerk C: oder einem USB-Wechseldatenträger liegen."
                    : " muss auf dem festen lokalen Laufwerk C: liegen."));
            return type;
        }

        /// <summary>
        /// Canonicalization runs first so the drive, OneDrive and reparse checks all see an
        /// absolute, trimmed path. The returned value is that canonical path.
        /// </summary>
        internal static string ValidateLocalCStoragePolicy(string path, string purpose)
        {
            string fullPath = CanonicalFullPath(path, purpose);
            RequireAllowedDrive(fullPath, purpose, false);
            RejectOneDriveManagedPath(fullPath, purpose);
            RejectExistingReparsePath(fullPath, purpose);
            return fullPath;
        }

        /// <summary>
        /// Applies the same storage rules to the folder the program was started from.
        /// </summary>
        internal static string ValidateProgramBaseDirectory()
        {
            return ValidateLocalCStoragePolicy(AppDomain.CurrentDomain.BaseDirectory, "BW-Programmstart");
        }

        private static bool IsAsciiLetterOrDigit(char value)
        {
            return (value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z') || (value >= '0' && value <= '9');
        }

        /// <summary>
        /// The part before the first dot is compared, so "NUL.txt" counts as NUL. Only COM1–COM9
        /// and LPT1–LPT9 match; "COM0" does not.
        /// </summary>
        private static bool IsWindowsReservedDeviceName(string value)
        {
            string name = value;
            int dot = name.IndexOf('.');
            if (dot >= 0)
                name = name.Substring(0, dot);
            if (string.Equals(name, "CON", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "PRN", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "AUX", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "NUL", StringComparison.OrdinalIgnoreCase))
                return true;
            if (name.Length == 4 && name[3] >= '1' && name[3] <= '9' &&
                (name.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || name.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)))
                return true;
            return false;
        }

        /// <summary>
        /// Accepts 1 to 96 characters with no surrounding whitespace, starting and ending with an
        /// ASCII letter or digit, containing only letters, digits, '-', '_' and '.', with no "..",
        /// and not a device name. "DATEN" passes. "a..b" fails the first test. "Müller" passes the
        /// first and last character checks but fails in the loop on 'ü'.
        /// </summary>
        internal static string RequireCanonicalProfileIdentifier(string value, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 96 ||
                !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
                // Rooted paths, relative aliases and path separators are not
                // directory names.  Accept only one isolated profile segment.
                Path.IsPathRooted(value) ||
                value == "." || value == ".." || value.IndexOf("..", StringComparison.Ordinal) >= 0 ||
                value.IndexOf(':') >= 0 || value.IndexOf('/') >= 0 || value.IndexOf('\\') >= 0 ||
                value.EndsWith(".", StringComparison.Ordinal) || value.EndsWith(" ", StringComparison.Ordinal) ||
                !IsAsciiLetterOrDigit(value[0]) || !IsAsciiLetterOrDigit(value[value.Length - 1]) ||
                IsWindowsReservedDeviceName(value))
                throw new InvalidDataException("Das aktive BW-Profil enthält keine kanonische Kennung für " +
                    (fieldName ?? "Profilfeld") + ".");

            // The per-character loop gives a separate error message for non-ASCII or punctuation
            // characters.
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (!IsAsciiLetterOrDigit(c) && c != '-' && c != '_' && c != '.')
                    throw new InvalidDataException("Das aktive BW-Profil enthält keine kanonische ASCII-Kennung für " +
                        (fieldName ?? "Profilfeld") + ".");
            }
            return value;
        }

        /// <summary>
        /// Ordinal comparison makes the check case-sensitive: "daten" is rejected when the active
        /// subfolder is "DATEN".
        /// </summary>
        internal static string RequireActiveDataSubfolder(string dataSubfolder)
        {
            string active = RequireCanonicalProfileIdentifier(W1703EditionConfig.DataSubfolder, "DataSubfolder");
            if (!string.Equals(dataSubfolder, active, StringComparison.Ordinal))
                throw new InvalidDataException("Der angeforderte BW-Datenordner gehört nicht zum aktiven Kundenprofil.");
            return active;
        }

        internal static string RequireRegisteredLegacyDataSubfolder(string legacyDataSubfolder)
        {
            string active = W1703EditionConfig.LegacyDataSubfolder;
            if (!string.Equals(legacyDataSubfolder, active, StringComparison.Ordinal))
                throw new InvalidDataException("Der angeforderte BW-Altdatenordner gehört nicht zum aktiven Kundenprofil.");
            // The no-migration marker starts with '_', which the identifier rule would reject, so
            // it is returned once it matches the configuration.
            if (string.Equals(active, NoLegacyMigration, StringComparison.Ordinal))
                return active;
            return RequireCanonicalProfileIdentifier(active, "LegacyDataSubfolder");
        }

        /// <summary>
        /// Throws on the first invalid identifier, checking the data subfolder, then the legacy
        /// subfolder, then the licence identity.
        /// </summary>
        internal static void ValidateActiveProfileIdentifiers()
        {
            RequireActiveDataSubfolder(W1703EditionConfig.DataSubfolder);
            RequireRegisteredLegacyDataSubfolder(W1703EditionConfig.LegacyDataSubfolder);
            RequireCanonicalProfileIdentifier(W1703EditionConfig.LicenseIdentity, "LicenseIdentity");
        }

        /// <summary>
        /// After combining, the parent of the resolved child must equal the root, compared
        /// case-insensitively. For example, root "C:\BW\" trims to "C:\BW", and child "C:\BW\DATEN"
        /// has parent "C:\BW", so it passes.
        /// </summary>
        internal static string DirectChildPath(string root, string subfolder, string fieldName)
        {
            string safeFolder = RequireCanonicalProfileIdentifier(subfolder, fieldName);
            if (string.IsNullOrWhiteSpace(root))
                throw new InvalidDataException("Der BW-Profilstammordner fehlt.");
            string canonicalRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string child = Path.GetFullPath(Path.Combine(canonicalRoot, safeFolder));
            if (!string.Equals((Path.GetDirectoryName(child) ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), canonicalRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Der BW-Profilordner ist kein direkter Unterordner des Datenstamms.");
            return child;
        }

        /// <summary>
        /// The child folder is validated again under the full storage policy, so a junction at the
        /// data folder itself is also rejected.
        /// </summary>
        public static string DataRoot(string dataSubfolder)
        {
            string safeFolder = RequireActiveDataSubfolder(dataSubfolder);
            return ValidateLocalCStoragePolicy(DirectChildPath(ProductRoot, safeFolder, "DataSubfolder"), "BW-Datenordner");
        }

        /// <summary>
        /// Each call re-runs DataRoot, so the subfolder and storage checks repeat on every path
        /// lookup.
        /// </summary>
        public static string WCompetitionFile(string dataSubfolder)
        {
            return Path.Combine(DataRoot(dataSubfolder), "w-wettkaempfe.xml");
        }

        public static string SharedFile(string dataSubfolder)
        {
            return Path.Combine(DataRoot(dataSubfolder), "gemeinsame-stammdaten.xml");
        }

        /// <summary>
        /// Existing target files are never overwritten. The competition file receives a copy of the
        /// whole legacy document, shared lists included. The shared file is written only if absent.
        /// Any exception is caught and ignored, so a migration that stops partway still returns
        /// normally.
        /// </summary>
        public static void MigrateLegacy(string legacyFile, string wFile, string sharedFile)
        {
            try
            {
                // The directory is created before the legacy check, so the data folder exists even
                // when there is nothing to migrate.
                Directory.CreateDirectory(Path.GetDirectoryName(wFile));
                if (!File.Exists(legacyFile))
                    return;
                if (!File.Exists(wFile))
                    File.Copy(legacyFile, wFile, true);
                if (!File.Exists(sharedFile))
                {
                    AppData old;
                    using (FileStream stream = File.OpenRead(legacyFile))
                        old = (AppData)new XmlSerializer(typeof(AppData)).Deserialize(stream);
                    if (old != null) SaveShared(old, sharedFile);
                }
            }
            catch { }
        }

        /// <summary>
        /// Competition lists come from the first argument and shared lists and settings from the
        /// second. Null arguments or lists become empty lists or default settings. The non-null
        /// lists are assigned by reference into the result.
        /// </summary>
        public static AppData Merge(AppData competitionData, AppData sharedData)
        {
            AppData competition = competitionData ?? new AppData();
            AppData shared = sharedData ?? new AppData();
            return new AppData
            {
                Competitions = competition.Competitions ?? new List<CompetitionRecord>(),
                StartRegistrations = competition.StartRegistrations ?? new List<StartRegistration>(),
                ImportLogs = competition.ImportLogs ?? new List<ImportLogRecord>(),
                MobileSessions = competition.MobileSessions ?? new List<MobileSessionRecord>(),
                InvitationCampaigns = competition.InvitationCampaigns ?? new List<InvitationCampaignRecord>(),
                Clubs = shared.Clubs ?? new List<string>(),
                Members = shared.Members ?? new List<MemberRecord>(),
                CustomDisciplines = shared.CustomDisciplines ?? new List<CustomDisciplineRecord>(),
                Organizations = shared.Organizations ?? new List<OrganizationRecord>(),
                Memberships = shared.Memberships ?? new List<MembershipRecord>(),
                ClubDirectory = shared.ClubDirectory ?? new List<ClubDirectoryRecord>(),
                DemoGroups = shared.DemoGroups ?? new List<DemoGroupRecord>(),
                Settings = shared.Settings ?? StandSettings.CreateDefaults()
            };
        }

        /// <summary>
        /// Keeps the competition lists, replaces every shared list with an empty one and uses
        /// default settings, so the competition file carries no master data.
        /// </summary>
        public static AppData CompetitionPart(AppData source)
        {
            AppData part = new AppData();
            if (source == null) return part;
            part.Competitions = source.Competitions ?? new List<CompetitionRecord>();
            part.StartRegistrations = source.StartRegistrations ?? new List<StartRegistration>();
            part.ImportLogs = source.ImportLogs ?? new List<ImportLogRecord>();
            part.MobileSessions = source.MobileSessions ?? new List<MobileSessionRecord>();
            part.InvitationCampaigns = source.InvitationCampaigns ?? new List<InvitationCampaignRecord>();
            part.Clubs = new List<string>();
            part.Members = new List<MemberRecord>();
            part.CustomDisciplines = new List<CustomDisciplineRecord>();
            part.Organizations = new List<OrganizationRecord>();
            part.Memberships = new List<MembershipRecord>();
            part.ClubDirectory = new List<ClubDirectoryRecord>();
            part.DemoGroups = new List<DemoGroupRecord>();
            part.Settings = StandSettings.CreateDefaults();
            return part;
        }

        /// <summary>
        /// The mirror of CompetitionPart. With a null source, only the competition lists are set
        /// here before returning.
        /// </summary>
        public static AppData SharedPart(AppData source)
        {
            AppData part = new AppData();
            part.Competitions = new List<CompetitionRecord>();
            part.StartRegistrations = new List<StartRegistration>();
            part.ImportLogs = new List<ImportLogRecord>();
            part.MobileSessions = new List<MobileSessionRecord>();
            part.InvitationCampaigns = new List<InvitationCampaignRecord>();
            if (source == null) return part;
            part.Clubs = source.Clubs ?? new List<string>();
            part.Members = source.Members ?? new List<MemberRecord>();
            part.CustomDisciplines = source.CustomDisciplines ?? new List<CustomDisciplineRecord>();
            part.Organizations = source.Organizations ?? new List<OrganizationRecord>();
            part.Memberships = source.Memberships ?? new List<MembershipRecord>();
            part.ClubDirectory = source.ClubDirectory ?? new List<ClubDirectoryRecord>();
            part.DemoGroups = source.DemoGroups ?? new List<DemoGroupRecord>();
            part.Settings = source.Settings ?? StandSettings.CreateDefaults();
            return part;
        }

        /// <summary>
        /// Hashes the XML serialization of the shared part only, so competition changes leave the
        /// fingerprint unchanged. The result is a Base64 SHA-256 string that can be compared
        /// between two states.
        /// </summary>
        public static string SharedFingerprint(AppData source)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(AppData));
            using (MemoryStream ms = new MemoryStream())
            using (SHA256 sha = SHA256.Create())
            {
                serializer.Serialize(ms, SharedPart(source));
                ms.Position = 0;
                return Convert.ToBase64String(sha.ComputeHash(ms));
            }
        }

        /// <summary>
        /// Reports failure through the return value and error text instead of throwing. A null
        /// deserialization result is turned into an exception inside the try, so it is reported the
        /// same way.
        /// </summary>
        private static bool TryDeserialize(string path, out AppData result, out string error)
        {
            result = null;
            error = "";
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    error = "Die XML-Datei fehlt: " + path;
                    return false;
                }
                using (FileStream stream = File.OpenRead(path))
                    result = (AppData)new XmlSerializer(typeof(AppData)).Deserialize(stream);
                if (result == null)
                    throw new InvalidDataException("Die XML-Datei enthält keinen Datenbestand.");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// On success, returns the loaded data. On any failure, throws with the path and the
        /// underlying message instead of returning an empty dataset.
        /// </summary>
        public static AppData TryLoad(string path)
        {
            AppData loaded;
            string currentError;
            if (TryDeserialize(path, out loaded, out currentError))
                return loaded ?? new AppData();

            // A single XML file from a two-file data generation is NOT an
            // independently consistent recovery point.  Never silently combine
            // it with an unrelated sibling generation.
            throw new InvalidDataException("Die einzelne BW-Datendatei ist nicht lesbar. Eine Einzeldatei darf nicht aus .bak wiederhergestellt und mit einer anderen Datengeneration vermischt werden. Der vollständige Paar-Ladeweg muss die jüngste gemeinsam geprüfte Generation verwenden. Datei: " + path + " | Fehler: " + currentError);
        }

        public static void SaveCompetition(AppData source, string path)
        {
            SaveAtomic(CompetitionPart(source), path);
        }

        public static void SaveShared(AppData source, string path)
        {
            SaveAtomic(SharedPart(source), path);
        }

        /// <summary>
        /// Writes to path + ".tmp", reads the temp file back so a malformed write throws before the
        /// target is touched, then swaps it in. File.Replace keeps the previous file as ".bak"; a
        /// first save simply moves the temp file. A ".tmp" left by a failed attempt is overwritten
        /// by FileMode.Create on the next save.
        /// </summary>
        public static void SaveAtomic(AppData value, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            XmlSerializer serializer = new XmlSerializer(typeof(AppData));
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                serializer.Serialize(stream, value);
            using (FileStream stream = File.OpenRead(temp))
                serializer.Deserialize(stream);
            if (File.Exists(path))
                File.Replace(temp, path, path + ".bak", true);
            else
                File.Move(temp, path);
        }

        /// <summary>
        /// Saves the data and returns the hash of the bytes actually written.
        /// </summary>
        public static string SaveMergedBackup(AppData data, string path)
        {
            SaveAtomic(data, path);
            return Sha256File(path);
        }

        /// <summary>
        /// BitConverter gives "AB-CD-..."; removing the dashes and lowercasing yields 64 lowercase
        /// hex characters.
        /// </summary>
        public static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Holds licence timing and state fields with no logic of its own; the code that fills them is
    /// in other classes.
    /// </summary>
    internal sealed class W1703LicenseStatus
    {
        public DateTime FirstStartUtc;
        public DateTime LastRunUtc;
        public DateTime ExpiresUtc;
        public int ExtensionsUsed;
        public bool FullVersion;
        public bool ClockRollbackDetected;
        public int DaysRemaining;
        public bool IsExpired;
    }
}
