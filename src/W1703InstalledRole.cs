using System;
using System.IO;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// The role this installation started with, read once from the marker that W1101RoleSetup
    /// writes. Without a marker the installation is the main workstation BW1; the marker
    /// "FORMAT=FENRIDOR-BW-ROLLE-1\nROLLE=BW2\n" makes it the additional workstation BW2. A role
    /// change written during a run takes effect at the next start.
    /// </summary>
    internal static class W1703InstalledRole
    {
        private const string MarkerFormat = "FORMAT=FENRIDOR-BW-ROLLE-1";
        private static readonly Lazy<string> Role = new Lazy<string>(ReadRole);

        internal static bool IsW1 { get { return Role.Value == "BW1"; } }
        internal static bool IsW2 { get { return Role.Value == "BW2"; } }

        /// <summary>
        /// "BW1" or "BW2"; an unreadable marker gives "?" and neither role.
        /// </summary>
        internal static string FolderName { get { return Role.Value; } }

        /// <summary>
        /// Looks in the places W1101RoleSetup checks: ProductRoot\ROLLE, the program folder and its
        /// ROLLE subfolder. Two markers that disagree, or a marker that is not exactly the known
        /// format, give no role at all, so neither the server nor the client functions start.
        /// </summary>
        private static string ReadRole()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string found = null;
            foreach (string path in new[] { Path.Combine(W1101Installation.ProductRoot, "ROLLE", "BW-ROLLE.ini"),
                Path.Combine(baseDirectory, "BW-ROLLE.ini"), Path.Combine(baseDirectory, "ROLLE", "BW-ROLLE.ini") })
            {
                if (!File.Exists(path)) continue;
                string role;
                try
                {
                    FileInfo info = new FileInfo(path);
                    if (info.Length > 4096 || (info.Attributes & FileAttributes.ReparsePoint) != 0) return "?";
                    role = ParseMarker(new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)));
                }
                catch (Exception)
                {
                    return "?";
                }
                if (found != null && found != role) return "?";
                found = role;
            }
            return found ?? "BW1";
        }

        private static string ParseMarker(string text)
        {
            string[] lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            if (lines.Length != 2 || lines[0] != MarkerFormat) return "?";
            if (lines[1] == "ROLLE=BW2") return "BW2";
            if (lines[1] == "ROLLE=BW1") return "BW1";
            return "?";
        }
    }
}
