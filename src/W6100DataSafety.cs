using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ZenneRia
{
    /// <summary>
    /// Safe loading and saving of the BW data. The competition file and the shared master-data
    /// file form one data generation: SavePair writes both through W1703DataSeparation and then
    /// records their SHA-256 values in a pair file beside the competition file. LoadPair loads
    /// only a pair that matches this record, taking a file's .bak copy where an interrupted save
    /// left the newer file alone, so two generations are never mixed. Snapshots and full backups
    /// are read back and compared before their path or hash is returned.
    /// </summary>
    internal static class W6100DataSafety
    {
        /// <summary>
        /// Contract of the full-backup envelope written by SaveVerifiedFullBackup.
        /// </summary>
        public const string FullBackupContract = "MILELOR-VOLLSICHERUNG/APPDATA/1";
        private const string FullBackupRoot = "MILELOR-VOLLSICHERUNG";
        private const string PairSuffix = ".paar";

        private static readonly XmlSerializer DataSerializer = new XmlSerializer(typeof(AppData));
        private static readonly XmlSerializer EnvelopeSerializer = new XmlSerializer(typeof(W6100FullBackupEnvelope));

        /// <summary>
        /// Loads and merges the pair. Neither file present means a new, empty data set; only one
        /// of them present is refused. Without a pair record (data from before it existed) both
        /// files are taken as they are.
        /// </summary>
        public static AppData LoadPair(string competitionFile, string sharedFile)
        {
            bool hasCompetition = File.Exists(competitionFile);
            bool hasShared = File.Exists(sharedFile);
            if (!hasCompetition && !hasShared)
                return new AppData();
            if (!hasCompetition || !hasShared)
                throw new InvalidDataException("Zum BW-Datenbestand fehlt eine der beiden Dateien. Eine Einzeldatei wird nicht mit einer anderen Datengeneration kombiniert. Fehlend: " + (hasCompetition ? sharedFile : competitionFile));

            string[] recorded = ReadPairRecord(competitionFile);
            string competitionPath = competitionFile;
            string sharedPath = sharedFile;
            if (recorded != null)
            {
                competitionPath = FindRecordedGeneration(competitionFile, recorded[0]);
                sharedPath = FindRecordedGeneration(sharedFile, recorded[1]);
                if (competitionPath == null || sharedPath == null)
                    throw new InvalidDataException("Die beiden BW-Datendateien gehören zu keiner gemeinsam geprüften Datengeneration. Bitte eine geprüfte Sicherung einlesen. Dateien: " + competitionFile + " | " + sharedFile);
            }
            return W1703DataSeparation.Merge(W1703DataSeparation.TryLoad(competitionPath), W1703DataSeparation.TryLoad(sharedPath));
        }

        /// <summary>
        /// Writes the competition part, then the shared part, each atomically with a .bak copy of
        /// the previous file, and records the new pair last. An exception before that leaves the
        /// previous pair record, so LoadPair still finds the previous generation.
        /// </summary>
        public static void SavePair(AppData data, string competitionFile, string sharedFile)
        {
            if (data == null) throw new ArgumentNullException("data");
            // Data written before pair records existed gets one now, so an interrupted first save
            // can already be recognised.
            if (ReadPairRecord(competitionFile) == null && File.Exists(competitionFile) && File.Exists(sharedFile))
                WritePairRecord(competitionFile, sharedFile);
            W1703DataSeparation.SaveCompetition(data, competitionFile);
            W1703DataSeparation.SaveShared(data, sharedFile);
            WritePairRecord(competitionFile, sharedFile);
        }

        /// <summary>
        /// Writes the complete data as one XML file named prefix-timestamp.xml into the folder,
        /// checks that the file holds exactly the written bytes and loads again, and returns its
        /// path. An existing file is never overwritten.
        /// </summary>
        public static string CreateVerifiedMergedSnapshot(AppData data, string folder, string prefix)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("Der Sicherungsordner fehlt.", "folder");
            Directory.CreateDirectory(folder);
            string baseName = (string.IsNullOrWhiteSpace(prefix) ? "BW-Sicherung" : prefix.Trim()) + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fffffff");
            string path = Path.Combine(folder, baseName + ".xml");
            for (int number = 2; File.Exists(path); number++)
                path = Path.Combine(folder, baseName + "-" + number + ".xml");
            byte[] payload = SerializeData(W1703DataSeparation.Merge(data, data));
            WriteVerified(path, payload, false);
            DeserializeData(File.ReadAllBytes(path));
            return path;
        }

        /// <summary>
        /// Writes a full backup: a W6100FullBackupEnvelope holding the serialized data as Base64
        /// with its SHA-256. The file is written beside the target, read back and verified before
        /// it replaces the target. Returns the SHA-256 of the backup file (lowercase hex), the
        /// value sha256sum prints for it.
        /// </summary>
        public static string SaveVerifiedFullBackup(AppData data, string path)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Das Sicherungsziel fehlt.", "path");
            byte[] payload = SerializeData(W1703DataSeparation.Merge(data, data));
            W6100FullBackupEnvelope envelope = new W6100FullBackupEnvelope
            {
                Contract = FullBackupContract,
                ProductVersion = W1703EditionConfig.InternalVersion,
                CreatedUtc = DateTime.UtcNow,
                PayloadSha256 = Sha256Hex(payload),
                PayloadBase64 = Convert.ToBase64String(payload)
            };
            byte[] file;
            using (MemoryStream stream = new MemoryStream())
            {
                EnvelopeSerializer.Serialize(stream, envelope);
                file = stream.ToArray();
            }
            WriteVerified(path, file, true);
            AppData check;
            string error;
            if (!TryLoadVerifiedFullBackup(path, out check, out error))
                throw new InvalidDataException("Die geschriebene Vollsicherung ist nicht lesbar: " + error);
            return Sha256Hex(file);
        }

        /// <summary>
        /// Loads a full backup. An envelope is accepted only with the known contract and a payload
        /// whose SHA-256 matches the recorded one; a plain AppData XML file (a merged snapshot) is
        /// accepted when it loads. On success the last argument names the format found, on
        /// failure it holds the reason and the data are null.
        /// </summary>
        public static bool TryLoadVerifiedFullBackup(string path, out AppData data, out string error)
        {
            data = null;
            error = "";
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    error = "Die Sicherungsdatei fehlt: " + path;
                    return false;
                }
                byte[] bytes = File.ReadAllBytes(path);
                string root = RootElementName(bytes);
                if (string.Equals(root, FullBackupRoot, StringComparison.Ordinal))
                {
                    W6100FullBackupEnvelope envelope;
                    using (XmlReader reader = CreateReader(bytes))
                        envelope = (W6100FullBackupEnvelope)EnvelopeSerializer.Deserialize(reader);
                    if (envelope == null || !string.Equals(envelope.Contract, FullBackupContract, StringComparison.Ordinal))
                    {
                        error = "Die Vollsicherung hat ein unbekanntes Format: " + (envelope == null ? "" : envelope.Contract);
                        return false;
                    }
                    byte[] payload = Convert.FromBase64String(envelope.PayloadBase64 ?? "");
                    if (payload.Length == 0 || !string.Equals(Sha256Hex(payload), (envelope.PayloadSha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        error = "Die SHA-256-Prüfsumme der Vollsicherung stimmt nicht mit ihrem Inhalt überein. Die Datei wurde verändert oder ist beschädigt.";
                        return false;
                    }
                    data = DeserializeData(payload);
                    error = "MILELOR-Vollsicherung (SHA-256 geprüft)";
                    return true;
                }
                if (string.Equals(root, "AppData", StringComparison.Ordinal))
                {
                    data = DeserializeData(bytes);
                    error = "MILELOR-Gesamtdatenstand (XML)";
                    return true;
                }
                error = "Die Datei ist keine MILELOR-Sicherung.";
                return false;
            }
            catch (Exception ex)
            {
                data = null;
                error = ex.Message;
                return false;
            }
        }

        private static byte[] SerializeData(AppData data)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                DataSerializer.Serialize(stream, data);
                return stream.ToArray();
            }
        }

        private static AppData DeserializeData(byte[] bytes)
        {
            AppData data;
            using (XmlReader reader = CreateReader(bytes))
                data = (AppData)DataSerializer.Deserialize(reader);
            if (data == null) throw new InvalidDataException("Die Datei enthält keinen Datenbestand.");
            return data;
        }

        private static XmlReader CreateReader(byte[] bytes)
        {
            return XmlReader.Create(new MemoryStream(bytes, false), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CloseInput = true });
        }

        private static string RootElementName(byte[] bytes)
        {
            using (XmlReader reader = CreateReader(bytes))
            {
                reader.MoveToContent();
                return reader.NodeType == XmlNodeType.Element ? reader.LocalName : "";
            }
        }

        /// <summary>
        /// Writes the bytes to a temporary file beside the target, compares the file with them,
        /// then moves it into place. With overwrite false an existing target is an error.
        /// </summary>
        private static void WriteVerified(string path, byte[] bytes, bool overwrite)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            string temp = path + ".pruefung.tmp";
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (!string.Equals(Sha256File(temp), Sha256Hex(bytes), StringComparison.Ordinal))
                    throw new InvalidDataException("Die geschriebene Sicherung stimmt nicht mit dem Datenstand überein: " + path);
                if (File.Exists(path))
                {
                    if (!overwrite) throw new IOException("Die Sicherungsdatei besteht bereits: " + path);
                    File.Delete(path);
                }
                File.Move(temp, path);
                if (!string.Equals(Sha256File(path), Sha256Hex(bytes), StringComparison.Ordinal))
                    throw new InvalidDataException("Die abschließende Prüfung der Sicherungsdatei ist fehlgeschlagen: " + path);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// The pair record lists the SHA-256 of both files in the layout of sha256sum, competition
        /// file first.
        /// </summary>
        private static string PairRecordPath(string competitionFile)
        {
            return competitionFile + PairSuffix;
        }

        private static string[] ReadPairRecord(string competitionFile)
        {
            string recordPath = PairRecordPath(competitionFile);
            if (!File.Exists(recordPath)) return null;
            string[] lines = File.ReadAllLines(recordPath, Encoding.ASCII);
            if (lines.Length < 2) throw new InvalidDataException("Der Paarnachweis der BW-Datendateien ist unvollständig: " + recordPath);
            return new[] { FirstToken(lines[0]), FirstToken(lines[1]) };
        }

        private static void WritePairRecord(string competitionFile, string sharedFile)
        {
            string recordPath = PairRecordPath(competitionFile);
            string text = Sha256File(competitionFile) + "  " + Path.GetFileName(competitionFile) + "\r\n" +
                          Sha256File(sharedFile) + "  " + Path.GetFileName(sharedFile) + "\r\n";
            string temp = recordPath + ".tmp";
            File.WriteAllText(temp, text, Encoding.ASCII);
            if (File.Exists(recordPath))
                File.Replace(temp, recordPath, recordPath + ".bak", true);
            else
                File.Move(temp, recordPath);
        }

        /// <summary>
        /// Returns the file itself or its .bak copy, whichever has the recorded hash, or null.
        /// </summary>
        private static string FindRecordedGeneration(string path, string recordedHash)
        {
            if (string.Equals(Sha256File(path), recordedHash, StringComparison.OrdinalIgnoreCase)) return path;
            string backup = path + ".bak";
            if (File.Exists(backup) && string.Equals(Sha256File(backup), recordedHash, StringComparison.OrdinalIgnoreCase)) return backup;
            return null;
        }

        private static string FirstToken(string line)
        {
            string trimmed = (line ?? "").Trim();
            int space = trimmed.IndexOf(' ');
            return space < 0 ? trimmed : trimmed.Substring(0, space);
        }

        private static string Sha256File(string path)
        {
            return W1703DataSeparation.Sha256File(path);
        }

        private static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
