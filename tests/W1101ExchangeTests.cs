/*
 * Tests for the mobile data exchange and its neighbours, run through the program's own JSON
 * parser, checksum helpers and private MainForm steps reached by reflection. A test package is
 * built with both checksums computed by the program itself. It is imported, its preview and return
 * package are checked, and changed copies must be refused. Other tests cover parser strictness,
 * performance samples drawn from competitions and mobile sessions, the team proposal dialog, PDF
 * and CSV report output, and the reference catalogues. SmxTestForms starts a real MainForm while a
 * timer closes any modal window that the constructor opens.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ZenneRia.Tests
{
    /// <summary>
    /// Creates the main form the way the program starts it. Any modal window the constructor
    /// opens (a message box would block the test) is closed by a bounded UI timer and fails the
    /// test with its title.
    /// </summary>
    internal static class SmxTestForms
    {
        internal static MainForm NewForm()
        {
            // Stays null if the constructor throws; the finally still stops the timer before the
            // exception leaves.
            MainForm form = null;
            var seen = new List<string>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    // The matching forms are copied with ToList before any is closed, because
                    // closing a form changes Application.OpenForms while it is being enumerated.
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(x => x.Visible && x.Modal).ToList()) { seen.Add(open.Text + ": " + string.Join(" ", Texts(open))); open.Close(); }
                };
                timer.Start();
                try { form = new MainForm(); }
                finally { timer.Stop(); }
            }
            // The failure message joins each closed window's title and control texts with the
            // form's private dataLoadFailure value, and the form is disposed before the assertion
            // fails.
            if (seen.Count > 0) { seen.Add(Convert.ToString(typeof(MainForm).GetField("dataLoadFailure", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form))); form.Dispose(); Assert.True(false, string.Join(Environment.NewLine, seen)); }
            return form;
        }

        private static IEnumerable<string> Texts(Control root)
        {
            // Walks the control tree depth first, returning a parent's text before the texts of
            // its children and skipping blank ones.
            foreach (Control child in root.Controls)
            {
                if (!string.IsNullOrWhiteSpace(child.Text)) yield return child.Text;
                foreach (string inner in Texts(child)) yield return inner;
            }
        }
    }

    /// <summary>
    /// Mobile data (.smx) import and return package, personal development samples, grid PDF
    /// output and the reference catalogues, through the program's own parser, checksums and
    /// MainForm import steps.
    /// </summary>
    [Collection("MainForm")]
    public class W1101ExchangeTests : IDisposable
    {
        /// <summary>
        /// Covers private and public, instance and static members, so private MainForm methods and
        /// fields can be found by name.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Each test instance gets its own temporary folder, created in the constructor and deleted
        /// in Dispose.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "bw-smx-" + Guid.NewGuid().ToString("N"));

        public W1101ExchangeTests() { Directory.CreateDirectory(folder); }

        /// <summary>
        /// Failures while deleting the folder are ignored so that cleanup cannot fail a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch { } }

        private static object Call(MainForm form, string name, params object[] args)
        {
            // The method is picked by its name and argument count; Single throws if no method
            // matches or if two overloads share that count.
            MethodInfo method = typeof(MainForm).GetMethods(Any).Single(x => x.Name == name && x.GetParameters().Length == args.Length);
            // The inner exception is rethrown with its stack trace, so Assert.Throws sees the real
            // exception type and not TargetInvocationException; the bare throw after it is never
            // reached and only lets the method end without a return.
            try { return method.Invoke(form, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// Two series of 10 shots at most 6 each give a maximum of 120, so the total of 96 becomes
        /// 80 percent after import.
        /// </summary>
        private const string Snapshot = "{\"type\":\"training\",\"date\":\"2027-03-06\",\"disciplineId\":\"BM-531\",\"inputMode\":\"total\",\"totalScore\":96,\"shotValues\":[],\"recordStatus\":\"aktiv\","
            + "\"ruleSnapshot\":{\"snapshotVersion\":1,\"disciplineId\":\"BM-531\",\"code\":\"5.31\",\"name\":\"Armbrust national 10 m\",\"weaponType\":\"Armbrust\",\"federation\":\"DSB\",\"ruleVersion\":\"2027\",\"serien\":2,\"schuesseProSerie\":10,\"maxProSchuss\":6,\"distance\":\"10 m\"}}";

        /// <summary>
        /// An extended BM-TO-BW package (contract /2) with one training record, spread over lines
        /// as a sender may write it. The content checksum and the package checksum are computed
        /// with the program's own Canonical/Hash and ToCompactJson.
        /// </summary>
        private static string Package(string snapshot, bool fixContentChecksum = true)
        {
            // With fixContentChecksum false, the content checksum is taken from the unchanged
            // Snapshot, so it no longer matches the snapshot placed in the record.
            string contentChecksum = W1101Exchange.Hash(W1101Exchange.Canonical(SmxJsonParser.Parse(fixContentChecksum ? snapshot : Snapshot)));
            string body = "{\n  \"Format\": \"SCHIESSSPORT-MANAGER-EXCHANGE\", \"FormatVersion\": \"1.0\", \"SchemaVersion\": 9,\n"
                + "  \"SourceSystem\": \"BM\", \"Direction\": \"BM-TO-BW\", \"Extension\": \"" + W1101Exchange.Extension + "\", \"ExportId\": \"EXP-1\", \"ReleaseLevel\": \"full\",\n"
                + "  \"Sender\": {\"Id\": \"BM-SCHUETZE-1\", \"FirstName\": \"Anna\", \"LastName\": \"Bäcker\", \"UserCode\": \"AB1\"},\n"
                + "  \"Records\": [{\"Id\": \"R-1\", \"Revision\": 1, \"ShooterId\": \"BM-SCHUETZE-1\", \"Origin\": {\"System\": \"BM\", \"RecordId\": \"R-1\", \"ShooterId\": \"BM-SCHUETZE-1\"},\n"
                + "    \"ContentChecksum\": \"" + contentChecksum + "\", \"BaseRevision\": 0, \"BaseChecksum\": \"\", \"CreatedAt\": \"2027-03-06T10:00:00Z\", \"ModifiedAt\": \"2027-03-06T10:00:00Z\",\n"
                + "    \"RecordStatus\": \"aktiv\", \"SessionSnapshot\": " + snapshot + "}],\n"
                + "  \"Summary\": {\"FirstDate\": \"2027-03-06\", \"LastDate\": \"2027-03-06\", \"TotalShots\": 0},\n  \"ChecksumAlgorithm\": \"SHA-256\"";
            // The package checksum is taken over the compact form of the body, closed with a brace
            // and holding no Checksum field; ToCompactJson(true) would drop that field anyway.
            // Line breaks and spaces in the text therefore do not affect it.
            string checksum = W1101Exchange.Hash(SmxJsonParser.Parse(body + "}").ToCompactJson(true));
            // The Checksum field is appended only after the hash is known, as the package's last
            // property.
            return body + ",\n  \"Checksum\": \"" + checksum + "\"\n}";
        }

        /// <summary>
        /// Runs the import steps of ImportMobileSmx after its dialogs: envelope check, preview,
        /// member upsert and FillMobileSession, and adds the new record as the import does.
        /// </summary>
        private static List<W1101ExchangePreview> Import(MainForm form, AppData data, string text)
        {
            SmxJsonNode root = SmxJsonParser.Parse(text);
            // Throws for an envelope the program would refuse, before anything is changed.
            Call(form, "ValidateSmxRoot", root);
            List<W1101ExchangePreview> preview = W1101Exchange.Preview(root, data.MobileSessions);
            // Sender node plus three further arguments, matched by count to UpsertSmxMember's four
            // parameters.
            object[] args = { root.Get("Sender"), null, 0, 0 };
            MemberRecord member = (MemberRecord)Call(form, "UpsertSmxMember", args);
            // Only preview entries marked Apply are written; an unchanged record is skipped.
            foreach (W1101ExchangePreview item in preview.Where(x => x.Apply))
            {
                // A known record is filled in place, and an unknown one gets a new session object.
                MobileSessionRecord session = item.Existing ?? new MobileSessionRecord();
                Call(form, "FillMobileSession", session, item.Incoming, root, member, "paket.smx");
                // The local discipline key and the confirmed rule checksum are set here, standing
                // in for the choices the import's dialogs would record.
                session.LocalDisciplineKey = "DSB|5.31";
                session.ConfirmedRuleChecksum = item.RuleChecksum;
                if (item.Existing == null) data.MobileSessions.Add(session);
            }
            return preview;
        }

        [Fact]
        public void SmxPackageIsPreviewedCapturedAndReturned()
        {
            // A real started form is used so that the program's loaded data set is the one
            // changed.
            using (var form = SmxTestForms.NewForm())
            {
                AppData data = (AppData)typeof(MainForm).GetField("data", Any).GetValue(form);
                // The loaded data may already hold sessions, so only the growth by one is checked.
                int before = data.MobileSessions.Count;
                List<W1101ExchangePreview> preview = Import(form, data, Package(Snapshot));
                Assert.Equal("neu", Assert.Single(preview).Status);
                Assert.Equal(before + 1, data.MobileSessions.Count);
                MobileSessionRecord session = data.MobileSessions.Last();
                Assert.Equal("R-1", session.Id);
                Assert.Equal(96m, session.Total);
                Assert.Equal(120m, session.MaxScore);
                Assert.Equal(80m, session.Percent);
                // The stored content checksum equals the one computed from the snapshot alone, the
                // same value the package carried.
                Assert.Equal(W1101Exchange.Hash(W1101Exchange.Canonical(SmxJsonParser.Parse(Snapshot))), session.ContentChecksum);

                // The same package again changes nothing.
                W1101ExchangePreview again = Assert.Single(W1101Exchange.Preview(SmxJsonParser.Parse(Package(Snapshot)), data.MobileSessions));
                // A second preview of an identical package against the now-updated sessions
                // reports the record as unchanged.
                Assert.Equal("unverändert", again.Status);
                Assert.False(again.Apply);

                // Return package: written as W1101ExportMobileSelection writes it, read back and
                // checked against its own checksum.
                SmxJsonNode returned = W1101Exchange.CreateReturn(new[] { session }, "RUECK-1", new DateTime(2027, 3, 7, 12, 0, 0, DateTimeKind.Utc));
                string file = Path.Combine(folder, "rueck.smx");
                // UTF8Encoding(false, true) writes no byte order mark and throws on invalid bytes,
                // both when writing and when reading back.
                File.WriteAllText(file, returned.ToCompactJson(false), new UTF8Encoding(false, true));
                SmxJsonNode verify = SmxJsonParser.Parse(File.ReadAllText(file, new UTF8Encoding(false, true)));
                // The checksum is recomputed over the read-back compact JSON without its Checksum
                // field and must equal the stored one.
                Assert.Equal(W1101Exchange.Hash(verify.ToCompactJson(true)), W1101Exchange.Text(verify, "Checksum"));
                Assert.Equal("BW-TO-BM", W1101Exchange.Text(verify, "Direction"));
                SmxJsonNode record = Assert.Single(verify.Get("Records").ArrayItems);
                Assert.Equal(session.ContentChecksum, W1101Exchange.Text(record, "ContentChecksum"));
                // Our own return package is never accepted as an incoming package.
                Assert.Throws<InvalidDataException>(() => W1101Exchange.ValidateIncomingEnvelope(verify));
                // The imported session is removed again so the form's data set ends as it was
                // loaded.
                data.MobileSessions.Remove(session);
            }
        }

        [Fact]
        public void ChangedSmxPackageIsRefused()
        {
            // Editing a value without resealing breaks the package SHA-256 first, so the error
            // names that check.
            string changed = Package(Snapshot).Replace("\"totalScore\":96", "\"totalScore\":97");
            var error = Assert.Throws<InvalidDataException>(() => W1101Exchange.Preview(SmxJsonParser.Parse(changed), new List<MobileSessionRecord>()));
            Assert.Contains("SHA-256", error.Message);

            // With a recomputed package checksum the stale content checksum still refuses it.
            string resealed = Package(Snapshot.Replace("\"totalScore\":96", "\"totalScore\":97"), false);
            error = Assert.Throws<InvalidDataException>(() => W1101Exchange.Preview(SmxJsonParser.Parse(resealed), new List<MobileSessionRecord>()));
            Assert.Contains("Inhaltsprüfsumme", error.Message);
        }

        [Fact]
        public void CompactJsonKeepsOrderAndTokensAsWritten()
        {
            // Number tokens such as 1.50 and 1e2 and escape sequences are kept exactly as written
            // for output, while names and string values are decoded for lookup.
            SmxJsonNode node = SmxJsonParser.Parse(" { \"z\" : 1.50 , \"a\\u0062\" : [ 1e2, \"J\\u00fcrgen\", true, null ] } ");
            Assert.Equal("{\"z\":1.50,\"a\\u0062\":[1e2,\"J\\u00fcrgen\",true,null]}", node.ToCompactJson(false));
            // The escaped name is decoded, so it is found as ab; a lookup of a missing name
            // returns null rather than throwing.
            Assert.Equal("ab", node.Properties[1].Name);
            Assert.Equal("Jürgen", node.Get("ab").ArrayItems[1].AsString());
            // The kept token 1e2 still converts to the decimal 100.
            Assert.Equal(100m, node.Get("ab").ArrayItems[0].AsDecimal());
            Assert.Null(node.Get("b"));
            // Passing true drops the Checksum property, which is the form that package hashes are
            // computed over.
            Assert.Equal("{\"a\":1}", SmxJsonParser.Parse("{\"a\":1,\"Checksum\":\"x\"}").ToCompactJson(true));
        }

        /// <summary>
        /// Cases in order: trailing comma, leading zero, duplicate key, unknown escape, text after
        /// the value, incomplete literal, raw line break inside a string, and empty input.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":1,}")]
        [InlineData("[01]")]
        [InlineData("{\"a\":1,\"a\":2}")]
        [InlineData("\"\\x\"")]
        [InlineData("{} x")]
        [InlineData("[tru]")]
        [InlineData("\"a\nb\"")]
        [InlineData("")]
        public void MalformedJsonThrows(string text)
        {
            // Every malformed input must raise InvalidDataException, not some other exception
            // type.
            Assert.Throws<InvalidDataException>(() => SmxJsonParser.Parse(text));
        }

        [Fact]
        public void PerformanceSamplesJoinBwResultsAndBmDataOfTheMember()
        {
            var member = new MemberRecord { FirstName = "Anna", LastName = "Bäcker" };
            var data = new AppData();
            data.Members.Add(member);
            // Two series of 10 shots at most 6 each give a maximum of 120, so the member's 50 + 40
            // = 90 becomes 75 percent.
            var competition = new CompetitionRecord { Name = "Vereinsmeisterschaft", EventType = "Wettkampf", Date = new DateTime(2027, 3, 1), DisciplineCode = "5.31", DisciplineName = "Armbrust national", Federation = "DSB", SeriesCount = 2, ShotsPerSeries = 10, MaxPerShot = 6m };
            competition.Participants.Add(new ParticipantResult { MemberId = member.Id, FirstName = "Anna", LastName = "Bäcker", SeriesValues = new List<decimal> { 50m, 40m } });
            // A result of another member, which must not appear among the samples.
            competition.Participants.Add(new ParticipantResult { MemberId = "someone-else", SeriesValues = new List<decimal> { 60m, 60m } });
            data.Competitions.Add(competition);
            data.MobileSessions.Add(new MobileSessionRecord { Id = "T", MemberId = member.Id, Type = "training", Date = "2027-03-06", DisciplineCode = "5.31", Total = 96m, MaxScore = 120m, RecordStatus = "aktiv" });
            data.MobileSessions.Add(new MobileSessionRecord { Id = "M", MemberId = member.Id, Type = "meisterschaft", Date = "2027-03-08", DisciplineCode = "5.31", Total = 100m, MaxScore = 120m, RecordStatus = "aktiv" });
            // A withdrawn session, with a maximum of 0, that never shows up even once external
            // results are included.
            data.MobileSessions.Add(new MobileSessionRecord { Id = "W", MemberId = member.Id, Type = "training", Date = "2027-03-09", Total = 1m, MaxScore = 0m, RecordStatus = "zurueckgezogen" });

            List<W1101PerformanceSample> samples = W1101Performance.Build(data, member.Id, new DateTime(2027, 1, 1), new DateTime(2027, 12, 31), "");
            // The competition result comes first and the training session second, in the order of
            // their dates; the championship session is left out while the member's flag is off.
            Assert.Equal(new[] { "BW", "BM" }, samples.Select(x => x.Source));
            // 90 of 120 gives 75 and 96 of 120 gives 80.
            Assert.Equal(new decimal?[] { 75m, 80m }, samples.Select(x => x.Percent));
            // External championships count only once the member has chosen to include them.
            member.ExternalResultsInOverallStatistics = true;
            // With the flag set, the championship session joins and the count becomes 3; the
            // withdrawn one still stays out.
            Assert.Equal(3, W1101Performance.Build(data, member.Id, new DateTime(2027, 1, 1), new DateTime(2027, 12, 31), "").Count);
            // The last argument filters by type, leaving only the championship session.
            Assert.Equal("meisterschaft", Assert.Single(W1101Performance.Build(data, member.Id, new DateTime(2027, 1, 1), new DateTime(2027, 12, 31), "meisterschaft")).Type);
            // A date range between the competition and the first session yields no samples at all.
            Assert.Empty(W1101Performance.Build(data, member.Id, new DateTime(2027, 3, 2), new DateTime(2027, 3, 5), ""));
        }

        [Fact]
        public void TeamProposalTakesEachShooterOnceFromOneScoreProfile()
        {
            using (var form = SmxTestForms.NewForm())
            {
                AppData data = (AppData)typeof(MainForm).GetField("data", Any).GetValue(form);
                // Sessions are dated today, in the yyyy-MM-dd form the session records store.
                string today = DateTime.Today.ToString("yyyy-MM-dd");
                // Anna has sessions of 30 and of 20 shots in the same discipline; Bernd of 20.
                MobileSessionRecord[] sessions =
                {
                    new MobileSessionRecord { MemberId = "A", SenderName = "Anna Bäcker", Date = today, DisciplineCode = "5.31", DisciplineName = "Armbrust national", ShotCount = 30, MaxScore = 180m, Total = 170m, RecordStatus = "aktiv" },
                    new MobileSessionRecord { MemberId = "A", SenderName = "Anna Bäcker", Date = today, DisciplineCode = "5.31", DisciplineName = "Armbrust national", ShotCount = 20, MaxScore = 120m, Total = 110m, RecordStatus = "aktiv" },
                    new MobileSessionRecord { MemberId = "B", SenderName = "Bernd Kunz", Date = today, DisciplineCode = "5.31", DisciplineName = "Armbrust national", ShotCount = 20, MaxScore = 120m, Total = 100m, RecordStatus = "aktiv" },
                };
                // Sessions are added to the form's loaded data and removed in the finally block,
                // even if the dialog handling fails.
                data.MobileSessions.AddRange(sessions);
                string proposal = null;
                var handled = new HashSet<Form>();
                // 3.4 Leistungszentrum: choose the discipline and press "Mannschaftsvorschlag";
                // the preview's text is kept and every window closed.
                try
                {
                    MainFormCompetitionTests.WithDialogs(form, () => Call(form, "ShowW1800PerformanceCenter"), open =>
                    {
                        List<Control> controls = MainFormCompetitionTests.All(open).ToList();
                        // Only the center window offers this discipline in a combo box; a window
                        // without it is treated as the proposal preview, and its first text box is
                        // kept.
                        ComboBox discipline = controls.OfType<ComboBox>().FirstOrDefault(x => x.Items.Contains("5.31 - Armbrust national"));
                        if (discipline == null) { proposal = controls.OfType<TextBox>().Select(x => x.Text).FirstOrDefault() ?? ""; return false; }
                        // Once the proposal text is kept, any further window is no longer handled.
                        if (proposal != null) return false;
                        // The discipline is chosen and the button pressed only once per window,
                        // even if the callback sees the same window again.
                        if (handled.Add(open))
                        {
                            discipline.SelectedItem = "5.31 - Armbrust national";
                            // BeginInvoke runs the click after the callback returns, so the
                            // preview it opens is handled on a later pass.
                            open.BeginInvoke(new Action(controls.OfType<Button>().Single(x => x.Text == W1800Text.T("Mannschaftsvorschlag")).PerformClick));
                        }
                        return true;
                    });
                }
                finally { foreach (MobileSessionRecord session in sessions) data.MobileSessions.Remove(session); }
                // Both shooters share only the 20-shot profile, so the first shooter's 30-shot
                // session is not used.
                Assert.Contains("1. Anna Bäcker | 5.31 - Armbrust national | 20 Schuss", proposal);
                Assert.Contains("2. Bernd Kunz | 5.31 - Armbrust national | 20 Schuss", proposal);
                Assert.DoesNotContain("30 Schuss", proposal);
                // The average of 110 and 100 is 105.
                Assert.Contains("Erwarteter Mannschaftsdurchschnitt: 105", proposal);
            }
        }

        [Fact]
        public void GridReportPdfHoldsAllPagesAndUmlauts()
        {
            List<string> lines = Enumerable.Range(1, 130).Select(i => "Schütze " + i + ": Jürgen Weiß (Größe)").ToList();
            // 130 lines must split into three pages and keep every line in its original order.
            List<List<string>> pages = W1101ReportWriter.Paginate(lines);
            Assert.Equal(3, pages.Count);
            Assert.Equal(lines, pages.SelectMany(x => x));
            string path = Path.Combine(folder, "bericht.pdf");
            W1101ReportWriter.WritePdf(path, "Auswertung Übersicht", pages);
            byte[] bytes = File.ReadAllBytes(path);
            // ISO-8859-1 maps each byte to one character, so string positions equal byte offsets
            // and single-byte umlauts read back as themselves.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(bytes);
            Assert.StartsWith("%PDF-1.4", text);
            Assert.Contains("/Count 3", text);
            // Parentheses inside a PDF string literal are escaped with a backslash, and umlauts
            // appear as single bytes.
            Assert.Contains("(Sch\u00fctze 130: J\u00fcrgen Wei\u00df \\(Gr\u00f6\u00dfe\\)) Tj", text);
            Assert.EndsWith("%%EOF\n", text);
            // The xref offset points at the xref table.
            int start = text.LastIndexOf("startxref\n", StringComparison.Ordinal) + 10;
            int offset = int.Parse(text.Substring(start, text.IndexOf('\n', start) - start));
            Assert.Equal("xref", text.Substring(offset, 4));
            // Renders the third of three pages.
            using (Bitmap page = W1101ReportWriter.Render("Auswertung", pages[2], 3, 3))
                Assert.Equal(new Size(827, 1169), page.Size);
            // A cell holding the separator is quoted, and quotes inside a cell are doubled.
            Assert.Equal("\"a;b\"", W1101ReportWriter.CsvCell("a;b"));
            Assert.Equal("\"sagt \"\"ja\"\"\"", W1101ReportWriter.CsvCell("sagt \"ja\""));
        }

        [Fact]
        public void ReferenceCataloguesBesideTheProgramLoadAndValidate()
        {
            // The catalogues are read from a folder next to the test binaries, each checked
            // against its expected format identifier.
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KATALOGE");
            SmxJsonNode federations = BW0300ReferenceCatalog.Read(directory, "MILELOR-VERBAENDE-REFERENZ.json", "MILELOR-REFERENCE-CATALOG-1");
            SmxJsonNode classes = BW0300ReferenceCatalog.Read(directory, "MILELOR-DSB-2027-KLASSEN-REFERENZ.json", "MILELOR-CLASS-REFERENCE-1");
            // Checks the two catalogues against each other and throws InvalidDataException if they
            // do not fit.
            BW0300ReferenceCatalog.Validate(federations, classes);
            Assert.NotEmpty(BW0300ReferenceCatalog.Rows(federations, "federations"));
            Assert.NotEmpty(BW0300ReferenceCatalog.Rows(classes, "classes"));

            // An entry that claims to be selectable is refused.
            File.WriteAllText(Path.Combine(folder, "MILELOR-VERBAENDE-REFERENZ.json"), File.ReadAllText(Path.Combine(directory, "MILELOR-VERBAENDE-REFERENZ.json")).Replace("\"selectable\": false", "\"selectable\": true"));
            SmxJsonNode changed = BW0300ReferenceCatalog.Read(folder, "MILELOR-VERBAENDE-REFERENZ.json", "MILELOR-REFERENCE-CATALOG-1");
            Assert.Throws<InvalidDataException>(() => BW0300ReferenceCatalog.Validate(changed, classes));
        }
    }
}
