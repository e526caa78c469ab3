using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// The 45-day demo period. The first start is recorded in lizenz-w1703.dat in the data folder,
    /// together with the latest run, so a clock set back is noticed. The record is protected with
    /// DPAPI for the current Windows user and kept as a main and a mirror copy: an edited copy no
    /// longer decrypts, a readable copy repairs the other, and when copies exist but none is
    /// readable the demo counts as expired. Nothing in the record can be moved to extend the demo.
    /// </summary>
    internal static class W1703LicenseManager
    {
        private const string RecordFormat = "BW-DEMO-W1703-1";
        /// <summary>
        /// Extension codes each add this many days, as the licence dialog tells the user.
        /// </summary>
        private const int ExtensionDays = 90;
        /// <summary>
        /// A clock up to ten minutes behind the latest run is tolerated, the same margin the
        /// licence files allow for the issuer's clock.
        /// </summary>
        private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);
        private static readonly object Gate = new object();

        internal static W1703LicenseStatus Evaluate(string file)
        {
            if (string.IsNullOrWhiteSpace(file)) throw new ArgumentException("Die BW-Lizenzdatei fehlt.", "file");
            lock (Gate)
            {
                DateTime now = DateTime.UtcNow;
                W1703LicenseStatus record;
                bool damaged = !TryLoad(file, out record);
                if (damaged)
                    return Status(new W1703LicenseStatus { FirstStartUtc = now, LastRunUtc = now }, now, false, true);

                bool fresh = record == null;
                if (fresh) record = new W1703LicenseStatus { FirstStartUtc = now, LastRunUtc = now };
                bool rollback = now < record.LastRunUtc - ClockTolerance || now < record.FirstStartUtc - ClockTolerance;
                bool unsaved = false;
                // The latest run only moves forward; a clock set back leaves it where it was.
                if (fresh || now > record.LastRunUtc + TimeSpan.FromMinutes(1))
                {
                    if (now > record.LastRunUtc) record.LastRunUtc = now;
                    try { Write(file, record); }
                    // A first start that cannot be recorded would start a new demo every time,
                    // so it counts as expired. A missed update of the latest run only weakens
                    // the rollback check until the next successful write.
                    catch (IOException) { unsaved = fresh; }
                    catch (UnauthorizedAccessException) { unsaved = fresh; }
                    catch (CryptographicException) { unsaved = fresh; }
                }
                return Status(record, now, rollback, unsaved);
            }
        }

        /// <summary>
        /// Returns FULL, EXT1, EXT2, USED1, USED2, ORDER or INVALID. A code counts only when the
        /// SHA-256 of the trimmed, upper-case code equals one of the edition's hashes; an empty
        /// hash matches nothing, so in this edition every code, an empty one too, is INVALID.
        /// </summary>
        internal static string ApplyCode(string file, string code)
        {
            if (string.IsNullOrWhiteSpace(file)) throw new ArgumentException("Die BW-Lizenzdatei fehlt.", "file");
            lock (Gate)
            {
                bool full = Matches(code, W1703EditionConfig.FullVersionHash);
                bool first = Matches(code, W1703EditionConfig.Extension1Hash);
                bool second = Matches(code, W1703EditionConfig.Extension2Hash);
                if (!full && !first && !second) return "INVALID";
                Evaluate(file);
                W1703LicenseStatus record;
                if (!TryLoad(file, out record) || record == null) return "INVALID";
                if (full)
                {
                    record.FullVersion = true;
                }
                else if (second)
                {
                    if (record.ExtensionsUsed >= 2) return "USED2";
                    if (record.ExtensionsUsed < 1) return "ORDER";
                    record.ExtensionsUsed = 2;
                }
                else
                {
                    if (record.ExtensionsUsed >= 1) return "USED1";
                    record.ExtensionsUsed = 1;
                }
                Write(file, record);
                return full ? "FULL" : second ? "EXT2" : "EXT1";
            }
        }

        private static bool Matches(string code, string expectedHash)
        {
            if (string.IsNullOrWhiteSpace(expectedHash) || string.IsNullOrWhiteSpace(code)) return false;
            using (SHA256 sha = SHA256.Create())
            {
                string actual = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(code.Trim().ToUpperInvariant()))).Replace("-", "");
                return string.Equals(actual, expectedHash.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        private static W1703LicenseStatus Status(W1703LicenseStatus record, DateTime now, bool rollback, bool unusable)
        {
            // Days count from the later of the clock and the latest run, so setting the clock
            // back never gives days back.
            DateTime effectiveNow = record.LastRunUtc > now ? record.LastRunUtc : now;
            DateTime expires = record.FirstStartUtc.AddDays(W1703EditionConfig.BaseDays + ExtensionDays * record.ExtensionsUsed);
            bool full = record.FullVersion || !W1703EditionConfig.TimeLimited;
            bool expired = !full && (unusable || rollback || effectiveNow >= expires);
            return new W1703LicenseStatus
            {
                FirstStartUtc = record.FirstStartUtc,
                LastRunUtc = record.LastRunUtc,
                ExpiresUtc = expires,
                ExtensionsUsed = record.ExtensionsUsed,
                FullVersion = full,
                ClockRollbackDetected = rollback,
                IsExpired = expired,
                DaysRemaining = expired ? 0 : Math.Max(0, (int)Math.Ceiling((expires - effectiveNow).TotalDays))
            };
        }

        /// <summary>
        /// False when a copy exists but none is readable. True with a null record when neither copy
        /// exists. With one readable copy the other is repaired; with two, the earlier first start,
        /// the later run and the smaller rights win.
        /// </summary>
        private static bool TryLoad(string file, out W1703LicenseStatus record)
        {
            string mirror = file + ".mirror";
            W1703LicenseStatus main, copy;
            bool mainReadable = TryRead(file, out main);
            bool mirrorReadable = TryRead(mirror, out copy);
            record = null;
            if (!mainReadable && !mirrorReadable)
                return !File.Exists(file) && !File.Exists(mirror);
            if (mainReadable && mirrorReadable)
            {
                record = new W1703LicenseStatus
                {
                    FirstStartUtc = main.FirstStartUtc < copy.FirstStartUtc ? main.FirstStartUtc : copy.FirstStartUtc,
                    LastRunUtc = main.LastRunUtc > copy.LastRunUtc ? main.LastRunUtc : copy.LastRunUtc,
                    ExtensionsUsed = Math.Min(main.ExtensionsUsed, copy.ExtensionsUsed),
                    FullVersion = main.FullVersion && copy.FullVersion
                };
                return true;
            }
            record = mainReadable ? main : copy;
            try { Write(file, record); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return true;
        }

        private static bool TryRead(string path, out W1703LicenseStatus record)
        {
            record = null;
            try
            {
                if (!File.Exists(path) || new FileInfo(path).Length > 4096) return false;
                string text = new UTF8Encoding(false, true).GetString(
                    ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(), DataProtectionScope.CurrentUser));
                string[] lines = text.Split('\n');
                if (lines.Length != 6 || lines[0] != RecordFormat || lines[5].Length != 0) return false;
                long first, last;
                int extensions;
                if (!lines[1].StartsWith("FirstStartUtc=", StringComparison.Ordinal) ||
                    !long.TryParse(lines[1].Substring(14), NumberStyles.None, CultureInfo.InvariantCulture, out first) ||
                    !lines[2].StartsWith("LastRunUtc=", StringComparison.Ordinal) ||
                    !long.TryParse(lines[2].Substring(11), NumberStyles.None, CultureInfo.InvariantCulture, out last) ||
                    !lines[3].StartsWith("ExtensionsUsed=", StringComparison.Ordinal) ||
                    !int.TryParse(lines[3].Substring(15), NumberStyles.None, CultureInfo.InvariantCulture, out extensions) ||
                    extensions > 2 || (lines[4] != "FullVersion=0" && lines[4] != "FullVersion=1") ||
                    first > last || first > DateTime.MaxValue.Ticks || last > DateTime.MaxValue.Ticks)
                    return false;
                record = new W1703LicenseStatus
                {
                    FirstStartUtc = new DateTime(first, DateTimeKind.Utc),
                    LastRunUtc = new DateTime(last, DateTimeKind.Utc),
                    ExtensionsUsed = extensions,
                    FullVersion = lines[4] == "FullVersion=1"
                };
                return true;
            }
            catch (Exception)
            {
                record = null;
                return false;
            }
        }

        /// <summary>
        /// Writes both copies through a temporary file beside each, so a copy is either the old or
        /// the new record, never a partial one.
        /// </summary>
        private static void Write(string file, W1703LicenseStatus record)
        {
            string text = RecordFormat + "\n" +
                "FirstStartUtc=" + record.FirstStartUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "\n" +
                "LastRunUtc=" + record.LastRunUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "\n" +
                "ExtensionsUsed=" + record.ExtensionsUsed.ToString(CultureInfo.InvariantCulture) + "\n" +
                "FullVersion=" + (record.FullVersion ? "1" : "0") + "\n";
            byte[] protectedBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(text), Entropy(), DataProtectionScope.CurrentUser);
            string directory = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            foreach (string path in new[] { file, file + ".mirror" })
            {
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temporary, protectedBytes);
                    if (File.Exists(path)) File.Replace(temporary, path, null, true);
                    else File.Move(temporary, path);
                }
                finally
                {
                    try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
                }
            }
        }

        private static byte[] Entropy()
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(RecordFormat + "|" + W1703EditionConfig.CompatibilityCustomerId));
        }
    }
}
