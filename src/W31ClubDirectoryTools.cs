using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// W31 Vereinsverzeichnis: defaults for directory records, the search key used by every club
    /// filter, and the club logos. A logo is kept as a processed PNG named after the record Id in
    /// the folder Logos\Vereine of the active data profile.
    /// </summary>
    internal static class W31ClubDirectoryTools
    {
        public const string UserSource = "Benutzereingabe";

        /// <summary>
        /// Replaces a null list, drops null entries and fills blank fields of every record. Only
        /// gaps are filled, so a second call changes nothing. A null argument is ignored.
        /// </summary>
        public static void EnsureDefaults(AppData data)
        {
            if (data == null) return;
            if (data.ClubDirectory == null) data.ClubDirectory = new List<ClubDirectoryRecord>();
            data.ClubDirectory.RemoveAll(x => x == null);
            foreach (ClubDirectoryRecord record in data.ClubDirectory)
            {
                if (string.IsNullOrWhiteSpace(record.Id)) record.Id = Guid.NewGuid().ToString("N");
                if (record.Name == null) record.Name = "";
                if (string.IsNullOrWhiteSpace(record.ShortName)) record.ShortName = record.Name;
                if (record.PostalCode == null) record.PostalCode = "";
                if (record.City == null) record.City = "";
                if (record.State == null) record.State = "";
                if (record.Federation == null) record.Federation = "";
                if (record.OrganizationCode == null) record.OrganizationCode = "";
                if (record.Email == null) record.Email = "";
                if (record.ContactName == null) record.ContactName = "";
                if (string.IsNullOrWhiteSpace(record.PreferredDispatch)) record.PreferredDispatch = "E-Mail";
                if (string.IsNullOrWhiteSpace(record.DataSource)) record.DataSource = UserSource;
                if (string.IsNullOrWhiteSpace(record.DataStatus)) record.DataStatus = "ungeprüft";
                if (string.IsNullOrWhiteSpace(record.SourceSystem)) record.SourceSystem = W3DataTools.DefaultSourceSystem;
                if (string.IsNullOrWhiteSpace(record.RecordStatus)) record.RecordStatus = "aktiv";
                if (record.CreatedAt == DateTime.MinValue) record.CreatedAt = record.ModifiedAt == DateTime.MinValue ? DateTime.Now : record.ModifiedAt;
                if (record.ModifiedAt == DateTime.MinValue) record.ModifiedAt = record.CreatedAt;
                if (record.Revision < 1) record.Revision = 1;
            }
        }

        /// <summary>
        /// Normalised text for searching: lower case, accents removed, ß as ss, every run of
        /// other characters as one blank. "Schützen-Gilde  Köln" gives "schutzen gilde koln", so
        /// a search for "gilde kol" finds it with Contains.
        /// </summary>
        public static string SearchKey(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            string decomposed = text.ToLowerInvariant().Replace("ß", "ss").Normalize(NormalizationForm.FormD);
            var key = new StringBuilder(decomposed.Length);
            bool blank = false;
            foreach (char c in decomposed)
            {
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsLetterOrDigit(c))
                {
                    if (blank && key.Length > 0) key.Append(' ');
                    key.Append(c);
                    blank = false;
                }
                else blank = true;
            }
            return key.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// The club's logo as an image detached from its file (the caller disposes it), or null
        /// for a null record, no logo or an unreadable file.
        /// </summary>
        public static Image ImageFromRecord(ClubDirectoryRecord record)
        {
            string path = LogoPath(record);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                using (MemoryStream stream = new MemoryStream(bytes))
                using (Image image = Image.FromStream(stream))
                    return new Bitmap(image);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Where the logo of record is kept; "" when the record has no Id or the data folder
        /// cannot be resolved.
        /// </summary>
        internal static string LogoPath(ClubDirectoryRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.Id)) return "";
            string id = record.Id.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) if (id.IndexOf(c) >= 0) return "";
            try
            {
                return Path.Combine(W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder), "Logos", "Vereine", id + ".png");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Stores the processed picture as the record's logo, replacing an earlier one.
        /// </summary>
        internal static void StoreLogo(ClubDirectoryRecord record, string sourceFile)
        {
            string target = LogoPath(record);
            if (string.IsNullOrEmpty(target)) throw new InvalidOperationException("Der Logoordner des Datenbestands ist nicht verfügbar.");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            W1810LogoTransparency.SaveProcessed(sourceFile, target, 600, 600);
        }

        /// <summary>
        /// Deletes the record's logo; true when a file was removed.
        /// </summary>
        internal static bool RemoveLogo(ClubDirectoryRecord record)
        {
            string path = LogoPath(record);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
    }
}
