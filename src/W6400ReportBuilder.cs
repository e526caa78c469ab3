/*
 * Builds three read-only views of an installation: a short maintenance summary, a longer
 * diagnostic text, and a status record made of rows with a plain-text form and its SHA-256. They
 * share helpers that describe the data folder and data files, count the collections of AppData and
 * summarise the operations log through W6400OperationStore.ReadEntries. Values from other
 * components go through Safe, so one failing source becomes a "nicht verfügbar" text and the rest
 * of the report is still built. ToPrintableHtml renders a status record from BuildInstalledStatus.
 * WriteVerifiedTextFile writes such text through a temporary file and checks its SHA-256 before
 * and after replacing the target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// The customer and installation status record. Rows hold a label and a value; a row with an
    /// empty value is a section heading. CompleteText is the plain-text form shown in the preview
    /// and ContentHash its SHA-256, which the printable HTML repeats.
    /// </summary>
    internal sealed class W6400StatusReport
    {
        internal string Title = "";
        internal DateTime CreatedAt;
        /// <summary>
        /// A row whose value is exactly "" is a heading; BuildInstalledStatus turns empty values of
        /// real rows into "—", so the two cannot be mixed up.
        /// </summary>
        internal List<KeyValuePair<string, string>> Rows = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// After BuildInstalledStatus, ends with a "SHA-256: " line that is not part of the hashed
        /// text.
        /// </summary>
        internal string CompleteText = "";
        /// <summary>
        /// SHA-256 of CompleteText in UTF-8 without byte order mark, taken before the hash line was
        /// added.
        /// </summary>
        internal string ContentHash = "";
    }

    /// <summary>
    /// Builds the maintenance summary, the diagnostic file and the status record from the real
    /// data folder, its files, the operations log and the loaded data. Personal data of members
    /// is never listed, only counts.
    /// </summary>
    internal static class W6400ReportBuilder
    {
        /// <summary>
        /// Short state of data folder, data files, data set and operations log, including the
        /// latest backup, for the maintenance centre.
        /// </summary>
        internal static string BuildMaintenanceSummary(string dataDirectory, string dataFile, string sharedDataFile, AppData data)
        {
            StringBuilder text = new StringBuilder();
            // Local time in a fixed day-month-year pattern; the invariant culture keeps the
            // separators the same in every language.
            Line(text, W6400Text.T("LabelTime"), DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            Line(text, W6400Text.T("LabelComputer"), Environment.MachineName);
            Line(text, W6400Text.T("LabelLicense"), Safe(() => W6320ProLicense.StatusText));
            text.AppendLine();
            // Without hashes, so building the summary does not read the data files in full.
            AppendStorage(text, dataDirectory, dataFile, sharedDataFile, false);
            text.AppendLine();
            AppendDataCounts(text, data);
            text.AppendLine();
            // Only the five most recent log entries are listed here, against 30 in the diagnostic.
            AppendOperations(text, dataDirectory, 5);
            return text.ToString();
        }

        /// <summary>
        /// The maintenance summary plus system facts, every file of the data folder and the last
        /// 30 log entries and error log lines, for support.
        /// </summary>
        internal static string BuildDiagnostic(string dataDirectory, string dataFile, string sharedDataFile, AppData data)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(W500Localization.ProgramText("MILELOR-DIAGNOSE"));
            text.AppendLine(new string('=', 60));
            // Local time and UTC side by side, so entries from other sources can be matched to
            // either.
            Line(text, W6400Text.T("LabelTime"), DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " (UTC " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ")");
            Line(text, W6400Text.T("LabelComputer"), Environment.MachineName);
            Line(text, W500Localization.ProgramText("Betriebssystem"), Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64 Bit)" : " (32 Bit)"));
            Line(text, W500Localization.ProgramText("Laufzeit"), Environment.Version.ToString() + (Environment.Is64BitProcess ? " (64-Bit-Prozess)" : " (32-Bit-Prozess)"));
            Line(text, W500Localization.ProgramText("Programm"), ProgramVersion() + " · " + AppDomain.CurrentDomain.BaseDirectory);
            Line(text, W500Localization.ProgramText("Sprache"), W500Localization.CurrentLanguageName + " / " + CultureInfo.CurrentCulture.Name);
            Line(text, W6400Text.T("LabelLicense"), Safe(() => W6320ProLicense.StatusText));
            Line(text, W6400Text.T("ConfiguredRole"), Safe(() => W6400Text.NetworkRoleText(W6100MultiUser.ConfiguredRole)));
            Line(text, W6400Text.T("ActiveRole"), Safe(() => W6400Text.NetworkRoleText(W6100MultiUser.ActiveRole)));
            text.AppendLine();
            AppendStorage(text, dataDirectory, dataFile, sharedDataFile, true);
            text.AppendLine();
            AppendDataCounts(text, data);
            text.AppendLine();
            text.AppendLine(W500Localization.ProgramText("Dateien im Datenordner:"));
            try
            {
                // Only files directly in the folder, sorted by name without regard to case; a null
                // or missing folder throws, and the message is written in place of the list.
                foreach (FileInfo file in new DirectoryInfo(dataDirectory).GetFiles().OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                    text.AppendLine("  " + file.Name + " · " + Size(file.Length) + " · " + file.LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { text.AppendLine("  " + ex.Message); }
            text.AppendLine();
            AppendOperations(text, dataDirectory, 30);
            text.AppendLine();
            text.AppendLine(W500Localization.ProgramText("Fehlerprotokoll (letzte Einträge):"));
            // The error log is looked up in the data folder by a fixed name.
            string errorLog = Path.Combine(dataDirectory ?? "", "Fehlerprotokoll.txt");
            try
            {
                if (!File.Exists(errorLog)) text.AppendLine("  " + W500Localization.ProgramText("keine Einträge"));
                else foreach (string line in File.ReadAllLines(errorLog).Reverse().Take(30).Reverse()) text.AppendLine("  " + line);
            }
            catch (Exception ex) { text.AppendLine("  " + ex.Message); }
            return text.ToString();
        }

        /// <summary>
        /// Customer, edition, licence, installation, documents, data set and latest backup as a
        /// status record for the customer's files.
        /// </summary>
        internal static W6400StatusReport BuildInstalledStatus(string dataDirectory, AppData data)
        {
            W6400StatusReport report = new W6400StatusReport { Title = W500Localization.ProgramText("MILELOR Kunden- und Installationsstatus"), CreatedAt = DateTime.Now };
            // Headings are stored with an empty value, which the text and HTML renderers check
            // for.
            Action<string> section = x => report.Rows.Add(new KeyValuePair<string, string>(x, ""));
            // Null or empty values become "—", so a real row never looks like a heading.
            Action<string, string> row = (x, y) => report.Rows.Add(new KeyValuePair<string, string>(x, string.IsNullOrEmpty(y) ? "—" : y));
            section(W500Localization.ProgramText("Kunde und Lizenz"));
            row(W500Localization.ProgramText("Kundennummer"), Safe(() => W1703EditionConfig.CustomerId));
            row(W500Localization.ProgramText("Edition"), Safe(() => W1703EditionConfig.EditionText));
            row(W6400Text.T("LabelLicense"), Safe(() => W6320ProLicense.StatusText));
            row(W6400Text.T("AllowedWorkstations"), Safe(() => W6320ProLicense.TotalWorkstations.ToString(CultureInfo.InvariantCulture)));
            section(W500Localization.ProgramText("Installation"));
            row(W6400Text.T("LabelComputer"), Environment.MachineName);
            row(W500Localization.ProgramText("Programmordner"), AppDomain.CurrentDomain.BaseDirectory);
            row(W500Localization.ProgramText("Programmversion"), ProgramVersion());
            row(W500Localization.ProgramText("Betriebssystem"), Environment.OSVersion.VersionString);
            row(W500Localization.ProgramText("Datenordner"), dataDirectory);
            row(W6400Text.T("ConfiguredRole"), Safe(() => W6400Text.NetworkRoleText(W6100MultiUser.ConfiguredRole)));
            row(W6400Text.T("DocumentRevision"), Safe(() => W6328DocumentUpdater.HasInstalledDocumentSet ? W6328DocumentUpdater.DocumentRevisionText : W6400Text.T("HelpNoDocuments")));
            section(W500Localization.ProgramText("Datenbestand"));
            // Only the numbers of records are listed, never their contents.
            foreach (KeyValuePair<string, int> count in Counts(data)) row(count.Key, count.Value.ToString(CultureInfo.InvariantCulture));
            section(W500Localization.ProgramText("Sicherung und Betriebsprotokoll"));
            // Unlike AppendOperations, this read is not wrapped in a try block, so a failure
            // reaching the log goes to the caller.
            List<W6400OperationEntry> entries = W6400OperationStore.ReadEntries(dataDirectory);
            // The backup recorded last in file order, which Append keeps as the newest.
            W6400OperationEntry backup = entries.LastOrDefault(x => x.IsBackup);
            row(W500Localization.ProgramText("Letzte Sicherung"), backup == null ? W500Localization.ProgramText("keine erfasst") : BackupText(backup));
            row(W500Localization.ProgramText("Protokolleinträge"), entries.Count.ToString(CultureInfo.InvariantCulture));
            // All on an empty list is true, so a log without entries reads as unchanged.
            row(W500Localization.ProgramText("Protokollkette"), entries.All(x => x.ChainValid) ? W500Localization.ProgramText("unverändert") : W500Localization.ProgramText("BESCHÄDIGT"));
            StringBuilder text = new StringBuilder();
            text.AppendLine(report.Title);
            text.AppendLine(W6400Text.T("LabelTime") + ": " + report.CreatedAt.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            foreach (KeyValuePair<string, string> item in report.Rows)
            {
                // Headings get a blank line before them and are upper-cased with the current
                // culture; rows are indented.
                if (item.Value == "") { text.AppendLine(); text.AppendLine(item.Key.ToUpper(CultureInfo.CurrentCulture)); }
                else text.AppendLine("  " + item.Key + ": " + item.Value);
            }
            report.CompleteText = text.ToString();
            // Hashed before the hash line is appended, so verifying means removing that final line
            // first.
            report.ContentHash = Hash(new UTF8Encoding(false).GetBytes(report.CompleteText));
            report.CompleteText += Environment.NewLine + "SHA-256: " + report.ContentHash + Environment.NewLine;
            return report;
        }

        /// <summary>
        /// A self-contained A4 HTML page of the status record for printing from the browser. All
        /// texts are HTML-encoded.
        /// </summary>
        internal static string ToPrintableHtml(W6400StatusReport report)
        {
            if (report == null) throw new ArgumentNullException("report");
            StringBuilder html = new StringBuilder();
            // The lang attribute comes from the current program language and is encoded like every
            // other text.
            html.Append("<!DOCTYPE html>\n<html lang=\"").Append(WebUtility.HtmlEncode(W500Localization.CurrentLanguage)).Append("\">\n<head>\n<meta charset=\"utf-8\">\n<title>").Append(WebUtility.HtmlEncode(report.Title)).Append("</title>\n");
            html.Append("<style>@page{size:A4;margin:18mm}body{font-family:'Segoe UI',Arial,sans-serif;font-size:10.5pt;color:#111}h1{font-size:16pt;color:#0b4ea2;margin:0 0 4mm}h2{font-size:12pt;margin:6mm 0 2mm;border-bottom:1px solid #999}table{border-collapse:collapse;width:100%}td{padding:1.2mm 2mm;vertical-align:top;border-bottom:1px solid #ddd}td.k{width:38%;color:#333}.f{margin-top:8mm;font-size:8.5pt;color:#555;word-break:break-all}</style>\n</head>\n<body>\n");
            html.Append("<h1>").Append(WebUtility.HtmlEncode(report.Title)).Append("</h1>\n<p>").Append(WebUtility.HtmlEncode(W6400Text.T("LabelTime") + ": " + report.CreatedAt.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture))).Append("</p>\n");
            // Tracks whether a table is open, so each heading closes the previous table before
            // opening its own.
            bool open = false;
            foreach (KeyValuePair<string, string> row in report.Rows)
            {
                if (row.Value == "")
                {
                    if (open) html.Append("</table>\n");
                    html.Append("<h2>").Append(WebUtility.HtmlEncode(row.Key)).Append("</h2>\n<table>\n");
                    open = true;
                    continue;
                }
                // Rows that come before any heading still get a table around them.
                if (!open) { html.Append("<table>\n"); open = true; }
                html.Append("<tr><td class=\"k\">").Append(WebUtility.HtmlEncode(row.Key)).Append("</td><td>").Append(WebUtility.HtmlEncode(row.Value)).Append("</td></tr>\n");
            }
            if (open) html.Append("</table>\n");
            // Shows the same hash as the plain text, so a printout can be checked against it.
            html.Append("<p class=\"f\">SHA-256: ").Append(WebUtility.HtmlEncode(report.ContentHash)).Append("</p>\n</body>\n</html>\n");
            return html.ToString();
        }

        /// <summary>
        /// Writes UTF-8 text (with byte order mark when byteOrderMark is set) through a temporary
        /// file, reads it back and compares the SHA-256 before the target is replaced. Returns the
        /// SHA-256 of the written file.
        /// </summary>
        internal static string WriteVerifiedTextFile(string path, string content, bool byteOrderMark)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Kein Zielpfad angegeben.", "path");
            string full = Path.GetFullPath(path);
            // With byteOrderMark the three-byte UTF-8 preamble comes first, and it is part of the
            // bytes that are hashed.
            byte[] preamble = byteOrderMark ? new UTF8Encoding(true).GetPreamble() : new byte[0];
            // The throwing encoder makes invalid text, such as an unpaired surrogate, fail here
            // before any file is touched.
            byte[] body = new UTF8Encoding(false, true).GetBytes(content ?? "");
            byte[] bytes = new byte[preamble.Length + body.Length];
            Buffer.BlockCopy(preamble, 0, bytes, 0, preamble.Length);
            Buffer.BlockCopy(body, 0, bytes, preamble.Length, body.Length);
            // The hash of the exact bytes, preamble included, that both later checks compare
            // against.
            string expected = Hash(bytes);
            string directory = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The temporary file sits next to the target, so Replace and Move stay on the same
            // volume; the GUID keeps parallel writes apart.
            string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails rather than overwrite an existing file with the same name.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // Reading the bytes back from disk checks what was actually stored, not what was
                // sent.
                if (!string.Equals(Hash(File.ReadAllBytes(temp)), expected, StringComparison.Ordinal)) throw new IOException("Die geschriebene Datei stimmt nicht mit dem Inhalt überein.");
                // File.Replace needs an existing target, so a new target is moved into place
                // instead; no backup copy is kept.
                if (File.Exists(full)) File.Replace(temp, full, null); else File.Move(temp, full);
            }
            finally
            {
                // Runs after both success and failure; after a successful Replace or Move the
                // temporary file is already gone.
                if (File.Exists(temp)) File.Delete(temp);
            }
            // A second check on the final file covers the replace step itself.
            if (!string.Equals(Hash(File.ReadAllBytes(full)), expected, StringComparison.Ordinal)) throw new IOException("Die gespeicherte Datei stimmt nicht mit dem Inhalt überein.");
            return expected;
        }

        private static void AppendStorage(StringBuilder text, string dataDirectory, string dataFile, string sharedDataFile, bool withHashes)
        {
            // A null folder is tested as "" and then reported as missing.
            Line(text, W500Localization.ProgramText("Datenordner"), dataDirectory + (Directory.Exists(dataDirectory ?? "") ? "" : " – " + W500Localization.ProgramText("FEHLT")));
            try
            {
                // Reports free space on the drive holding the folder; a null or invalid path
                // throws, and the message appears as the value.
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dataDirectory)));
                Line(text, W500Localization.ProgramText("Freier Speicher"), Size(drive.AvailableFreeSpace));
            }
            catch (Exception ex) { Line(text, W500Localization.ProgramText("Freier Speicher"), ex.Message); }
            // The local and shared data file are handled alike; a blank path is left out rather
            // than reported.
            foreach (string file in new[] { dataFile, sharedDataFile })
            {
                if (string.IsNullOrWhiteSpace(file)) continue;
                string value;
                try
                {
                    FileInfo info = new FileInfo(file);
                    // With withHashes each existing file is read in full to compute its SHA-256.
                    value = !info.Exists ? W500Localization.ProgramText("FEHLT") : Size(info.Length) + " · " + info.LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                        + (withHashes ? " · SHA-256 " + FileHash(info.FullName) : "");
                }
                catch (Exception ex) { value = ex.Message; }
                // Only the file name is used as the label; the folder is already printed above.
                Line(text, Path.GetFileName(file), value);
            }
        }

        private static void AppendDataCounts(StringBuilder text, AppData data)
        {
            text.AppendLine(W500Localization.ProgramText("Datenbestand:"));
            foreach (KeyValuePair<string, int> count in Counts(data)) text.AppendLine("  " + count.Key + ": " + count.Value.ToString(CultureInfo.InvariantCulture));
        }

        private static List<KeyValuePair<string, int>> Counts(AppData data)
        {
            // Uses the non-generic ICollection, so any list type works; a null collection counts
            // as 0.
            Func<System.Collections.ICollection, int> count = x => x == null ? 0 : x.Count;
            // The same eight labelled counts in a fixed order, all zero when data is null.
            return new List<KeyValuePair<string, int>>
            {
                new KeyValuePair<string, int>(W500Localization.ProgramText("Wettkämpfe"), data == null ? 0 : count(data.Competitions)),
                new KeyValuePair<string, int>(W500Localization.ProgramText("Mitglieder"), data == null ? 0 : count(data.Members)),
                new KeyValuePair<string, int>(W500Localization.ProgramText("Vereine"), data == null ? 0 : count(data.Clubs)),
                new KeyValuePair<string, int>(W500Localization.ProgramText("Organisationen"), data == null ? 0 : count(data.Organizations)),
                new KeyValuePair<string, int>(W500Localization.ProgramText("Freie Disziplinen"), data == null ? 0 : count(data.CustomDisciplines)),
                new KeyValuePair<string, int>(W500Localization.ProgramText("Startmeldungen"), data == null ? 0 : count(data.StartRegistrations)),
                new KeyValuePair<string, int>(W500Localization.ProgramText("BM-Datensätze"), data == null ? 0 : count(data.MobileSessions)),
                new KeyValuePair<string, int>(W500Localization.ProgramText("Importprotokolle"), data == null ? 0 : count(data.ImportLogs))
            };
        }

        private static void AppendOperations(StringBuilder text, string dataDirectory, int lastEvents)
        {
            List<W6400OperationEntry> entries;
            // If the log cannot be read, the message replaces the status line and the backup and
            // recent-entry lines are left out.
            try { entries = W6400OperationStore.ReadEntries(dataDirectory); }
            catch (Exception ex) { Line(text, W6400Text.T("LabelOperationalStatus"), ex.Message); return; }
            // An empty log shows as unchanged with the count 0.
            Line(text, W6400Text.T("LabelOperationalStatus"), entries.All(x => x.ChainValid)
                ? W500Localization.ProgramText("Betriebsprotokoll unverändert") + " (" + entries.Count.ToString(CultureInfo.InvariantCulture) + ")"
                : W500Localization.ProgramText("Betriebsprotokoll BESCHÄDIGT oder verändert"));
            W6400OperationEntry backup = entries.LastOrDefault(x => x.IsBackup);
            Line(text, W500Localization.ProgramText("Letzte Sicherung"), backup == null ? W500Localization.ProgramText("keine erfasst") : BackupText(backup));
            // Keeps the last lastEvents entries, newest first; with 12 entries and lastEvents 5,
            // Skip(7) keeps entries 8 to 12, listed from 12 down to 8.
            List<W6400OperationEntry> recent = entries.Skip(Math.Max(0, entries.Count - lastEvents)).Reverse().ToList();
            if (recent.Count == 0) return;
            text.AppendLine(W500Localization.ProgramText("Letzte Vorgänge:"));
            foreach (W6400OperationEntry entry in recent)
                text.AppendLine("  " + Local(entry.TimeUtc) + " · " + entry.Title + (string.IsNullOrEmpty(entry.Text) ? "" : ": " + entry.Text));
        }

        private static string BackupText(W6400OperationEntry backup)
        {
            // The size is the one recorded at backup time; only the file's existence is checked
            // now.
            return Local(backup.TimeUtc) + " · " + (backup.Kind == W6400OperationStore.KindAutomaticBackup ? W500Localization.ProgramText("automatisch") : W500Localization.ProgramText("manuell"))
                + " · " + backup.FilePath + " · " + Size(backup.FileSize) + (File.Exists(backup.FilePath) ? "" : " – " + W500Localization.ProgramText("Datei nicht mehr vorhanden"));
        }

        private static string Local(DateTime utc)
        {
            // DateTime.MinValue from an unreadable timestamp shows as "?"; other values are marked
            // as UTC and converted to local time.
            return utc == DateTime.MinValue ? "?" : DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static void Line(StringBuilder text, string label, string value) { text.AppendLine(label + ": " + value); }

        /// <summary>
        /// The program's version as 11.10 shows it: the visible version and the internal build id.
        /// </summary>
        private static string ProgramVersion() { return W400Edition.VersionText + " · " + W500Localization.ProgramText("Interne Build-ID: ") + W1703EditionConfig.TechnicalVersion; }

        /// <summary>
        /// A null result becomes "", and an exception becomes "nicht verfügbar" followed by its
        /// message, so one failing source does not stop the report.
        /// </summary>
        private static string Safe(Func<string> value)
        {
            try { return value() ?? ""; }
            catch (Exception ex) { return W500Localization.ProgramText("nicht verfügbar") + " (" + ex.Message + ")"; }
        }

        /// <summary>
        /// Binary units with one decimal: 1536 gives "1.5 KB", 1023 gives "1023 B", and 1048576
        /// gives "1.0 MB".
        /// </summary>
        private static string Size(long bytes)
        {
            if (bytes >= 1024L * 1024L * 1024L) return (bytes / (1024d * 1024d * 1024d)).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            if (bytes >= 1024L * 1024L) return (bytes / (1024d * 1024d)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            if (bytes >= 1024L) return (bytes / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }

        private static string FileHash(string path)
        {
            // FileShare.ReadWrite lets a file that is open elsewhere be hashed; the file is
            // streamed, not loaded into memory.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (SHA256 sha = SHA256.Create()) return W6400OperationStore.Hex(sha.ComputeHash(stream));
        }

        private static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) return W6400OperationStore.Hex(sha.ComputeHash(bytes));
        }
    }
}
