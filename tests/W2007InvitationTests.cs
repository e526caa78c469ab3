/*
 * Tests invitation campaigns run through MainForm: PDFs and mail drafts for each club, reporting
 * of bad addresses, archiving of output folders, the PDF writer and the stored templates. The
 * constructor points W1800Mail's draft folder into a temp root for this instance. It replaces the
 * Launch hook with one that only records the file, and Dispose restores both. Wizard fills
 * stand-alone WinForms controls and asks the form to build the campaign. The helpers read PDFs and
 * drafts back to check their structure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ZenneRia.Tests
{
    public class W2007InvitationTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "w2007-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> opened = new List<string>();
        private readonly Func<string, bool> originalLaunch = W1800Mail.Launch;

        public W2007InvitationTests()
        {
            W1800Mail.DraftRoot = Path.Combine(root, "Versand-Entwuerfe");
            // Each launched draft path is recorded in opened and reported as success, so tests can
            // count the drafts and read them.
            W1800Mail.Launch = file => { opened.Add(file); return true; };
        }

        public void Dispose()
        {
            W1800Mail.DraftRoot = null;
            W1800Mail.Launch = originalLaunch;
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Fills the 8.1 wizard's controls as a user would, with the first built-in template and
        /// every club of the directory ticked, and lets the form build the campaign.
        /// </summary>
        private InvitationCampaignRecord Campaign(MainForm form, AppData data, bool pdfOnly)
        {
            return Wizard(form, data, Path.Combine(root, "data"), pdfOnly, false);
        }

        /// <summary>
        /// Single() needs exactly one competition in data. The deadline picker is ticked and set 14
        /// days before the competition, and mode index 1 picks PDF while 0 picks E-Mail. The grid
        /// gets a Selected check column and five text columns before LoadW2007ClubGrid fills it,
        /// and then every row is ticked. The arguments to BuildW2007Campaign follow its parameter
        /// order, so each text box must keep its place.
        /// </summary>
        internal static InvitationCampaignRecord Wizard(MainForm form, AppData data, string dataDirectory, bool pdfOnly, bool packages)
        {
            CompetitionRecord competition = data.Competitions.Single();
            ComboBox competitionBox = new ComboBox(); competitionBox.Items.Add(competition); competitionBox.SelectedIndex = 0;
            DateTimePicker date = new DateTimePicker { Value = competition.Date };
            DateTimePicker deadline = new DateTimePicker { ShowCheckBox = true, Value = competition.Date.AddDays(-14) }; deadline.Checked = true;
            W2007InvitationTemplateRecord template = W2007CommunicationStorage.Load(dataDirectory).Templates.First();
            ComboBox mode = new ComboBox(); mode.Items.Add("E-Mail"); mode.Items.Add("PDF"); mode.SelectedIndex = pdfOnly ? 1 : 0;
            DataGridView grid = new DataGridView();
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected" });
            foreach (string column in new[] { "Club", "City", "Email", "Contact", "Preferred" }) grid.Columns.Add(column, column);
            W1800ExchangeTests.Call(form, "LoadW2007ClubGrid", grid);
            foreach (DataGridViewRow row in grid.Rows) row.Cells["Selected"].Value = true;
            Func<string, TextBox> box = text => new TextBox { Text = text };
            return (InvitationCampaignRecord)W1800ExchangeTests.Call(form, "BuildW2007Campaign", competitionBox, date, box("10:00 Uhr"), deadline, box("Sporthalle"), box("Am Sportplatz 1"), box("Recurve 70 m"), box("12 €"), box(""), box("Hans Meier"), box("info@gastgeber.example"), box(""),
                box(template.Subject), box(template.InvitationText), box(template.MailBody), mode, new CheckBox { Checked = packages }, grid);
        }

        /// <summary>
        /// Arguments come in pairs of club name and e-mail address; with an odd count,
        /// clubsAndAddresses[i + 1] reads out of range for the last name.
        /// </summary>
        internal static AppData Data(params string[] clubsAndAddresses)
        {
            AppData data = new AppData();
            data.Competitions.Add(new CompetitionRecord { Name = "Hallenpokal", Date = new DateTime(2031, 3, 8), HostClub = "SV Gastgeber" });
            for (int i = 0; i < clubsAndAddresses.Length; i += 2) data.ClubDirectory.Add(new ClubDirectoryRecord { Name = clubsAndAddresses[i], Email = clubsAndAddresses[i + 1] });
            return data;
        }

        /// <summary>
        /// Each byte becomes the char with the same code, 0 to 255. String indices therefore equal
        /// byte offsets, so xref offsets apply directly, and a 0xFC byte reads back as ü.
        /// </summary>
        private static string Latin1(string path)
        {
            return new string(File.ReadAllBytes(path).Select(x => (char)x).ToArray());
        }

        /// <summary>
        /// The body is the base64 text after the first "base64" line and blank line, 10 characters
        /// in all. It runs up to the next "--" of the MIME boundary and is decoded as UTF-8.
        /// </summary>
        private static string DraftBody(string draft)
        {
            string text = File.ReadAllText(draft);
            int start = text.IndexOf("base64\r\n\r\n", StringComparison.Ordinal) + 10;
            return Encoding.UTF8.GetString(Convert.FromBase64String(text.Substring(start, text.IndexOf("--", start, StringComparison.Ordinal) - start)));
        }

        /// <summary>
        /// The cross-reference table must point at every object, or readers call the file broken.
        /// </summary>
        private static void AssertValidPdf(string path)
        {
            string pdf = Latin1(path);
            Assert.StartsWith("%PDF-1.4", pdf);
            // The offset after startxref begins 10 characters on, past the keyword and its line
            // feed, and runs to the next LF.
            int xref = int.Parse(pdf.Substring(pdf.LastIndexOf("startxref", StringComparison.Ordinal) + 10).Split('\n')[0], CultureInfo.InvariantCulture);
            string[] table = pdf.Substring(xref).Split('\n');
            Assert.Equal("xref", table[0]);
            // The second line is the subsection header "0 N", where N includes the free object 0
            // that the loop skips. With N = 6, the 10-digit offsets of objects 1 to 5 must each
            // point at "i 0 obj".
            int count = int.Parse(table[1].Split(' ')[1], CultureInfo.InvariantCulture);
            for (int i = 1; i < count; i++)
                Assert.StartsWith(i + " 0 obj", pdf.Substring(int.Parse(table[2 + i].Substring(0, 10), CultureInfo.InvariantCulture)));
        }

        [Fact]
        public void CampaignForTwoClubsYieldsOnePdfAndOneDraftPerClubWithItsName()
        {
            AppData data = Data("BSC Nord", "nord@example.org", "Schützengilde Süd", "sued@example.org");
            MainForm form = W1800ExchangeTests.FormFor(Path.Combine(root, "data"), data);
            InvitationCampaignRecord campaign = Campaign(form, data, false);
            form.RunW2007Campaign(campaign);

            Assert.Same(campaign, data.InvitationCampaigns.Single());
            Assert.Equal(2, campaign.Recipients.Count);
            Assert.Equal(2, opened.Count);
            foreach (InvitationRecipientRecord recipient in campaign.Recipients)
            {
                Assert.Equal("E-Mail-Entwurf geöffnet", recipient.DispatchStatus);
                Assert.Equal(campaign.OutputFolder, Path.GetDirectoryName(recipient.PdfPath));
                AssertValidPdf(recipient.PdfPath);
                Assert.Contains(recipient.ClubName, Latin1(recipient.PdfPath));
                // The draft for this recipient is the one that names its address. Splitting on the
                // attachment header and skipping the first part must leave exactly one attachment.
                string draft = opened.Single(x => File.ReadAllText(x).Contains("To: " + recipient.Email));
                Assert.Contains(recipient.ClubName, DraftBody(draft));
                Assert.Single(File.ReadAllText(draft).Split(new[] { "Content-Disposition: attachment" }, StringSplitOptions.None).Skip(1));
            }
        }

        [Fact]
        public void ClubWithInvalidAddressKeepsItsPdfButIsReportedAndGetsNoDraft()
        {
            // The address ohne-post.example is rejected. That club still gets its PDF and is
            // marked failed and named in the report, and only the other club's draft opens.
            AppData data = Data("BSC Nord", "nord@example.org", "SV Ohne Post", "ohne-post.example");
            MainForm form = W1800ExchangeTests.FormFor(Path.Combine(root, "data"), data);
            InvitationCampaignRecord campaign = Campaign(form, data, false);
            string report = form.RunW2007Campaign(campaign);

            InvitationRecipientRecord invalid = campaign.Recipients.Single(x => x.ClubName == "SV Ohne Post");
            Assert.Equal("Versand fehlgeschlagen", invalid.DispatchStatus);
            Assert.Contains("SV Ohne Post: Die E-Mail-Adresse ist ungültig.", report);
            Assert.True(File.Exists(invalid.PdfPath));
            Assert.Single(opened);
            Assert.Contains("To: nord@example.org", File.ReadAllText(opened[0]));
        }

        [Fact]
        public void ArchivingMovesTheCampaignFolderAndRefusesTheRootFolder()
        {
            string dataDirectory = Path.Combine(root, "data");
            AppData data = Data("BSC Nord", "nord@example.org");
            MainForm form = W1800ExchangeTests.FormFor(dataDirectory, data);
            InvitationCampaignRecord campaign = Campaign(form, data, true);
            form.RunW2007Campaign(campaign);
            Assert.Empty(opened);
            string folder = campaign.OutputFolder;
            string pdfName = Path.GetFileName(campaign.Recipients.Single().PdfPath);

            // Archiving the shared Einladungen folder under the data directory throws and leaves
            // the campaign folder in place. Archiving the campaign's own folder moves it, and its
            // PDF then lies under Ausgabe in the returned path.
            Assert.Throws<InvalidOperationException>(() => W1800ExchangeTests.Call(form, "ArchiveOwnedW2007OutputFolder", Path.Combine(dataDirectory, "Einladungen"), campaign));
            Assert.True(Directory.Exists(folder));
            string archive = (string)W1800ExchangeTests.Call(form, "ArchiveOwnedW2007OutputFolder", folder, campaign);
            Assert.False(Directory.Exists(folder));
            Assert.True(File.Exists(Path.Combine(archive, "Ausgabe", pdfName)));
        }

        [Fact]
        public void InvitationPdfCarriesTheLogoAndUmlauts()
        {
            InvitationCampaignRecord campaign = new InvitationCampaignRecord { CompetitionName = "Jubiläumsschießen", HostClub = "SV Gastgeber", CompetitionDate = new DateTime(2031, 9, 6), Deadline = new DateTime(2031, 8, 20), InvitationText = "Liebe Grüße an {Verein}." };
            string path = Path.Combine(root, "mit-logo.pdf");
            // A blank 60 x 30 bitmap serves as the logo. The asserts look for an image XObject,
            // the Do operator that draws it, and the text with {Verein} replaced and umlauts
            // stored as single Latin-1 bytes.
            using (Bitmap logo = new Bitmap(60, 30))
                W2007PdfWriter.WriteInvitation(path, campaign, new InvitationRecipientRecord { ClubName = "Bogenfreunde Öhringen" }, logo);
            AssertValidPdf(path);
            string pdf = Latin1(path);
            Assert.Contains("/Subtype /Image", pdf);
            Assert.Contains("/Im1 Do", pdf);
            Assert.Contains("Liebe Grüße an Bogenfreunde Öhringen.", pdf);
        }

        [Fact]
        public void SettingsKeepOwnTemplatesAndRenewBuiltInOnes()
        {
            string dir = Path.Combine(root, "data");
            W2007CommunicationSettings settings = W2007CommunicationStorage.Load(dir);
            int builtIn = settings.Templates.Count;
            settings.Enabled = false; settings.RetentionDays = 30;
            settings.Templates.Add(new W2007InvitationTemplateRecord { Name = "Eigene", Subject = "S", InvitationText = "T", MailBody = "M" });
            // Saving, then loading and saving again, must not duplicate the built-in templates.
            // The count grows by the one own template only, the built-ins stay first and flagged,
            // and the own template is last.
            W2007CommunicationStorage.Save(dir, settings);
            W2007CommunicationStorage.Save(dir, W2007CommunicationStorage.Load(dir));
            W2007CommunicationSettings loaded = W2007CommunicationStorage.Load(dir);
            Assert.False(loaded.Enabled);
            Assert.Equal(30, loaded.RetentionDays);
            Assert.Equal(builtIn + 1, loaded.Templates.Count);
            Assert.True(loaded.Templates.Take(builtIn).All(x => x.BuiltIn));
            Assert.Equal("Eigene", loaded.Templates.Last().Name);
        }
    }
}
