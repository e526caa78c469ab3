using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// Facts about this installation: the program's own folder, the active data subfolder and the
    /// compatibility identities that protected files were first written under.
    /// </summary>
    internal static class W1101Installation
    {
        private const string CompatibilityFileName = "BW-INSTALLATION.ini";
        private const string CompatibilityFormat = "FORMAT=BW-INSTALLATION-1";
        private static readonly object Gate = new object();
        private static Dictionary<string, string> compatibilityValues;

        /// <summary>
        /// The folder the program runs from. W1703DataSeparation validates it against the storage
        /// policy; DATEN and ROLLE\BW-ROLLE.ini lie directly below it.
        /// </summary>
        internal static string ProductRoot
        {
            get { return Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        }

        /// <summary>
        /// The active profile's data subfolder ("DATEN" in this edition). It is deliberately not
        /// taken from an activation, because the activation itself is stored in this folder.
        /// </summary>
        internal static string DataSubfolder
        {
            get { return W1703EditionConfig.BaseDataSubfolder; }
        }

        /// <summary>
        /// Returns the value recorded for key at the first start of this installation. A key not yet
        /// recorded is recorded with fallback, so an update that changes the built-in identity keeps
        /// reading the protected files written under the earlier one. When the program folder
        /// cannot be written, the fallback is used without being recorded.
        /// </summary>
        internal static string CompatibilityValue(string key, string fallback)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Der Kompatibilitätsschlüssel fehlt.", "key");
            lock (Gate)
            {
                if (compatibilityValues == null)
                    compatibilityValues = ReadCompatibilityFile(Path.Combine(ProductRoot, CompatibilityFileName));
                string value;
                if (compatibilityValues.TryGetValue(key, out value))
                    return value;
                value = W1703DataSeparation.RequireCanonicalProfileIdentifier(fallback, key);
                try
                {
                    Dictionary<string, string> updated = new Dictionary<string, string>(compatibilityValues, StringComparer.Ordinal);
                    updated[key] = value;
                    WriteCompatibilityFile(Path.Combine(ProductRoot, CompatibilityFileName), updated);
                    compatibilityValues = updated;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return value;
            }
        }

        /// <summary>
        /// A missing file gives an empty set. A file that exists must carry the format line and
        /// only canonical identifiers; otherwise it is refused rather than silently replaced.
        /// </summary>
        private static Dictionary<string, string> ReadCompatibilityFile(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(path)) return values;
            string[] lines = File.ReadAllText(path, new UTF8Encoding(false, true)).Replace("\r\n", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || !string.Equals(lines[0], CompatibilityFormat, StringComparison.Ordinal))
                throw new InvalidDataException("Die BW-Installationsdatei " + path + " besitzt kein gültiges Format.");
            for (int i = 1; i < lines.Length; i++)
            {
                int separator = lines[i].IndexOf('=');
                if (separator <= 0 || values.ContainsKey(lines[i].Substring(0, separator)))
                    throw new InvalidDataException("Die BW-Installationsdatei " + path + " enthält eine ungültige Zeile.");
                string key = lines[i].Substring(0, separator);
                values.Add(key, W1703DataSeparation.RequireCanonicalProfileIdentifier(lines[i].Substring(separator + 1), key));
            }
            return values;
        }

        private static void WriteCompatibilityFile(string path, Dictionary<string, string> values)
        {
            StringBuilder text = new StringBuilder(CompatibilityFormat + "\n");
            foreach (KeyValuePair<string, string> item in values)
                text.Append(item.Key).Append('=').Append(item.Value).Append('\n');
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, text.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporary, path, null, true);
                else File.Move(temporary, path);
            }
            finally
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            }
        }
    }
}
