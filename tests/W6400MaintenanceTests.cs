/*
 * Tests the maintenance services from outside, mostly through their static entry points, with
 * MainForm reached by reflection for the backup case. Export and import of free disciplines runs
 * through a .wfd file whose SHA-256 the export returns. The tests also cover tampering detection
 * in that file and in the operations log, versioned copies of another customer's disciplines,
 * automatic backups recorded by SaveData, version text in reports, and refusal of document
 * packages without a valid signature. Each instance works in its own temp folder, which Dispose
 * deletes after clearing the static document root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ZenneRia.Tests
{
    /// <summary>
    /// Free discipline exchange (.wfd), the operations log behind the maintenance centre and the
    /// document update (.wdu), each in its own temp folder.
    /// </summary>
    [Collection("MainForm")]
    public class W6400MaintenanceTests : IDisposable
    {
        /// <summary>
        /// Instance, static, public and non-public together, so reflection finds MainForm's private
        /// fields and methods whatever their modifiers.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// A fresh GUID per instance, and xUnit builds one instance per test, so no two tests share
        /// files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "bw-w6400-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Created before any test runs so exports, logs and packages have somewhere to go.
        /// </summary>
        public W6400MaintenanceTests() { Directory.CreateDirectory(folder); }

        /// <summary>
        /// DocumentRoot is static state shared by every test in the collection, so it is reset
        /// before the folder goes; a failed delete is ignored so cleanup never fails a test.
        /// </summary>
        public void Dispose()
        {
            W6328DocumentUpdater.DocumentRoot = null;
            try { Directory.Delete(folder, true); } catch { }
        }

        /// <summary>
        /// Picks the one MainForm method with this name and argument count; Single throws if there
        /// is none or more than one such overload.
        /// </summary>
        private static object Call(object target, string name, params object[] args)
        {
            MethodInfo method = typeof(MainForm).GetMethods(Any).Single(x => x.Name == name && x.GetParameters().Length == args.Length);
            // Invoke wraps the method's exception, so the inner one is rethrown with its original
            // stack and type for asserts; the bare throw after it is never reached.
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// Passing null as the existing record makes SaveEditedRecord add a new entry to the list;
        /// a fresh record must never come back flagged as a variant.
        /// </summary>
        private static CustomDisciplineRecord NewDiscipline(List<CustomDisciplineRecord> list, string code, decimal maxPerShot)
        {
            bool variant;
            // Two series of three shots, so the highest total is six times maxPerShot, for example
            // 60 for 10.
            var edited = new CustomDisciplineRecord { Code = code, Name = "Kurzbogen 12 m Ü", WeaponType = "Bogen", Distance = "12 m", SeriesCount = 2, ShotsPerSeries = 3, MaxPerShot = maxPerShot, Target = "40 cm" };
            CustomDisciplineRecord saved = W6400FreeDisciplineService.SaveEditedRecord(list, null, edited, out variant);
            Assert.False(variant);
            return saved;
        }

        [Fact]
        public void ExportedDisciplinesImportIntoAnotherDataSet()
        {
            var source = new List<CustomDisciplineRecord>();
            CustomDisciplineRecord original = NewDiscipline(source, "K.1", 10m);
            string path = Path.Combine(folder, "freie.wfd");
            string hash = W6400FreeDisciplineService.Export(path, source);
            // The returned hash must equal the lowercase hex SHA-256 of the bytes actually written
            // to disk.
            using (SHA256 sha = SHA256.Create()) Assert.Equal(string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(x => x.ToString("x2"))), hash);

            var target = W6400FreeDisciplineService.CloneRecords(new List<CustomDisciplineRecord>());
            W6400DisciplineImportResult result = W6400FreeDisciplineService.Import(path, target, true);
            Assert.Equal(1, result.Added);
            CustomDisciplineRecord imported = Assert.Single(target);
            // Import keeps the exported DisciplineId rather than minting a new one, and all fields
            // that count for the semantic hash arrive intact.
            Assert.Equal(original.DisciplineId, imported.DisciplineId);
            Assert.Equal(W6400FreeDisciplineService.SemanticHash(original), W6400FreeDisciplineService.SemanticHash(imported));
            Assert.Equal("Kurzbogen 12 m Ü", imported.Name);

            // The same file again is recognised as unchanged.
            Assert.Equal(1, W6400FreeDisciplineService.Import(path, target, true).Unchanged);
        }

        [Fact]
        public void ConflictingDisciplineIsReportedAndNotApplied()
        {
            var source = new List<CustomDisciplineRecord>();
            CustomDisciplineRecord original = NewDiscipline(source, "K.1", 10m);
            string path = Path.Combine(folder, "freie.wfd");
            W6400FreeDisciplineService.Export(path, source);

            // Same discipline id, same revision, other scoring: a parallel change.
            var target = W6400FreeDisciplineService.CloneRecords(source);
            // The cloned target holds the same id and revision as the file, so a different maximum
            // makes this a parallel change rather than an update.
            target[0].MaxPerShot = 11m;
            // Another discipline already uses the code of a new incoming one.
            var other = new List<CustomDisciplineRecord>();
            // A separately created record in another list, sharing only the code K.1 with the
            // exported one.
            NewDiscipline(other, "K.1", 10m);

            W6400DisciplineImportResult sameId = W6400FreeDisciplineService.Import(path, target, false);
            W6400DisciplineImportResult sameCode = W6400FreeDisciplineService.Import(path, other, false);
            Assert.Equal(1, sameId.Conflicts);
            // The conflict leaves the local value 11 in place instead of the file's 10.
            Assert.Equal(11m, target[0].MaxPerShot);
            Assert.Equal(1, sameCode.Conflicts);
            // The incoming record is not added beside the one holding its code, and the result
            // text names that code.
            Assert.Single(other);
            Assert.Contains("K.1", sameCode.ToDisplayText());
        }

        [Fact]
        public void DisciplineFileChangedAfterExportIsRefused()
        {
            var source = new List<CustomDisciplineRecord>();
            NewDiscipline(source, "K.1", 10m);
            string path = Path.Combine(folder, "freie.wfd");
            W6400FreeDisciplineService.Export(path, source);
            // Only the scoring value in the JSON text changes; the file is rewritten without a BOM
            // so that edit is the sole difference from the exported bytes.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"MaxPerShot\":10", "\"MaxPerShot\":9"), new UTF8Encoding(false));

            var target = new List<CustomDisciplineRecord>();
            // The whole import fails with InvalidDataException, and the empty target shows that
            // nothing was applied before the check.
            Assert.Throws<InvalidDataException>(() => W6400FreeDisciplineService.Import(path, target, false));
            Assert.Empty(target);
        }

        [Fact]
        public void ChangingForeignDisciplineRulesCreatesOwnVariant()
        {
            var list = new List<CustomDisciplineRecord>();
            CustomDisciplineRecord foreign = NewDiscipline(list, "K.1", 10m);
            // Gives the record an owner other than the current customer.
            foreign.OwnerCustomerId = "ANDERER-KUNDE";
            var edited = new CustomDisciplineRecord { Code = "K.2", Name = foreign.Name, WeaponType = "Bogen", Distance = "12 m", SeriesCount = 2, ShotsPerSeries = 3, MaxPerShot = 11m, Target = "40 cm" };
            bool variant;
            // Editing a foreign record's rules adds a second record instead of changing the first,
            // so the list grows from one to two.
            CustomDisciplineRecord saved = W6400FreeDisciplineService.SaveEditedRecord(list, foreign, edited, out variant);
            Assert.True(variant);
            Assert.Equal(2, list.Count);
            // The variant points back to the record it came from and belongs to the current
            // customer, while the foreign record keeps its 10.
            Assert.Equal(foreign.DisciplineId, saved.OriginDisciplineId);
            Assert.True(W6400FreeDisciplineService.IsOwnedByCurrentCustomer(saved));
            Assert.Equal(10m, foreign.MaxPerShot);
            // Of the two records, only the variant counts as submitted by the current customer.
            Assert.Equal(new[] { saved }, list.Where(W6400FreeDisciplineService.IsSubmittedByCurrentCustomer));
        }

        [Fact]
        public void SaveRecordsBackupThatMaintenanceSummaryShows()
        {
            using (var form = SmxTestForms.NewForm())
            {
                // The form's private data directory, read by reflection because the test needs the
                // real path SaveData writes to.
                string dataDirectory = (string)typeof(MainForm).GetField("dataDirectory", Any).GetValue(form);
                // Automatic snapshots are taken at most every 30 minutes; earlier ones are cleared.
                string snapshots = Path.Combine(dataDirectory, "AutoSicherungen");
                // Only files matching the auto-backup pattern are deleted; other data in the
                // folder stays.
                if (Directory.Exists(snapshots)) foreach (string file in Directory.GetFiles(snapshots, "MILELOR-Auto-*.xml")) File.Delete(file);
                Call(form, "SaveData");

                // The last backup entry in the log must be an automatic one whose file lies in the
                // snapshot folder and exists.
                W6400OperationEntry backup = W6400OperationStore.ReadEntries(dataDirectory).Last(x => x.IsBackup);
                Assert.Equal(W6400OperationStore.KindAutomaticBackup, backup.Kind);
                Assert.StartsWith(snapshots, backup.FilePath);
                Assert.True(File.Exists(backup.FilePath));
                // Built from the same private fields the form uses, so the summary reflects the
                // state SaveData just wrote.
                string summary = W6400ReportBuilder.BuildMaintenanceSummary(dataDirectory,
                    (string)typeof(MainForm).GetField("dataFile", Any).GetValue(form),
                    (string)typeof(MainForm).GetField("sharedDataFile", Any).GetValue(form),
                    (AppData)typeof(MainForm).GetField("data", Any).GetValue(form));
                Assert.Contains(backup.FilePath, summary);
            }
        }

        [Fact]
        public void ChangedOperationsLogIsReported()
        {
            string error;
            // Creates the log in the empty test folder, and the two events are then appended to
            // it.
            Assert.True(W6400OperationStore.EnsureInstalled(folder, out error));
            Assert.True(W6400OperationStore.RecordEvent(folder, "Netzwerk", "Firewall angefragt", out error));
            Assert.True(W6400OperationStore.RecordEvent(folder, "Diagnose", "Datei erstellt", out error));
            // Before any change, every entry's chain check passes.
            Assert.All(W6400OperationStore.ReadEntries(folder), x => Assert.True(x.ChainValid));

            string log = Path.Combine(folder, W6400OperationStore.FileName);
            // Rewrites one stored event text in place, so the chain no longer matches the content.
            File.WriteAllText(log, File.ReadAllText(log).Replace("Firewall angefragt", "Firewall erledigt"), new UTF8Encoding(false));
            Assert.False(W6400OperationStore.EnsureInstalled(folder, out error));
            // The error message names the damaged log's path, and the summary carries the damage
            // marker.
            Assert.Contains(log, error);
            Assert.Contains("BESCHÄDIGT", W6400ReportBuilder.BuildMaintenanceSummary(folder, "", "", new AppData()));
        }

        [Fact]
        public void StatusReportAndDiagnosisShowTheVersionAsTheInfoBoxDoes()
        {
            // Both reports must carry exactly this text: as the Programmversion row of the status
            // table, and inside the diagnostic line after "Programm: ", followed by a separator.
            const string version = "MILELOR-2.0.0.0 · Interne Build-ID: 7.10.2000.0";
            Assert.Contains(new KeyValuePair<string, string>("Programmversion", version), W6400ReportBuilder.BuildInstalledStatus(folder, new AppData()).Rows);
            Assert.Contains("Programm: " + version + " · ", W6400ReportBuilder.BuildDiagnostic(folder, "", "", new AppData()));
        }

        /// <summary>
        /// A .wdu package: manifest plus one German short manual written by the program's own PDF
        /// writer and, with a signer, the manifest's signature by that key.
        /// </summary>
        private string DocumentPackage(RSACryptoServiceProvider signer)
        {
            string pdf = Path.Combine(folder, "kurz.pdf");
            // A two-page PDF, matching the page count the manifest declares.
            W1101ReportWriter.WritePdf(pdf, "Kurzhandbuch", new List<List<string>> { new List<string> { "Seite eins" }, new List<string> { "Seite zwei" } });
            byte[] bytes = File.ReadAllBytes(pdf);
            string sha;
            using (SHA256 hash = SHA256.Create()) sha = string.Concat(hash.ComputeHash(bytes).Select(x => x.ToString("x2")));
            // The manifest's hash and page count match the PDF, so a refusal can only come from
            // the signature.
            string manifest = "{\"format\":\"MILELOR-DOKUMENTPAKET-1\",\"revision\":3,\"date\":\"2027-01-15\",\"documents\":[{\"language\":\"DE\",\"role\":\"KURZ\",\"file\":\"BW-Kurzhandbuch.pdf\",\"pages\":2,\"sha256\":\"" + sha + "\"}]}";
            // Each call gets its own name, since one test builds two packages in the same folder.
            string package = Path.Combine(folder, "dokumente-" + Guid.NewGuid().ToString("N") + ".wdu");
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                // Written without a BOM, so the signature below covers the same UTF-8 bytes as the
                // stored manifest.
                using (var writer = new StreamWriter(zip.CreateEntry(W6328DocumentUpdater.ManifestName).Open(), new UTF8Encoding(false))) writer.Write(manifest);
                using (Stream entry = zip.CreateEntry("DE/BW-Kurzhandbuch.pdf").Open()) entry.Write(bytes, 0, bytes.Length);
                // PKCS#1 v1.5 signature over the manifest bytes with SHA-256, stored as base64
                // text.
                if (signer != null)
                    using (var writer = new StreamWriter(zip.CreateEntry(W6328DocumentUpdater.SignatureName).Open())) writer.Write(Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(manifest), CryptoConfig.MapNameToOID("SHA256"))));
            }
            return package;
        }

        /// <summary>
        /// A package without signature and one signed by a key the test makes, not the program's,
        /// are refused; the help centre still finds no documents.
        /// </summary>
        [Fact]
        public void UnsignedOrForeignSignedDocumentPackageIsRefused()
        {
            // Installs are pointed into the temp folder; Dispose puts this static back to null.
            W6328DocumentUpdater.DocumentRoot = Path.Combine(folder, "DOKUMENTE");
            // A new 2048-bit key on each run, so its signature cannot match any key the program
            // expects.
            using (var foreign = new RSACryptoServiceProvider(2048))
                foreach (string package in new[] { DocumentPackage(null), DocumentPackage(foreign) })
                {
                    W6328DocumentImportResult result = W6328DocumentUpdater.Import(package);
                    Assert.False(result.Success);
                    Assert.Contains("keine gültige Signatur", result.Message);
                }
            // Neither refused package left a document set installed.
            Assert.False(W6328DocumentUpdater.HasInstalledDocumentSet);
        }
    }
}
