using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// Hands mail to the user's own mail program. Nothing is sent: an unsent .eml draft
    /// (X-Unsent: 1) with the attachments is written into the data folder and opened; the user
    /// checks and sends it there. The flyer e-mail uses the same draft writer.
    /// </summary>
    internal static class W1800Mail
    {
        /// <summary>
        /// Folder for the drafts; null means "Versand-Entwuerfe" in the data folder.
        /// </summary>
        internal static string DraftRoot;

        /// <summary>
        /// Opens a written draft file. The default hands it to the shell, which starts the
        /// program registered for .eml files.
        /// </summary>
        internal static Func<string, bool> Launch = delegate(string file)
        {
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            return true;
        };

        /// <summary>
        /// Writes a draft to the given recipient and opens it. Returns false when the draft
        /// could not be written or no mail program could be started; missing attachments count
        /// as failure as well, since the draft would go out without them.
        /// </summary>
        public static bool OpenDraft(string to, string subject, string body, params string[] attachments)
        {
            try
            {
                string[] files = (attachments ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                if (files.Any(x => !File.Exists(x))) return false;
                string root = DraftRoot ?? W1703DataSeparation.ValidateLocalCStoragePolicy(
                    Path.Combine(W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder), "Versand-Entwuerfe"),
                    "lokale Versandentwürfe");
                Directory.CreateDirectory(root);
                // Milliseconds and a short random part keep the drafts of one run apart.
                string draftFile = Path.Combine(root, "BW-Entwurf-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".eml");
                WriteDraft(draftFile, to, subject, body, files, null);
                return Launch(draftFile);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes an unsent MIME draft: a base64 UTF-8 text part and one base64 part per
        /// attachment. attachmentNames may give the visible file names; otherwise the file names
        /// are used.
        /// </summary>
        internal static void WriteDraft(string draftFile, string to, string subject, string body, string[] attachments, string[] attachmentNames)
        {
            // The boundary starts with dashes and a random GUID. The dashes cannot occur in
            // base64 output, so the base64 body and attachment can never contain the boundary
            // line.
            string boundary = "----WDRAFT" + Guid.NewGuid().ToString("N");
            StringBuilder message = new StringBuilder();
            // X-Unsent: 1 asks mail programs that honour it to open the .eml as an editable,
            // unsent draft rather than as a received message.
            message.Append("X-Unsent: 1\r\n");
            message.Append("To: " + (to ?? "").Replace("\r", "").Replace("\n", "").Trim() + "\r\n");
            message.Append("Subject: " + EncodeHeader(subject) + "\r\n");
            message.Append("MIME-Version: 1.0\r\n");
            message.Append("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n\r\n");
            message.Append("--" + boundary + "\r\n");
            message.Append("Content-Type: text/plain; charset=utf-8\r\n");
            message.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            // The body is base64-encoded so the UTF-8 text in Cyrillic, Greek and accented
            // languages survives transport. InsertLineBreaks keeps the lines at 76 characters,
            // within the MIME line limit.
            message.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(body ?? ""), Base64FormattingOptions.InsertLineBreaks) + "\r\n");
            for (int i = 0; attachments != null && i < attachments.Length; i++)
            {
                string name = attachmentNames != null && i < attachmentNames.Length && !string.IsNullOrWhiteSpace(attachmentNames[i]) ? attachmentNames[i] : Path.GetFileName(attachments[i]);
                string type = string.Equals(Path.GetExtension(attachments[i]), ".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "application/octet-stream";
                message.Append("--" + boundary + "\r\n");
                message.Append("Content-Type: " + type + "; name=\"" + EncodeHeader(name) + "\"\r\n");
                message.Append("Content-Transfer-Encoding: base64\r\n");
                message.Append("Content-Disposition: attachment; " + (IsAscii(name) ? "filename=\"" + name + "\"" : "filename*=utf-8''" + Uri.EscapeDataString(name)) + "\r\n\r\n");
                message.Append(Convert.ToBase64String(File.ReadAllBytes(attachments[i]), Base64FormattingOptions.InsertLineBreaks) + "\r\n");
            }
            message.Append("--" + boundary + "--\r\n");
            // Writing without a BOM makes the first header start at the file's first byte.
            File.WriteAllText(draftFile, message.ToString(), new UTF8Encoding(false));
        }

        private static bool IsAscii(string text)
        {
            return (text ?? "").All(x => x >= 32 && x < 127);
        }

        /// <summary>
        /// Plain ASCII stays as it is; other text becomes RFC 2047 encoded words of at most 45
        /// UTF-8 bytes each, so no header line grows beyond the MIME limit.
        /// </summary>
        private static string EncodeHeader(string text)
        {
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ");
            if (IsAscii(text)) return text;
            StringBuilder result = new StringBuilder();
            StringBuilder chunk = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                string next = char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? text.Substring(i++, 2) : text[i].ToString();
                if (Encoding.UTF8.GetByteCount(chunk.ToString() + next) > 45)
                {
                    result.Append((result.Length > 0 ? "\r\n " : "") + "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(chunk.ToString())) + "?=");
                    chunk.Clear();
                }
                chunk.Append(next);
            }
            if (chunk.Length > 0) result.Append((result.Length > 0 ? "\r\n " : "") + "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(chunk.ToString())) + "?=");
            return result.ToString();
        }
    }
}
