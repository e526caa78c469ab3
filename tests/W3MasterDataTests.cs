/*
 * Tests master data paths through MainForm and its helper classes. A registration workbook is
 * written from the template, filled by editing its zip parts directly, read back and applied row
 * by row with the form's own lookup and fill methods. Demo data must be created and removed
 * without changing other data, the deletion dialog must demand its confirmation word, and the
 * discipline catalogue must load from KATALOGE. Each test instance gets its own temporary folder,
 * deleted in Dispose. Modal dialogs are answered or closed from a UI timer, and the catalogue is
 * copied beside the program before the form is built whenever a test depends on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ZenneRia.Tests
{
    /// <summary>
    /// Master data through MainForm's own code: the Excel registration (template written, filled
    /// the way a spreadsheet program saves it, read back and taken over by FillMember), demo data
    /// created and removed again, and the discipline catalogue in KATALOGE.
    /// </summary>
    [Collection("MainForm")]
    public class W3MasterDataTests : IDisposable
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// File name of the catalogue, both in the repository's KATALOGE folder and in the copy
        /// beside the program.
        /// </summary>
        private const string CatalogName = "Verbaende-Disziplinen-2026-07-21.xml";
        /// <summary>
        /// SpreadsheetML main namespace, used for the workbook, worksheet and shared string
        /// elements.
        /// </summary>
        private static readonly XNamespace M = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives every test a folder of its
        /// own.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "bw-w3-" + Guid.NewGuid().ToString("N"));

        public W3MasterDataTests() { Directory.CreateDirectory(folder); }

        /// <summary>
        /// Deletion errors are swallowed so that cleanup can neither fail a passing test nor hide
        /// the real failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch { } }

        /// <summary>
        /// Creates the main form as the program does. A message shown while it starts (for
        /// example a data folder that cannot be loaded) is closed by a UI timer so it cannot block.
        /// </summary>
        private static MainForm NewForm()
        {
            MainForm form = null;
            // Unlike the form helper in MainFormCompetitionTests, this one neither changes the
            // server role nor records dialogs; every visible modal form is closed on the next tick
            // while the constructor waits.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (var open in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(x => x.Modal && x.Visible).ToList()) open.Close();
                };
                timer.Start();
                form = new MainForm();
                timer.Stop();
            }
            return form;
        }


        /// <summary>
        /// A wrong field name gives a null FieldInfo and so a NullReferenceException.
        /// </summary>
        private static void Set(MainForm form, string field, object value) { typeof(MainForm).GetField(field, Any).SetValue(form, value); }

        /// <summary>
        /// Replaces one worksheet of the template with rows of shared-string cells, as Excel saves
        /// them; a double value is stored as a number cell (a typed date).
        /// </summary>
        private static void FillSheet(string path, string sheetName, params object[][] rows)
        {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                XNamespace pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
                // The sheet is found through the workbook: its name gives a relationship id, and
                // the workbook's relationship part maps that id to a path relative to xl.
                XDocument workbook = Load(zip, "xl/workbook.xml");
                string id = (string)workbook.Descendants(M + "sheet").Single(x => (string)x.Attribute("name") == sheetName).Attribute(rel + "id");
                XDocument rels = Load(zip, "xl/_rels/workbook.xml.rels");
                string sheetPart = "xl/" + (string)rels.Root.Elements(pkg + "Relationship").Single(x => (string)x.Attribute("Id") == id).Attribute("Target");

                XDocument shared = Load(zip, "xl/sharedStrings.xml");
                // A template without a shared string part gets one, together with a relationship
                // from the workbook and a content type override, since the package format needs
                // both for every part.
                if (shared == null)
                {
                    shared = new XDocument(new XElement(M + "sst"));
                    rels.Root.Add(new XElement(pkg + "Relationship", new XAttribute("Id", "rIdShared"),
                        new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/sharedStrings"), new XAttribute("Target", "sharedStrings.xml")));
                    Save(zip, "xl/_rels/workbook.xml.rels", rels);
                    XDocument types = Load(zip, "[Content_Types].xml");
                    XNamespace ct = types.Root.Name.Namespace;
                    types.Root.Add(new XElement(ct + "Override", new XAttribute("PartName", "/xl/sharedStrings.xml"),
                        new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml")));
                    Save(zip, "[Content_Types].xml", types);
                }
                XDocument sheet = Load(zip, sheetPart);
                XElement data = sheet.Root.Element(M + "sheetData");
                // Numbering counts the existing row elements, so on a sheet that already holds
                // three rows the first added row is number 4.
                int rowNumber = data.Elements(M + "row").Count();
                foreach (object[] values in rows)
                {
                    rowNumber++;
                    var row = new XElement(M + "row", new XAttribute("r", rowNumber));
                    for (int i = 0; i < values.Length; i++)
                    {
                        // Column letter from the index: 0 gives A and 11 gives L; single letters
                        // reach up to Z.
                        string reference = (char)('A' + i) + rowNumber.ToString();
                        // A double becomes a plain number cell in invariant format; an OADate
                        // written this way is read as a date serial.
                        if (values[i] is double)
                        {
                            row.Add(new XElement(M + "c", new XAttribute("r", reference), new XElement(M + "v", ((double)values[i]).ToString(System.Globalization.CultureInfo.InvariantCulture))));
                            continue;
                        }
                        // A null or empty string produces no cell at all, the way blank cells are
                        // stored.
                        if (string.IsNullOrEmpty((string)values[i])) continue;
                        shared.Root.Add(new XElement(M + "si", new XElement(M + "t", (string)values[i])));
                        // Each string gets a new shared entry of its own; the cell holds that
                        // entry's zero-based index, the entry count after adding minus one.
                        row.Add(new XElement(M + "c", new XAttribute("r", reference), new XAttribute("t", "s"), new XElement(M + "v", shared.Root.Elements().Count() - 1)));
                    }
                    data.Add(row);
                }
                // Both parts are replaced inside the using block; disposing the archive then
                // writes them to the file.
                Save(zip, sheetPart, sheet);
                Save(zip, "xl/sharedStrings.xml", shared);
            }
        }

        private static XDocument Load(ZipArchive zip, string name)
        {
            ZipArchiveEntry entry = zip.GetEntry(name);
            // A missing part gives null, which FillSheet uses to detect a template without shared
            // strings.
            if (entry == null) return null;
            using (Stream stream = entry.Open()) return XDocument.Load(stream);
        }

        private static void Save(ZipArchive zip, string name, XDocument document)
        {
            ZipArchiveEntry old = zip.GetEntry(name);
            // Deleting first leaves exactly one entry under that name and none of the old
            // content's bytes.
            if (old != null) old.Delete();
            using (Stream stream = zip.CreateEntry(name).Open()) document.Save(stream);
        }

        [Fact]
        public void FilledExcelTemplateIsImportedIntoMembersAndMemberships()
        {
            string file = Path.Combine(folder, "Teilnehmermeldung.xlsx");
            // A club name of its own, so data left by other tests in the data folder cannot match.
            string guest = "SG Eichenhain " + Guid.NewGuid().ToString("N").Substring(0, 6);
            XlsxLite.WriteRegistrationTemplate(file, "Frühjahrspokal 2027", new DateTime(2027, 3, 6), "BSV Nordheide", guest, "2.0.0.0");
            // The first birth date is a typed date cell and the second is text in day.month.year
            // form; empty strings leave their cells out, and the last column carries a note.
            FillSheet(file, XlsxLite.MemberSheet,
                new object[] { "1", "Lena", "Albers", new DateTime(1990, 2, 14).ToOADate(), "weiblich", "0042", "", "", "lena@example.org", "", "Ja", "" },
                new object[] { "2", "Jonas", "Brandt", "03.11.1985", "männlich", "0043", "DSB-77", "", "", "", "", "Linkshänder" });
            // The second start row has no value for the team column, which the read-back must
            // return as an empty string.
            FillSheet(file, XlsxLite.StartSheet,
                new object[] { "1", "6.20", "Recurve", "Mit Visier", "Team A" },
                new object[] { "2", "6.26", "Blankbogen", "Ohne Visier" });

            RegistrationImportFile import = XlsxLite.ReadRegistrationTemplate(file);
            Assert.Equal("Frühjahrspokal 2027", import.CompetitionName);
            Assert.Equal(new DateTime(2027, 3, 6), import.CompetitionDate);
            Assert.Equal(guest, import.GuestClub);
            Assert.Equal(2, import.MemberRows.Count());
            Assert.Equal(2, import.StartRows.Count);
            Assert.Equal("6.20", import.StartRows[0]["Disziplin"]);
            Assert.Equal("", import.StartRows[1]["Mannschaft"]);

            // The catalogue has to be in place before the form is built, because
            // IsKnownDisciplineCode below checks the start row's code against the loaded
            // disciplines.
            InstallCatalog();
            using (var form = NewForm())
            {
                AppData data = MainFormCompetitionTests.Get<AppData>(form, "data");
                // The import steps of ImportExcelRegistration for each member row.
                foreach (Dictionary<string, string> row in import.MemberRows)
                {
                    // FindExistingMember returns a matching stored member or null; a new record is
                    // added to the list before FillMember writes the row, the guest club and the
                    // registration id into it.
                    MemberRecord member = (MemberRecord)MainFormCompetitionTests.Call(form, "FindExistingMember", row, import.GuestClub);
                    if (member == null) { member = new MemberRecord(); data.Members.Add(member); }
                    MainFormCompetitionTests.Call(form, "FillMember", member, row, import.GuestClub, row["Melde-ID"]);
                }
                // Members are looked up by external id together with the unique guest club, so
                // records left by other tests cannot match.
                MemberRecord lena = data.Members.Single(x => x.ExternalId == "1" && x.Club == guest);
                MemberRecord jonas = data.Members.Single(x => x.ExternalId == "2" && x.Club == guest);
                Assert.Equal("Albers", lena.LastName);
                // Both birth date forms end up as day.month.year text: the typed cell's serial as
                // well as the text cell.
                Assert.Equal("14.02.1990", lena.BirthDate);
                Assert.Equal("0042", lena.MemberNumber);
                Assert.Equal("03.11.1985", jonas.BirthDate);
                Assert.Equal("Linkshänder", jonas.Note);

                // The guest club became an organization with its own code; both members got a
                // user code below it and a primary membership there.
                OrganizationRecord club = W3DataTools.FindByName(data, guest);
                Assert.NotNull(club);
                Assert.StartsWith("ORG-", club.OrganizationCode);
                // User codes extend the organization code with a four-digit counter in import
                // order: the first member gets 0001, the second 0002.
                Assert.Equal(club.OrganizationCode + "-0001", lena.UserCode);
                Assert.Equal(club.OrganizationCode + "-0002", jonas.UserCode);
                // Each member must have exactly one primary membership in that organization.
                Assert.All(new[] { lena, jonas }, m => Assert.Single(data.Memberships, x => x.MemberId == m.Id && x.OrganizationId == club.Id && x.IsPrimary));
                Assert.True((bool)MainFormCompetitionTests.Call(form, "IsKnownDisciplineCode", import.StartRows[0]["Disziplin"]));

                // Importing the same file again updates the two members instead of adding them.
                int count = data.Members.Count;
                // The file is read again from disk and every row must now find its member. Only
                // the lookup runs here, so the unchanged member count confirms that nothing else
                // was added.
                foreach (Dictionary<string, string> row in XlsxLite.ReadRegistrationTemplate(file).MemberRows)
                    Assert.NotNull(MainFormCompetitionTests.Call(form, "FindExistingMember", row, import.GuestClub));
                Assert.Equal(count, data.Members.Count);
            }
        }

        [Fact]
        public void WorkbookWithoutStartSheetOrDateIsRefused()
        {
            string file = Path.Combine(folder, "ohne-datum.xlsx");
            // A template written with the minimum date must be refused on reading with
            // InvalidDataException.
            XlsxLite.WriteRegistrationTemplate(file, "Pokal", DateTime.MinValue, "A", "B", "1");
            Assert.Throws<InvalidDataException>(() => XlsxLite.ReadRegistrationTemplate(file));

            string other = Path.Combine(folder, "fremd.xlsx");
            // A zip with only a document properties part, holding no workbook or sheets, must be
            // refused with the same exception type.
            using (ZipArchive zip = ZipFile.Open(other, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("docProps/app.xml").Open())) writer.Write("<Properties/>");
            Assert.Throws<InvalidDataException>(() => XlsxLite.ReadRegistrationTemplate(other));
        }

        [Fact]
        public void DemoDataCreatedAndRemovedLeavesDataAsItWas()
        {
            using (var form = NewForm())
            {
                AppData data = new AppData();
                data.Clubs.Add("SV Morgenrot");
                data.Members.Add(new MemberRecord { FirstName = "Anna", LastName = "Berg", Club = "SV Morgenrot" });
                data.Organizations.Add(new OrganizationRecord { Name = "SV Morgenrot", OrganizationType = W3DataTools.ClubType, Federation = "DSB" });
                data.ClubDirectory.Add(new ClubDirectoryRecord { Name = "SV Morgenrot", City = "Nordheim" });
                data.Competitions.Add(new CompetitionRecord { Name = "Vereinsmeisterschaft", Date = new DateTime(2027, 2, 1), HostClub = "SV Morgenrot" });
                // Creating and removing both set this flag; it records that demo data was offered.
                data.Settings.K2DemoDataProvisioned = true;
                // Normalizing before the snapshots puts the load-time cleanup into the baseline,
                // so later comparisons see only the demo data's effect; the DSB lookup is asserted
                // on this normalized data.
                MainFormCompetitionTests.Call(form, "NormalizeLoadedData", data);
                string competitionsBefore = W3DataTools.Snapshot(data.Competitions);
                string sharedBefore = W1703DataSeparation.SharedFingerprint(data);
                Assert.NotNull(W3DataTools.FindByShortName(data, "DSB"));

                W1713DemoDataResult created = W1713DemoData.CreateOrReplace(data);
                // Normalization runs after each step, as it does when data is loaded.
                MainFormCompetitionTests.Call(form, "NormalizeLoadedData", data);
                // The demo set adds 4 clubs and 24 members; each member gets a demo membership and
                // each club a demo directory entry.
                Assert.Equal(4, created.Clubs);
                Assert.Equal(24, created.Members);
                Assert.True(W1713DemoData.Exists(data));
                Assert.Equal(24, data.Memberships.Count(x => x.IsDemo));
                Assert.Equal(4, data.ClubDirectory.Count(x => x.IsDemo));

                W1713DemoData.Remove(data);
                MainFormCompetitionTests.Call(form, "NormalizeLoadedData", data);
                Assert.False(W1713DemoData.Exists(data));
                // After removal the competitions and the shared data must equal their snapshots
                // exactly.
                Assert.Equal(competitionsBefore, W3DataTools.Snapshot(data.Competitions));
                Assert.Equal(sharedBefore, W1703DataSeparation.SharedFingerprint(data));
            }

            // Through the workspace's 9.0 menu: an unsaved change to the open, saved competition
            // is kept while demo data is created and removed.
            using (var workspace = MainFormCompetitionTests.NewForm())
            {
                MainFormCompetitionTests.StartCatalogueCompetition(workspace);
                // The competition is saved with every dialog closed, and change tracking is turned
                // on only afterwards, so the name edit below counts as an unsaved change.
                WithDialog(() => MainFormCompetitionTests.Call(workspace, "SaveCurrentCompetition"), dialog => false);
                Set(workspace, "dirtyTrackingEnabled", true);
                MainFormCompetitionTests.Get<System.Windows.Forms.TextBox>(workspace, "txtCompetitionName").Text = "Frühjahrspokal 2027 (Halle)";
                CompetitionRecord open = MainFormCompetitionTests.Get<CompetitionRecord>(workspace, "current");
                // Clicks a button labelled Yes if the dialog has one; a dialog without one returns
                // false and is closed.
                Func<System.Windows.Forms.Form, bool> yes = dialog =>
                {
                    var button = All(dialog).OfType<System.Windows.Forms.Button>().FirstOrDefault(x => x.Text == "Yes");
                    if (button != null) button.PerformClick();
                    return button != null;
                };
                WithDialog(() => MainFormCompetitionTests.Call(workspace, "CreateK2DemoData"), yes);
                Assert.True(W1713DemoData.Exists(MainFormCompetitionTests.Get<AppData>(workspace, "data")));
                WithDialog(() => MainFormCompetitionTests.Call(workspace, "DeleteK2DemoData"), yes);
                // Both menu actions must leave the same record instance current, still carrying
                // its unsaved change.
                Assert.Same(open, MainFormCompetitionTests.Get<CompetitionRecord>(workspace, "current"));
                Assert.True(MainFormCompetitionTests.Get<bool>(workspace, "hasUnsavedChanges"));
                // The dashboard would show the two maintenance notices; later tests must not get them.
                W6100MultiUser.TakeNotifications();
            }
        }

        /// <summary>
        /// Runs action while a UI timer hands every modal form to answer; answer returns true
        /// once it has dealt with the form. Any form still open after 20 s is closed.
        /// </summary>
        private static T WithDialog<T>(Func<T> action, Func<System.Windows.Forms.Form, bool> answer)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    // answer is called for every visible modal form and must not be null here;
                    // forms it declines, and any form after 20 s, are closed.
                    foreach (var open in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(x => x.Modal && x.Visible).ToList())
                        if (watch.Elapsed > TimeSpan.FromSeconds(20) || !answer(open)) open.Close();
                };
                timer.Start();
                // The timer stops in finally, so an exception from action cannot leave it ticking
                // into the next test.
                try { return action(); }
                finally { timer.Stop(); }
            }
        }

        /// <summary>
        /// Depth-first walk over all nested controls, parent before children.
        /// </summary>
        private static IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control root)
        {
            foreach (System.Windows.Forms.Control child in root.Controls)
            {
                yield return child;
                foreach (System.Windows.Forms.Control inner in All(child)) yield return inner;
            }
        }

        [Fact]
        public void DeletionIsConfirmedOnlyWithTheConfirmationWord()
        {
            using (var form = NewForm())
            {
                // Each call opens a fresh confirmation dialog; the three cases below reuse it.
                Func<bool> confirm = () => W343DeletionSafety.Confirm(form, "Wettkampf endgültig löschen", "Vereinsmeisterschaft", "Abhängige Teilnehmer und Ergebnisse: 3");
                Func<System.Windows.Forms.Form, string, bool> press = (dialog, typed) =>
                {
                    if (dialog.Text != "Wettkampf endgültig löschen") return false;
                    var controls = All(dialog).ToList();
                    // The button is found by its localized text, so the lookup holds in any
                    // program language.
                    var delete = controls.OfType<System.Windows.Forms.Button>().Single(x => x.Text == W500Localization.ProgramText("Endgültig löschen"));
                    // Without the word the button stays disabled and a click changes nothing.
                    Assert.False(delete.Enabled);
                    delete.PerformClick();
                    Assert.True(dialog.Visible);
                    // The only editable text box is the input for the confirmation word.
                    controls.OfType<System.Windows.Forms.TextBox>().Single(x => !x.ReadOnly).Text = typed;
                    // Clicks only when the typed text enabled the button; otherwise the dialog is
                    // closed, as a cancel would.
                    if (delete.Enabled) delete.PerformClick(); else dialog.Close();
                    return true;
                };
                // A word with an extra character does not confirm, while the word with spaces
                // around it does, so surrounding whitespace is ignored.
                Assert.False(WithDialog(confirm, dialog => press(dialog, "löschen?")));
                Assert.True(WithDialog(confirm, dialog => press(dialog, " löschen ")));
                // Closing the dialog, as Escape or the window button does, never confirms.
                Assert.False(WithDialog(confirm, dialog => false));
            }
        }

        private static string RepositoryCatalog([CallerFilePath] string testFile = "")
        {
            // CallerFilePath gives this source file's path at build time; two levels up is the
            // folder that holds both the tests folder and KATALOGE.
            return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(testFile)), "KATALOGE", CatalogName);
        }

        /// <summary>
        /// Puts the repository's catalogue into KATALOGE beside the program, where MainForm reads
        /// it, and returns that folder.
        /// </summary>
        private static string InstallCatalog()
        {
            // The program's base directory is where MainForm looks for KATALOGE.
            string catalogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KATALOGE");
            Directory.CreateDirectory(catalogFolder);
            // The overwrite flag keeps the installed copy equal to the repository file on every
            // run.
            File.Copy(RepositoryCatalog(), Path.Combine(catalogFolder, CatalogName), true);
            return catalogFolder;
        }

        [Fact]
        public void CatalogueLoadsItsDisciplinesAndRefusesRecordsMismatch()
        {
            string catalogFolder = InstallCatalog();
            string bad = Path.Combine(catalogFolder, "Zusatz-Test-" + Guid.NewGuid().ToString("N") + ".xml");
            using (var form = NewForm())
            {
                var disciplines = MainFormCompetitionTests.Get<Dictionary<string, DisciplineProfile>>(form, "disciplines");
                // The failure text is cleared and the dictionary emptied so that the reload alone
                // decides both.
                Set(form, "catalogLoadFailure", "");
                disciplines.Clear();
                MainFormCompetitionTests.Call(form, "LoadExternalDisciplineCatalogs");
                Assert.Equal("", MainFormCompetitionTests.Get<string>(form, "catalogLoadFailure"));
                // The catalogue's Records attribute declares how many disciplines it holds, and
                // the loaded count must equal it.
                int declared = (int)XDocument.Load(RepositoryCatalog()).Root.Attribute("Records");
                Assert.Equal(declared, disciplines.Count);
                // Profiles are keyed as federation, weapon type and code, joined by vertical bars.
                DisciplineProfile indoor = disciplines["DSB|Bogen|6.20"];
                Assert.Equal(20, indoor.SeriesCount);
                Assert.Equal(3, indoor.ShotsPerSeries);
                Assert.Equal("18 m", indoor.Distance);
                Assert.Equal(DisciplineDetailLevel.NumericScoring, indoor.DetailLevel);
                Assert.Equal("DSB_TARGET_INDOOR_2027", indoor.BowRuleKey);

                // A second file whose Records does not match its rows rejects the whole batch;
                // the profiles loaded before stay as they were.
                try
                {
                    // The file declares two records but contains only one Discipline element.
                    File.WriteAllText(bad, "<DisciplineCatalog Stand=\"2026-07-21\" Records=\"2\">" +
                        "<Discipline Federation=\"Verein\" WeaponType=\"Bogen\" Code=\"V1\" Name=\"Vereinsrunde\" Selectable=\"false\" /></DisciplineCatalog>", Encoding.UTF8);
                    MainFormCompetitionTests.Call(form, "LoadExternalDisciplineCatalogs");
                    Assert.Contains("Records stimmt nicht", MainFormCompetitionTests.Get<string>(form, "catalogLoadFailure"));
                    Assert.Equal(declared, disciplines.Count);
                    Assert.False(disciplines.ContainsKey("Verein|Bogen|V1"));
                }
                finally
                {
                    // Removed even when an assertion fails, so later loads of KATALOGE never meet
                    // it.
                    File.Delete(bad);
                }
            }
        }
    }
}
