/*
 * Keeps an append-only, tab-separated operations log in a data folder. The last field of each
 * record is a SHA-256 over the previous record's chain value and the record's own eight fields.
 * RecordBackup and RecordEvent both go through Append, which takes the chain value of the last
 * record, builds the new record and appends it with a flush to disk. ReadEntries walks the file
 * again, recomputes every chain value and marks each entry from the first mismatch or malformed
 * line onward as invalid. EnsureInstalled creates the folder and header, checks write access and
 * rejects a log whose chain no longer verifies, and the static lock Gate serialises reads and
 * appends within the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// One line of the operations log: a backup (automatic or manual) or another maintenance
    /// event.
    /// </summary>
    internal sealed class W6400OperationEntry
    {
        /// <summary>
        /// Built by Append as "S-" or "E-", the UTC time as yyyyMMdd-HHmmss and the first 8 GUID
        /// characters in upper case; empty for a malformed line.
        /// </summary>
        internal string Id;
        /// <summary>
        /// DateTime.MinValue when the stored timestamp does not parse; the chain check uses the raw
        /// text, so this does not affect ChainValid.
        /// </summary>
        internal DateTime TimeUtc;
        internal string Kind;
        internal string Title;
        /// <summary>
        /// For a line without exactly nine fields, this holds the whole raw line.
        /// </summary>
        internal string Text;
        internal string FilePath;
        internal string FileHash;
        internal long FileSize;
        /// <summary>
        /// Once false for one entry, it stays false for every later entry in the same read.
        /// </summary>
        internal bool ChainValid;

        /// <summary>
        /// Ordinal comparison with the two backup kinds, so events and malformed lines (Kind "")
        /// never count as backups.
        /// </summary>
        internal bool IsBackup { get { return Kind == W6400OperationStore.KindAutomaticBackup || Kind == W6400OperationStore.KindManualBackup; } }
    }

    /// <summary>
    /// Append-only operations log in the data folder. Every line carries the SHA-256 of the
    /// previous line's chain value and its own content, so a changed or removed line breaks the
    /// chain from that point on. The maintenance summary, diagnostics and status record read it.
    /// </summary>
    internal static class W6400OperationStore
    {
        internal const string FileName = "MILELOR-BETRIEBSPROTOKOLL.log";
        internal const string Header = "# MILELOR-BETRIEBSPROTOKOLL-1";
        internal const string KindAutomaticBackup = "SICHERUNG-AUTOMATISCH";
        internal const string KindManualBackup = "SICHERUNG-MANUELL";
        internal const string KindEvent = "EREIGNIS";
        /// <summary>
        /// A lock only orders threads of this process; other processes are held off only by the
        /// FileShare flags of each open.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// A null directory becomes "", which gives the bare file name relative to the current
        /// directory.
        /// </summary>
        internal static string LogPath(string dataDirectory) { return Path.Combine(dataDirectory ?? "", FileName); }

        /// <summary>
        /// Creates the data folder and the log with its header when missing and checks that the
        /// log can be read and appended to. Returns false with a warning otherwise.
        /// </summary>
        internal static bool EnsureInstalled(string dataDirectory, out string warning)
        {
            warning = "";
            try
            {
                if (string.IsNullOrWhiteSpace(dataDirectory)) throw new InvalidOperationException("Der Datenordner fehlt.");
                lock (Gate)
                {
                    Directory.CreateDirectory(dataDirectory);
                    string path = LogPath(dataDirectory);
                    // The header is written without a byte order mark and ends in "\n", like the
                    // records Append writes.
                    if (!File.Exists(path)) File.WriteAllText(path, Header + "\n", new UTF8Encoding(false));
                    // Opening for ReadWrite and closing at once tests write access without
                    // changing the file; a read-only file or another writer makes it throw, which
                    // ends in the catch below.
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) { }
                    // ReadEntries takes Gate again on this thread, which is allowed because C#
                    // locks are reentrant.
                    List<W6400OperationEntry> entries = ReadEntries(dataDirectory);
                    // The folder and file are left in place; only the result reports the broken
                    // chain.
                    if (entries.Any(x => !x.ChainValid)) { warning = "Das Betriebsprotokoll ist beschädigt oder wurde verändert: " + path; return false; }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including the missing-folder check above, is returned as the
                // exception message.
                warning = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Records a backup file with its size and SHA-256. On success id is the new entry's id,
        /// otherwise it holds the reason the entry could not be written.
        /// </summary>
        internal static bool RecordBackup(string dataDirectory, bool automatic, string backupPath, out string id)
        {
            try
            {
                // Thrown here so the catch below turns a missing file into an error text in id.
                if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath)) throw new FileNotFoundException("Die Sicherungsdatei wurde nicht gefunden.", backupPath ?? "");
                string full = Path.GetFullPath(backupPath);
                string hash; long size;
                // The size is read from the same open stream that is hashed, so both describe the
                // same file.
                using (FileStream stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha = SHA256.Create())
                {
                    size = stream.Length;
                    hash = Hex(sha.ComputeHash(stream));
                }
                // The title depends on the backup kind, the text is the bare file name, and the
                // full path, hash and size fill the file fields.
                id = Append(dataDirectory, automatic ? KindAutomaticBackup : KindManualBackup, automatic ? "Automatische Sicherung" : "Sicherung", Path.GetFileName(full), full, hash, size);
                return true;
            }
            catch (Exception ex)
            {
                // On failure id carries the exception message instead of an entry id.
                id = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Records a maintenance event with title and text. Returns false with the reason in error
        /// when the log cannot be written.
        /// </summary>
        internal static bool RecordEvent(string dataDirectory, string title, string text, out string error)
        {
            error = "";
            try
            {
                // A title of only whitespace is rejected; a null text is stored as "".
                if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("Der Ereignistitel fehlt.", "title");
                // Events have no file, so their path and hash fields are empty and the size field
                // reads "0".
                Append(dataDirectory, KindEvent, title, text ?? "", "", "", 0);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads all entries in file order. ChainValid is false from the first line whose chain
        /// value does not match the recomputed one. A missing log gives an empty list.
        /// </summary>
        internal static List<W6400OperationEntry> ReadEntries(string dataDirectory)
        {
            List<W6400OperationEntry> result = new List<W6400OperationEntry>();
            string path = LogPath(dataDirectory);
            lock (Gate)
            {
                if (!File.Exists(path)) return result;
                // Starts as "", matching what Append uses as the previous value when the log has
                // no records yet.
                string previous = "";
                bool valid = true;
                foreach (string line in ReadLines(path))
                {
                    // Blank and "#" lines, such as the header, are skipped and take no part in the
                    // chain.
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    string[] parts = line.Split('\t');
                    W6400OperationEntry entry = new W6400OperationEntry();
                    // Escaping keeps tabs out of the content fields, so a well-formed record
                    // always splits into exactly nine parts.
                    if (parts.Length == 9)
                    {
                        DateTime time; long size;
                        entry.Id = parts[0];
                        entry.TimeUtc = DateTime.TryParseExact(parts[1], "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time) ? time : DateTime.MinValue;
                        entry.Kind = parts[2]; entry.Title = Unescape(parts[3]); entry.Text = Unescape(parts[4]); entry.FilePath = Unescape(parts[5]); entry.FileHash = parts[6];
                        entry.FileSize = long.TryParse(parts[7], NumberStyles.None, CultureInfo.InvariantCulture, out size) ? size : 0;
                        // Joining the raw first eight fields with tabs rebuilds the exact content
                        // string that Append hashed.
                        string expected = Chain(previous, string.Join("\t", parts, 0, 8));
                        // Combined with AND, so after the first mismatch every later entry is
                        // invalid even if its own link matches.
                        valid = valid && string.Equals(expected, parts[8], StringComparison.Ordinal);
                        // The stored value, not the recomputed one, feeds the next link, so each
                        // line is checked against what is written above it.
                        previous = parts[8];
                    }
                    else
                    {
                        // A line with a field count other than nine still becomes an entry, with
                        // the raw text kept and the chain marked broken from here on.
                        entry.Id = ""; entry.Kind = ""; entry.Title = ""; entry.Text = line; entry.FilePath = ""; entry.FileHash = "";
                        valid = false;
                    }
                    entry.ChainValid = valid;
                    result.Add(entry);
                }
            }
            return result;
        }

        /// <summary>
        /// Collects all lines before returning, so the file handle is closed before the caller
        /// iterates. FileShare.ReadWrite lets it read while another handle is writing. The strict
        /// UTF-8 decoder throws on invalid bytes, and that exception reaches the caller of
        /// ReadEntries or Append.
        /// </summary>
        private static IEnumerable<string> ReadLines(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true)))
            {
                string line;
                List<string> lines = new List<string>();
                while ((line = reader.ReadLine()) != null) lines.Add(line);
                return lines;
            }
        }

        private static string Append(string dataDirectory, string kind, string title, string text, string filePath, string fileHash, long fileSize)
        {
            // Checked before the lock, so a missing folder never touches the file system.
            if (string.IsNullOrWhiteSpace(dataDirectory)) throw new InvalidOperationException("Der Datenordner fehlt.");
            lock (Gate)
            {
                Directory.CreateDirectory(dataDirectory);
                string path = LogPath(dataDirectory);
                string previous = "";
                if (File.Exists(path))
                {
                    // Only the last non-blank, non-comment line matters, because its final field
                    // is the previous chain value.
                    string last = ReadLines(path).LastOrDefault(x => x.Length > 0 && !x.StartsWith("#", StringComparison.Ordinal));
                    // LastIndexOf returns -1 when the line has no tab, so the whole line is then
                    // used as the previous value.
                    if (last != null) previous = last.Substring(last.LastIndexOf('\t') + 1);
                }
                DateTime now = DateTime.UtcNow;
                string id = (kind == KindEvent ? "E-" : "S-") + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                // The timestamp uses the same pattern that ReadEntries parses, with milliseconds
                // and a "Z"; title, text and path are escaped so they cannot add tabs or line
                // breaks.
                string content = string.Join("\t", new[] { id, now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture), kind, Escape(title), Escape(text), Escape(filePath), fileHash ?? "", fileSize.ToString(CultureInfo.InvariantCulture) });
                // Example: for the first record previous is "", so the chain value is the SHA-256
                // of "\n" followed by the content.
                string line = content + "\t" + Chain(previous, content) + "\n";
                // The header is prepended only when the file does not exist, so Append can create
                // the log without EnsureInstalled.
                byte[] bytes = new UTF8Encoding(false).GetBytes((File.Exists(path) ? "" : Header + "\n") + line);
                using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the record to disk before the id is returned.
                    stream.Flush(true);
                }
                return id;
            }
        }

        private static string Chain(string previous, string content)
        {
            // Gives 64 lowercase hex characters; the newline keeps the previous value and the
            // content apart.
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes((previous ?? "") + "\n" + content)));
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 becomes 64 characters; the
        /// report builder uses it as well.
        /// </summary>
        internal static string Hex(byte[] bytes) { return string.Concat(bytes.Select(x => x.ToString("x2", CultureInfo.InvariantCulture))); }

        private static string Escape(string value)
        {
            // Backslashes are doubled first so the escapes added afterwards are not doubled again;
            // for example a tab becomes backslash plus "t".
            return (value ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Reverses Escape: a backslash followed by t, r or n gives the control character, a
        /// backslash before any other character gives that character, and a single backslash at the
        /// end is kept as it is.
        /// </summary>
        private static string Unescape(string value)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != '\\' || i + 1 >= value.Length) { builder.Append(value[i]); continue; }
                char next = value[++i];
                builder.Append(next == 't' ? '\t' : next == 'r' ? '\r' : next == 'n' ? '\n' : next);
            }
            return builder.ToString();
        }
    }
}
