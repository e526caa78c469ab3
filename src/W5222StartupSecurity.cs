/*
 * Runs before the dashboard and takes an automatic local snapshot of the competition and shared
 * database files when their content differs from the last recorded state or at least 14 days have
 * passed. A stamp file in the data root stores the UTC time, the combined SHA-256 of both files
 * and the snapshot folder. The stamp is rewritten only after the snapshot call returns, so after a
 * failed snapshot the old stamp remains and the check repeats at the next start. Any error is
 * shown as a warning instead of stopping startup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ZenneRia
{
    // W5222: before the dashboard appears, create a fixed local automatic snapshot when
    // the current databases cannot be proved to belong to an existing snapshot.  At most
    // 14 unchanged days may pass between two unconditional arrival copies.
    internal static class W5222StartupSecurity
    {
        private static readonly TimeSpan MaximumInterval = TimeSpan.FromDays(14);

        public static void Run(string dataSubfolder, IWin32Window owner)
        {
            try
            {
                // A workstation in client mode creates no local snapshot.
                if (W6100MultiUser.ClientModeSelected) return;
                string root = W1703DataSeparation.DataRoot(dataSubfolder);
                string competitionW = W1703DataSeparation.WCompetitionFile(dataSubfolder);
                string shared = W1703DataSeparation.SharedFile(dataSubfolder);
                // With neither file present there is nothing to secure.
                if (!File.Exists(competitionW) && !File.Exists(shared)) return;

                string stampFile = Path.Combine(root, "auto-backup-w1703.txt");
                DateTime last = DateTime.MinValue;
                string lastHash = "";
                if (File.Exists(stampFile))
                {
                    string[] lines = File.ReadAllLines(stampFile);
                    // A missing or unparsable time leaves last at MinValue, which makes the
                    // snapshot due.
                    if (lines.Length > 0) DateTime.TryParse(lines[0], null, DateTimeStyles.RoundtripKind, out last);
                    if (lines.Length > 1) lastHash = lines[1].Trim();
                }

                string hash = CombinedHash(new[] { competitionW, shared });
                // Hex letter case is ignored when comparing with the stored hash.
                bool changed = !string.Equals(hash, lastHash, StringComparison.OrdinalIgnoreCase);
                bool due = last == DateTime.MinValue || (DateTime.UtcNow - last) >= MaximumInterval;
                if (!changed && !due) return;   // Every change or unattended 14-day cycle is covered.

                // The folder path passes the storage policy check before the folder is created.
                string folder = W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(root, "Automatische-Sicherungen"), "automatische Startsicherung");
                Directory.CreateDirectory(folder);
                W6100DataSafety.CreateVerifiedMergedSnapshot(W6100MultiUser.LoadAuthoritativeData(), folder, "BW-AUTO-START");
                File.WriteAllLines(stampFile, new[] { DateTime.UtcNow.ToString("o"), hash, folder }, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(owner,
                    "Die fest aktivierte lokale Datensicherung konnte nicht erstellt werden.\r\n\r\n" + ex.Message + "\r\n\r\nBitte den lokalen BW-Datenordner und das Laufwerk prüfen. Die vorhandenen Sicherungen wurden nicht überschrieben.",
                    "BW - Datensicherungswarnung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Hashes each existing file, joins "name:hash|" entries in the given order and hashes that
        /// text. A file appearing or disappearing therefore also changes the result, which is
        /// upper-case hex without dashes.
        /// </summary>
        private static string CombinedHash(IEnumerable<string> files)
        {
            StringBuilder text = new StringBuilder();
            foreach (string file in files)
                if (File.Exists(file)) text.Append(Path.GetFileName(file)).Append(':').Append(Hash(file)).Append('|');
            using (SHA256 h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "");
        }

        private static string Hash(string path)
        {
            using (SHA256 h = SHA256.Create()) using (FileStream s = File.OpenRead(path))
                return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "");
        }

        /// <summary>
        /// Shows a fixed information message about the program and its startup backup rule.
        /// </summary>
        public static void ShowOwnMatter(IWin32Window owner)
        {
            W500Localization.ShowMessage(owner,
                "BW – Bogen- und Armbrust-Wettkampfmanager\r\n\r\n" +
                "BW: Vereins- und Wettkampfsoftware für Bogen und Armbrust.\r\n" +
                "BM: zugehörige Trainings-App für Android in Vorbereitung.\r\n\r\n" +
                "Automatische geprüfte Sicherung beim Programmstart – bei Datenänderungen und spätestens nach 14 Tagen. Manuelle Sicherungen bleiben zusätzlich möglich.",
                "In eigener Sache", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
