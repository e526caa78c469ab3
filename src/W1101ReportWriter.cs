using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// Writes grid reports as CSV, as A4 PDF and as page bitmaps for printing. The PDF uses the
    /// standard fonts Helvetica and Helvetica-Bold with WinAnsiEncoding, so German umlauts, ß and
    /// the euro sign show in every PDF reader without embedded fonts.
    /// </summary>
    internal static class W1101ReportWriter
    {
        /// <summary>
        /// Body lines per page. Together with the title and footer this fills an A4 page at 10 pt.
        /// </summary>
        internal const int LinesPerPage = 56;
        /// <summary>
        /// Longer lines are wrapped at a space where possible, so nothing runs past the right
        /// margin in the PDF or the printout.
        /// </summary>
        internal const int MaximumLineLength = 100;

        /// <summary>
        /// Quotes a cell for semicolon-separated CSV when it contains a separator, a quote, a line
        /// break or leading/trailing spaces; quotes inside are doubled. Null becomes "".
        /// </summary>
        internal static string CsvCell(string value)
        {
            string text = value ?? "";
            bool quote = text.IndexOfAny(new[] { ';', '"', '\r', '\n', ',' }) >= 0 || (text.Length > 0 && (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[text.Length - 1])));
            return quote ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        /// <summary>
        /// Writes UTF-8 with byte order mark, so spreadsheet programs detect umlauts. The text goes
        /// to a temporary file beside the target first and replaces the target only when complete.
        /// </summary>
        internal static void WriteCsv(string path, string content)
        {
            WriteAtomically(path, new UTF8Encoding(true).GetPreamble(), new UTF8Encoding(false, true).GetBytes(content ?? ""));
        }

        /// <summary>
        /// Wraps over-long lines and splits the result into pages of LinesPerPage lines. Blank
        /// lines at the top of a page are dropped. There is always at least one page.
        /// </summary>
        internal static List<List<string>> Paginate(List<string> lines)
        {
            List<List<string>> pages = new List<List<string>>();
            List<string> page = new List<string>();
            foreach (string line in lines ?? new List<string>())
            {
                foreach (string part in Wrap((line ?? "").Replace("\t", "    ").Replace("\r", "").Split('\n')))
                {
                    if (page.Count == 0 && part.Trim().Length == 0) continue;
                    page.Add(part);
                    if (page.Count == LinesPerPage) { pages.Add(page); page = new List<string>(); }
                }
            }
            if (page.Count > 0 || pages.Count == 0) pages.Add(page);
            return pages;
        }

        private static IEnumerable<string> Wrap(string[] lines)
        {
            foreach (string line in lines)
            {
                string rest = line.TrimEnd();
                while (rest.Length > MaximumLineLength)
                {
                    int cut = rest.LastIndexOf(' ', MaximumLineLength);
                    if (cut < MaximumLineLength / 2) cut = MaximumLineLength;
                    yield return rest.Substring(0, cut).TrimEnd();
                    rest = "    " + rest.Substring(cut).TrimStart();
                }
                yield return rest;
            }
        }

        /// <summary>
        /// Writes a PDF 1.4 file with one A4 page per entry of pages: the title in bold at the top,
        /// the lines below and "Seite x von y" with the creation time at the bottom. Characters
        /// outside WinAnsi are written as '?'.
        /// </summary>
        internal static void WritePdf(string path, string title, List<List<string>> pages)
        {
            if (pages == null || pages.Count == 0) pages = new List<List<string>> { new List<string>() };
            string created = DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            string demoMarker = W6320DemoOutput.IsDemo ? W500Localization.ProgramText(W6320DemoOutput.CsvMarker) : "";
            List<byte[]> objects = new List<byte[]>();
            // Fixed object numbers: 1 catalog, 2 page tree, 3 and 4 fonts, 5 info; then for every
            // page its page object and its content stream.
            int pageCount = pages.Count;
            StringBuilder kids = new StringBuilder();
            for (int i = 0; i < pageCount; i++) kids.Append(6 + 2 * i).Append(" 0 R ");
            objects.Add(Ascii("<< /Type /Catalog /Pages 2 0 R >>"));
            objects.Add(Ascii("<< /Type /Pages /Kids [ " + kids + "] /Count " + pageCount.ToString(CultureInfo.InvariantCulture) + " >>"));
            objects.Add(Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            objects.Add(Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
            objects.Add(Concat(Ascii("<< /Title "), PdfString(title ?? ""), Ascii(" /Producer (BW) /CreationDate (D:" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ") >>")));
            for (int i = 0; i < pageCount; i++)
            {
                MemoryStream content = new MemoryStream();
                Append(content, Ascii("BT /F2 14 Tf 50 800 Td "), PdfString(title ?? ""), Ascii(" Tj ET\n"));
                Append(content, Ascii("0.5 w 50 790 m 545 790 l S\n"));
                Append(content, Ascii("BT /F1 10 Tf 12 TL 50 772 Td\n"));
                foreach (string line in pages[i] ?? new List<string>()) Append(content, PdfString(line ?? ""), Ascii(" Tj T*\n"));
                Append(content, Ascii("ET\n"));
                string footer = "Seite " + (i + 1).ToString(CultureInfo.InvariantCulture) + " von " + pageCount.ToString(CultureInfo.InvariantCulture) + "   ·   " + created + (demoMarker.Length > 0 ? "   ·   " + demoMarker : "");
                Append(content, Ascii("BT /F1 8 Tf 50 30 Td "), PdfString(footer), Ascii(" Tj ET\n"));
                byte[] stream = content.ToArray();
                objects.Add(Ascii("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (7 + 2 * i).ToString(CultureInfo.InvariantCulture) + " 0 R >>"));
                objects.Add(Concat(Ascii("<< /Length " + stream.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n"), stream, Ascii("\nendstream")));
            }
            MemoryStream file = new MemoryStream();
            // The binary comment line marks the file as binary for transfer programs.
            Append(file, Ascii("%PDF-1.4\n"), new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });
            List<long> offsets = new List<long>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(file.Position);
                Append(file, Ascii((i + 1).ToString(CultureInfo.InvariantCulture) + " 0 obj\n"), objects[i], Ascii("\nendobj\n"));
            }
            long xref = file.Position;
            StringBuilder table = new StringBuilder();
            table.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (long offset in offsets) table.Append(offset.ToString("0000000000", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            table.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R /Info 5 0 R >>\nstartxref\n").Append(xref.ToString(CultureInfo.InvariantCulture)).Append("\n%%EOF\n");
            Append(file, Ascii(table.ToString()));
            WriteAtomically(path, new byte[0], file.ToArray());
        }

        /// <summary>
        /// Draws one page as an A4 bitmap at 100 dpi (827 × 1169 pixels) for printing, with the
        /// same layout as the PDF. In the demo edition the demo watermark is drawn first.
        /// </summary>
        internal static Bitmap Render(string title, List<string> lines, int pageNumber, int pageCount)
        {
            Bitmap bitmap = new Bitmap(827, 1169);
            bitmap.SetResolution(100, 100);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font titleFont = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold, GraphicsUnit.Point))
            using (Font bodyFont = new Font(FontFamily.GenericSansSerif, 10, FontStyle.Regular, GraphicsUnit.Point))
            using (Font footerFont = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular, GraphicsUnit.Point))
            using (Pen rule = new Pen(Color.Black, 1))
            {
                graphics.Clear(Color.White);
                graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                W6320DemoOutput.DrawWatermark(graphics, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                // PDF points (1/72 inch) are converted to pixels at 100 dpi.
                float scale = 100f / 72f;
                graphics.DrawString(title ?? "", titleFont, Brushes.Black, 50 * scale, 28 * scale);
                graphics.DrawLine(rule, 50 * scale, 52 * scale, 545 * scale, 52 * scale);
                float y = 60 * scale;
                foreach (string line in lines ?? new List<string>())
                {
                    graphics.DrawString(line ?? "", bodyFont, Brushes.Black, 50 * scale, y);
                    y += 12 * scale;
                }
                graphics.DrawString("Seite " + pageNumber.ToString(CultureInfo.InvariantCulture) + " von " + pageCount.ToString(CultureInfo.InvariantCulture), footerFont, Brushes.Black, 50 * scale, 805 * scale);
            }
            return bitmap;
        }

        internal static void WriteAtomically(string path, byte[] prefix, byte[] content)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Kein Zielpfad angegeben.", "path");
            string full = Path.GetFullPath(path);
            string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(prefix, 0, prefix.Length);
                    stream.Write(content, 0, content.Length);
                    stream.Flush(true);
                }
                if (File.Exists(full)) File.Replace(temp, full, null); else File.Move(temp, full);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        private static byte[] Ascii(string text) { return Encoding.ASCII.GetBytes(text); }

        private static byte[] Concat(params byte[][] parts)
        {
            MemoryStream stream = new MemoryStream();
            Append(stream, parts);
            return stream.ToArray();
        }

        private static void Append(MemoryStream stream, params byte[][] parts)
        {
            foreach (byte[] part in parts) stream.Write(part, 0, part.Length);
        }

        /// <summary>
        /// Encodes a literal PDF string "( ... )" in WinAnsi. Backslash and parentheses are
        /// escaped; line breaks and other control characters become spaces.
        /// </summary>
        internal static byte[] PdfString(string text)
        {
            List<byte> bytes = new List<byte> { (byte)'(' };
            foreach (char c in text)
            {
                byte value = WinAnsi(c);
                if (value == (byte)'(' || value == (byte)')' || value == (byte)'\\') bytes.Add((byte)'\\');
                bytes.Add(value);
            }
            bytes.Add((byte)')');
            return bytes.ToArray();
        }

        private static readonly Dictionary<char, byte> WinAnsiExtra = new Dictionary<char, byte>
        {
            { '€', 0x80 }, { '‚', 0x82 }, { 'ƒ', 0x83 }, { '„', 0x84 }, { '…', 0x85 }, { '†', 0x86 }, { '‡', 0x87 }, { 'ˆ', 0x88 },
            { '‰', 0x89 }, { 'Š', 0x8A }, { '‹', 0x8B }, { 'Œ', 0x8C }, { 'Ž', 0x8E }, { '‘', 0x91 }, { '’', 0x92 }, { '“', 0x93 },
            { '”', 0x94 }, { '•', 0x95 }, { '–', 0x96 }, { '—', 0x97 }, { '˜', 0x98 }, { '™', 0x99 }, { 'š', 0x9A }, { '›', 0x9B },
            { 'œ', 0x9C }, { 'ž', 0x9E }, { 'Ÿ', 0x9F }
        };

        private static byte WinAnsi(char c)
        {
            if (c < 0x20) return (byte)' ';
            if (c < 0x7F || (c >= 0xA0 && c <= 0xFF)) return (byte)c;
            byte value;
            return WinAnsiExtra.TryGetValue(c, out value) ? value : (byte)'?';
        }
    }
}
