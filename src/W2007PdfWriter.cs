using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// Writes the invitation and reminder letters of area 8 as PDF (A4, Helvetica with
    /// WinAnsiEncoding, so German umlauts, ß, € and typographic quotes are kept). The letter
    /// carries the host's logo at the top right when one is given, the key data of the campaign
    /// and the text personalized for the recipient club. Text encoding and the file write are
    /// those of W1101ReportWriter; characters outside WinAnsi print as "?".
    /// </summary>
    internal static class W2007PdfWriter
    {
        private const float PageWidth = 595.28f, PageHeight = 841.89f, Margin = 56f, BodySize = 10.5f;

        public static void WriteInvitation(string path, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, Image stamp)
        {
            if (campaign == null) throw new ArgumentNullException("campaign");
            string text = MainForm.FillW2007Placeholders(campaign.InvitationText, campaign, recipient);
            Write(path, "Einladung", campaign, recipient, stamp, text);
        }

        public static void WriteReminder(string path, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, Image stamp)
        {
            if (campaign == null) throw new ArgumentNullException("campaign");
            string text = "Sehr geehrte Damen und Herren des Vereins " + (recipient == null ? "" : recipient.ClubName) + ",\r\n\r\n"
                + "zu unserer Einladung zum Wettkampf „" + campaign.CompetitionName + "“ am " + campaign.CompetitionDate.ToString("dd.MM.yyyy") + " liegt uns noch keine Rückmeldung vor. "
                + "Bitte beachten Sie den Meldeschluss " + campaign.Deadline.ToString("dd.MM.yyyy") + ". Wir freuen uns auf Ihre Meldung.\r\n\r\n"
                + "Mit sportlichen Grüßen\r\n" + (string.IsNullOrWhiteSpace(campaign.ContactPerson) ? "" : campaign.ContactPerson + "\r\n") + campaign.HostClub;
            Write(path, "Erinnerung", campaign, recipient, stamp, text);
        }

        private static void Write(string path, string kind, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, Image stamp, string text)
        {
            Letter letter = new Letter();
            byte[] jpeg = null; int imageWidth = 0, imageHeight = 0;
            if (stamp != null) jpeg = ToJpeg(stamp, out imageWidth, out imageHeight);
            float top = PageHeight - Margin;
            if (jpeg != null)
            {
                // The logo fits into 120 x 80 pt at the top right and keeps its aspect ratio.
                float scale = Math.Min(120f / imageWidth, 80f / imageHeight);
                float w = imageWidth * scale, h = imageHeight * scale;
                letter.Image(PageWidth - Margin - w, top - h, w, h);
            }
            letter.Line(campaign.HostClub ?? "", true, 11f, top - 11f);
            letter.Y = top - 34f;
            letter.Paragraph(kind + ": " + (campaign.CompetitionName ?? ""), true, 17f, jpeg == null ? PageWidth - 2 * Margin : PageWidth - 2 * Margin - 130f);
            letter.Y -= 8f;
            letter.Paragraph("An: " + (recipient == null ? "" : recipient.ClubName ?? ""), true, 11f, PageWidth - 2 * Margin);
            letter.Paragraph("Datum: " + DateTime.Today.ToString("dd.MM.yyyy"), false, BodySize, PageWidth - 2 * Margin);
            if (letter.Y > top - 100f) letter.Y = top - 100f;
            letter.Y -= 12f;
            foreach (KeyValuePair<string, string> item in KeyData(campaign))
                letter.LabelledParagraph(item.Key, item.Value);
            letter.Y -= 14f;
            foreach (string paragraph in (text ?? "").Replace("\r\n", "\n").Split('\n'))
                letter.Paragraph(paragraph, false, BodySize, PageWidth - 2 * Margin);
            letter.Save(path, kind + " " + (campaign.CompetitionName ?? "") + " – " + (recipient == null ? "" : recipient.ClubName ?? ""), jpeg, imageWidth, imageHeight);
        }

        private static IEnumerable<KeyValuePair<string, string>> KeyData(InvitationCampaignRecord c)
        {
            List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Wettkampf", c.CompetitionName),
                new KeyValuePair<string, string>("Datum", c.CompetitionDate == DateTime.MinValue ? "" : c.CompetitionDate.ToString("dd.MM.yyyy")),
                new KeyValuePair<string, string>("Beginn", c.StartTime),
                new KeyValuePair<string, string>("Meldeschluss", c.Deadline == DateTime.MinValue ? "" : c.Deadline.ToString("dd.MM.yyyy")),
                new KeyValuePair<string, string>("Austragungsort", c.Venue),
                new KeyValuePair<string, string>("Adresse", c.Address),
                new KeyValuePair<string, string>("Disziplinen", c.Disciplines),
                new KeyValuePair<string, string>("Startgeld", c.EntryFee),
                new KeyValuePair<string, string>("Zahlungsangaben", c.PaymentDetails),
                new KeyValuePair<string, string>("Ansprechpartner", c.ContactPerson),
                new KeyValuePair<string, string>("Antwort-E-Mail", c.ReplyEmail),
                new KeyValuePair<string, string>("Hinweise", c.Notes)
            };
            return items.Where(x => !string.IsNullOrWhiteSpace(x.Value));
        }

        /// <summary>
        /// Puts the logo on white (JPEG has no transparency) and limits it to 600 pixels.
        /// </summary>
        private static byte[] ToJpeg(Image stamp, out int width, out int height)
        {
            float scale = Math.Min(1f, 600f / Math.Max(stamp.Width, stamp.Height));
            width = Math.Max(1, (int)Math.Round(stamp.Width * scale));
            height = Math.Max(1, (int)Math.Round(stamp.Height * scale));
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (MemoryStream stream = new MemoryStream())
            {
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(stamp, 0, 0, width, height);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Lays out text lines top-down over as many A4 pages as needed and writes the PDF
        /// objects by hand: catalog, pages, two standard fonts, the optional image, one content
        /// stream per page and the cross-reference table.
        /// </summary>
        private sealed class Letter
        {
            private readonly List<MemoryStream> pages = new List<MemoryStream> { new MemoryStream() };
            internal float Y = PageHeight - Margin;

            private void Add(params byte[][] parts)
            {
                foreach (byte[] part in parts) pages[pages.Count - 1].Write(part, 0, part.Length);
            }

            private void Text(string text, bool bold, float size, float x, float y)
            {
                Add(Ascii("BT /" + (bold ? "F2 " : "F1 ") + N(size) + " Tf " + N(x) + " " + N(y) + " Td "), W1101ReportWriter.PdfString(text ?? ""), Ascii(" Tj ET\n"));
            }

            internal void Image(float x, float y, float w, float h)
            {
                Add(Ascii("q " + N(w) + " 0 0 " + N(h) + " " + N(x) + " " + N(y) + " cm /Im1 Do Q\n"));
            }

            internal void Line(string text, bool bold, float size, float y)
            {
                Text(text, bold, size, Margin, y);
            }

            private void NextLine(float height)
            {
                if (Y - height < Margin)
                {
                    pages.Add(new MemoryStream());
                    Y = PageHeight - Margin;
                }
                Y -= height;
            }

            /// <summary>
            /// Wraps at spaces to the given width; an empty paragraph leaves a blank line.
            /// </summary>
            internal void Paragraph(string text, bool bold, float size, float width)
            {
                foreach (string line in Wrap(text ?? "", bold, size, width))
                {
                    NextLine(size * 1.35f);
                    Line(line, bold, size, Y);
                }
            }

            internal void LabelledParagraph(string label, string value)
            {
                const float labelWidth = 120f;
                bool first = true;
                foreach (string part in value.Replace("\r\n", "\n").Split('\n'))
                    foreach (string line in Wrap(part, false, BodySize, PageWidth - 2 * Margin - labelWidth))
                    {
                        NextLine(BodySize * 1.35f);
                        if (first) Line(label + ":", true, BodySize, Y);
                        first = false;
                        Text(line, false, BodySize, Margin + labelWidth, Y);
                    }
            }

            internal void Save(string path, string title, byte[] jpeg, int imageWidth, int imageHeight)
            {
                List<byte[]> objects = new List<byte[]>();
                int fontRegular = 3, fontBold = 4, image = 5, firstPage = jpeg == null ? 5 : 6;
                int info = firstPage + pages.Count * 2;
                string kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => (firstPage + i * 2) + " 0 R").ToArray());
                objects.Add(Ascii("<< /Type /Catalog /Pages 2 0 R >>"));
                objects.Add(Ascii("<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count + " >>"));
                objects.Add(Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
                objects.Add(Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
                if (jpeg != null)
                    objects.Add(Concat(Ascii("<< /Type /XObject /Subtype /Image /Width " + imageWidth + " /Height " + imageHeight + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>\nstream\n"), jpeg, Ascii("\nendstream")));
                for (int i = 0; i < pages.Count; i++)
                {
                    string resources = "<< /Font << /F1 " + fontRegular + " 0 R /F2 " + fontBold + " 0 R >>" + (jpeg != null ? " /XObject << /Im1 " + image + " 0 R >>" : "") + " >>";
                    objects.Add(Ascii("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(PageWidth) + " " + N(PageHeight) + "] /Resources " + resources + " /Contents " + (firstPage + i * 2 + 1) + " 0 R >>"));
                    byte[] content = Concat(pages[i].ToArray(), Ascii("BT /F1 8 Tf " + N(Margin) + " 30 Td "), W1101ReportWriter.PdfString("Seite " + (i + 1) + " von " + pages.Count), Ascii(" Tj ET\n"));
                    objects.Add(Concat(Ascii("<< /Length " + content.Length + " >>\nstream\n"), content, Ascii("\nendstream")));
                }
                objects.Add(Concat(Ascii("<< /Title "), W1101ReportWriter.PdfString(title), Ascii(" /Producer (BW) /CreationDate (D:" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ") >>")));
                string directory = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                using (MemoryStream output = new MemoryStream())
                {
                    Put(output, new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D, 0x31, 0x2E, 0x34, 0x0A, 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });
                    List<long> offsets = new List<long>();
                    for (int i = 0; i < objects.Count; i++)
                    {
                        offsets.Add(output.Position);
                        Put(output, Ascii((i + 1) + " 0 obj\n"));
                        Put(output, objects[i]);
                        Put(output, Ascii("\nendobj\n"));
                    }
                    long xref = output.Position;
                    StringBuilder table = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                    foreach (long offset in offsets) table.Append(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
                    table.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R /Info " + info + " 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                    Put(output, Ascii(table.ToString()));
                    W1101ReportWriter.WriteAtomically(path, new byte[0], output.ToArray());
                }
            }
        }

        private static IEnumerable<string> Wrap(string text, bool bold, float size, float width)
        {
            List<string> lines = new List<string>();
            string line = "";
            foreach (string word in text.Split(' '))
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                if (Width(candidate, bold, size) <= width) { line = candidate; continue; }
                if (line.Length > 0) lines.Add(line);
                line = word;
                // A single word wider than the line is cut into pieces that fit.
                while (line.Length > 1 && Width(line, bold, size) > width)
                {
                    int cut = line.Length - 1;
                    while (cut > 1 && Width(line.Substring(0, cut), bold, size) > width) cut--;
                    lines.Add(line.Substring(0, cut));
                    line = line.Substring(cut);
                }
            }
            lines.Add(line);
            return lines;
        }

        // Helvetica advance widths (1/1000 em) of the characters 32..126 from the standard AFM.
        private static readonly short[] HelveticaWidths =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584
        };

        /// <summary>
        /// Letters with accents take the width of their base letter; bold text is measured
        /// 10 % wider, which is on the safe side for Helvetica-Bold.
        /// </summary>
        private static float Width(string text, bool bold, float size)
        {
            float total = 0;
            foreach (char ch in text)
            {
                char basic = ch;
                string folded = ch.ToString().Normalize(NormalizationForm.FormD);
                if (folded.Length > 0 && folded[0] < 127) basic = folded[0];
                if (ch == 'ß') total += 611;
                else if (basic >= 32 && basic <= 126) total += HelveticaWidths[basic - 32];
                else total += 667;
            }
            return total * size / 1000f * (bold ? 1.1f : 1f);
        }

        private static string N(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static byte[] Ascii(string text) { return Encoding.ASCII.GetBytes(text); }

        private static byte[] Concat(params byte[][] parts) { return parts.SelectMany(x => x).ToArray(); }

        private static void Put(Stream stream, byte[] bytes) { stream.Write(bytes, 0, bytes.Length); }
    }
}
