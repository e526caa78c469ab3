using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// Local usage counts per function (for example "Dashboard:BW:results"), kept in
    /// nutzung-w1703.txt in the data folder as "key=count" lines. Nothing leaves the computer.
    /// Record only counts in memory; Flush adds the counts to the file when the dashboard closes.
    /// </summary>
    internal static class W1703UsageStatistics
    {
        private const string FileName = "nutzung-w1703.txt";
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Dictionary<string, long>> pending =
            new Dictionary<string, Dictionary<string, long>>(StringComparer.Ordinal);

        internal static void Record(string dataSubfolder, string key)
        {
            if (string.IsNullOrWhiteSpace(dataSubfolder) || string.IsNullOrWhiteSpace(key)) return;
            // Line breaks and '=' would break the file's line format.
            string clean = key.Trim().Replace('\r', ' ').Replace('\n', ' ').Replace('=', ':');
            lock (Gate)
            {
                Dictionary<string, long> counts;
                if (!pending.TryGetValue(dataSubfolder, out counts))
                    pending[dataSubfolder] = counts = new Dictionary<string, long>(StringComparer.Ordinal);
                long count;
                counts.TryGetValue(clean, out count);
                counts[clean] = count + 1;
            }
        }

        /// <summary>
        /// Runs while the dashboard closes, so a folder that cannot be written must not stop the
        /// close: the counts of that folder are kept in memory for the next Flush instead.
        /// </summary>
        internal static void Flush()
        {
            lock (Gate)
            {
                foreach (string subfolder in new List<string>(pending.Keys))
                {
                    try
                    {
                        string path = Path.Combine(W1703DataSeparation.DataRoot(subfolder), FileName);
                        SortedDictionary<string, long> totals = new SortedDictionary<string, long>(StringComparer.Ordinal);
                        if (File.Exists(path))
                        {
                            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                            {
                                int separator = line.LastIndexOf('=');
                                long value;
                                if (separator > 0 && long.TryParse(line.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out value))
                                    totals[line.Substring(0, separator)] = value;
                            }
                        }
                        foreach (KeyValuePair<string, long> item in pending[subfolder])
                        {
                            long value;
                            totals.TryGetValue(item.Key, out value);
                            totals[item.Key] = value + item.Value;
                        }
                        StringBuilder text = new StringBuilder();
                        foreach (KeyValuePair<string, long> item in totals)
                            text.Append(item.Key).Append('=').Append(item.Value.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
                        string temporary = path + ".tmp";
                        File.WriteAllText(temporary, text.ToString(), new UTF8Encoding(false));
                        if (File.Exists(path)) File.Replace(temporary, path, null, true);
                        else File.Move(temporary, path);
                        pending.Remove(subfolder);
                    }
                    catch (IOException) { }
                    catch (InvalidDataException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
    }
}
