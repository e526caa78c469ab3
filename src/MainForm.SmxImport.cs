/*
 * Imports a mobile exchange package into the in-memory data and exports or prints grid contents.
 * For the import, ImportMobileSmx reads and size-limits the file, parses it, validates the
 * envelope with ValidateSmxRoot, checks the optional SHA-256 checksum, and shows two confirmations
 * before anything changes. It then takes a backup, applies the member, organization, membership
 * and session updates, logs the import and saves; if anything throws after the backup, the data is
 * rolled back from the clone. The grid helpers share one rule: visible columns in display order,
 * and visible rows that are not the new-row placeholder.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Reads the technical version from a zip package without throwing: any I/O, zip, decoding
        /// or parse error is caught and reported as false. The result is true only when the format
        /// tag matches and the version has four components.
        /// </summary>
        private static bool TryReadW1101PackageVersion(string file, out Version version)
        {
            version = null;
            try
            {
                using (FileStream stream = File.OpenRead(file))
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    // Matching is exact and case-sensitive on the full path, so the entry must sit
                    // at the archive root; a duplicate entry also fails the count check below.
                    ZipArchiveEntry[] entries = archive.Entries.Where(x => x.FullName == "BW-PAKET.json").ToArray();
                    // Limits the entry to between 2 bytes and 2 MiB (2 097 152 bytes) before it is
                    // read into memory.
                    if (entries.Length != 1 || entries[0].Length > 2097152L || entries[0].Length < 2L)
                    {
                        return false;
                    }
                    string json;
                    // The encoding throws on invalid UTF-8 instead of substituting characters, and
                    // byte-order-mark detection is off, so malformed text ends in the catch below.
                    using (StreamReader reader = new StreamReader(entries[0].Open(), new UTF8Encoding(false, true), false))
                    {
                        json = reader.ReadToEnd();
                    }
                    SmxJsonNode root = SmxJsonParser.Parse(json);
                    SmxJsonNode format = root.Get("Format");
                    SmxJsonNode version1101 = root.Get("TechnicalVersion");
                    if (format == null || format.AsString() != "BSOFTWARE-BW-PAKET-1"
                        || version1101 == null || !Version.TryParse(version1101.AsString(), out version) || version.Revision < 0)
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch
            {
                // Resets the out value so a version parsed before the failure is not handed back.
                version = null;
                return false;
            }
        }

        /// <summary>
        /// Writes the grid to a semicolon-separated file: a header row of column header texts, then
        /// one line per row with each cell's formatted value in the current culture. Errors are
        /// shown in a message box, not rethrown.
        /// </summary>
        private void W1101ExportGridCsv(DataGridView grid)
        {
            try
            {
                List<DataGridViewColumn> columns = grid.Columns.Cast<DataGridViewColumn>()
                    .Where(x => x.Visible).OrderBy(x => x.DisplayIndex).ToList();
                List<DataGridViewRow> rows = grid.Rows.Cast<DataGridViewRow>()
                    .Where(x => !x.IsNewRow && x.Visible).ToList();
                // Checked before the save dialog so the user is not asked for a file name when
                // there is nothing to write.
                if (rows.Count == 0) { W500Localization.ShowMessage("Keine Daten zur Ausgabe vorhanden."); return; }
                using (SaveFileDialog dialog = new SaveFileDialog
                {
                    Filter = "CSV (*.csv)|*.csv",
                    FileName = "BW-Auswertung-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv",
                    OverwritePrompt = true
                })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                    StringBuilder builder = new StringBuilder();
                    // Cells are read by the column's Index, not its position in the filtered list,
                    // because hidden columns still occupy slots in row.Cells.
                    builder.AppendLine(String.Join(";", columns.Select(x => W1101ReportWriter.CsvCell(x.HeaderText)).ToArray()));
                    foreach (DataGridViewRow row in rows)
                    {
                        builder.AppendLine(String.Join(";", columns.Select(x =>
                            W1101ReportWriter.CsvCell(Convert.ToString(row.Cells[x.Index].FormattedValue, CultureInfo.CurrentCulture))).ToArray()));
                    }
                    W1101ReportWriter.WriteCsv(dialog.FileName, builder.ToString());
                    W500Localization.ShowMessage("CSV-Datei wurde gespeichert.");
                }
            }
            catch (Exception exception)
            {
                W500Localization.ShowMessage(exception.Message, "CSV", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Turns the grid into a list of text lines, splits them into pages, and lets the user
        /// choose PDF, printing or cancel. Both outputs use the same page list; printing renders
        /// each page as a bitmap and scales it onto the paper.
        /// </summary>
        private void W1101PrintGrid(DataGridView grid, string title)
        {
            try
            {
                List<DataGridViewColumn> columns = grid.Columns.Cast<DataGridViewColumn>()
                    .Where(x => x.Visible).OrderBy(x => x.DisplayIndex).ToList();
                // Each row contributes a "[n]" marker, one "Header: value" line per visible column
                // and a blank separator. For example, 2 rows with 3 columns give 2 × (1 + 3 + 1) =
                // 10 lines.
                List<string> lines = new List<string>();
                int rowNumber = 0;
                foreach (DataGridViewRow row in grid.Rows.Cast<DataGridViewRow>().Where(x => !x.IsNewRow && x.Visible))
                {
                    rowNumber++;
                    lines.Add("[" + rowNumber.ToString(CultureInfo.InvariantCulture) + "]");
                    foreach (DataGridViewColumn column in columns)
                    {
                        lines.Add(column.HeaderText + ": " +
                            Convert.ToString(row.Cells[column.Index].FormattedValue, CultureInfo.CurrentCulture));
                    }
                    lines.Add("");
                }
                // Lines stay empty only when no row qualified, because every row adds at least its
                // marker and blank line.
                if (lines.Count == 0) { W500Localization.ShowMessage("Keine Daten zur Ausgabe vorhanden."); return; }
                List<List<string>> pages = W1101ReportWriter.Paginate(lines);
                using (Form chooser = new Form())
                {
                    chooser.Text = W500Localization.ProgramText("Ausgabe wählen");
                    chooser.Size = new Size(530, 190);
                    chooser.MinimumSize = new Size(480, 180);
                    chooser.StartPosition = FormStartPosition.CenterParent;
                    FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), WrapContents = true };
                    // The three buttons map to Yes, No and Cancel, and the choice is read from the
                    // dialog result below; any other result, such as closing the window, does
                    // nothing.
                    Button pdfButton = new Button { Text = W500Localization.ProgramText("PDF speichern"), AutoSize = true, Height = 42, DialogResult = DialogResult.Yes };
                    Button printButton = new Button { Text = W500Localization.ProgramText("Drucken"), AutoSize = true, Height = 42, DialogResult = DialogResult.No };
                    Button cancelButton = new Button { Text = W500Localization.ProgramText("Abbrechen"), AutoSize = true, Height = 42, DialogResult = DialogResult.Cancel };
                    panel.Controls.AddRange(new Control[]{pdfButton, printButton, cancelButton});
                    chooser.Controls.Add(panel); chooser.CancelButton = cancelButton;
                    DialogResult choice = W400ThemeManager.ShowDialogPrepared(chooser, this);
                    if (choice == DialogResult.Yes)
                    {
                        using (SaveFileDialog save = new SaveFileDialog
                        {
                            Filter = "PDF (*.pdf)|*.pdf",
                            FileName = "BW-Auswertung-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf",
                            OverwritePrompt = true
                        })
                        {
                            if (save.ShowDialog(this) == DialogResult.OK)
                            {
                                W1101ReportWriter.WritePdf(save.FileName, title, pages);
                            }
                        }
                    }
                    else if (choice == DialogResult.No)
                    {
                        using (PrintDocument document = new PrintDocument())
                        using (PrintDialog dialog = new PrintDialog { Document = document, UseEXDialog = true, AllowSelection = false, AllowSomePages = false })
                        {
                            document.DocumentName = title;
                            int pageIndex = 0;
                            // Resets the page counter at the start of each print job, since the
                            // PrintPage handler shares this captured variable.
                            document.BeginPrint += delegate { pageIndex = 0; };
                            document.PrintPage += delegate(Object sender, PrintPageEventArgs ev)
                            {
                                using (Bitmap page = W1101ReportWriter.Render(title, pages[pageIndex], pageIndex + 1, pages.Count))
                                {
                                    // Uses the smaller of the width and height ratios so the page
                                    // keeps its aspect ratio and fits inside the margins. For
                                    // example, a 1000×1400 bitmap on a 650×900 margin area gives
                                    // min(0.65, 0.643) = 0.643.
                                    float factor = Math.Min((Single)ev.MarginBounds.Width / page.Width,
                                        (Single)ev.MarginBounds.Height / page.Height);
                                    ev.Graphics.DrawImage(page, ev.MarginBounds.Left, ev.MarginBounds.Top,
                                        page.Width * factor, page.Height * factor);
                                }
                                // Asking for more pages only while pages remain ends the job after
                                // the last rendered page.
                                pageIndex++; ev.HasMorePages = pageIndex < pages.Count;
                            };
                            if (dialog.ShowDialog(this) == DialogResult.OK) { document.Print(); }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                W500Localization.ShowMessage(exception.Message, "PDF / Druck", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the whole import as one guarded transaction. The data is not touched until the user
        /// has confirmed both the preview and the summary. A safety backup file and an in-memory
        /// clone are taken before the first change. Any exception after that point restores the
        /// clone, and if restoring fails, further writes are blocked.
        /// </summary>
        private void ImportMobileSmx()
        {
            // Read-only and client workstations return before any file is opened.
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (W6100MultiUser.ClientModeSelected)
            {
                W500Localization.ShowMessage("SMX-Dateien werden ausschließlich am Server-Arbeitsplatz importiert. Ergebnis-Arbeitsplätze bearbeiten nur vorhandene Schützen.", "Server-Aufgabe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = W500Localization.ProgramText("Bogen-/Armbrust-Austausch (*.smx)|*.smx|JSON-Dateien (*.json)|*.json|Alle Dateien (*.*)|*.*");
                dialog.Title = W500Localization.ProgramText("BM-Austauschpaket auswählen");
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // mutated marks the window between the backup and a successful save; only inside
                // it does the catch block try to roll back.
                AppData backup = null; bool mutated = false;
                try
                {
                    FileInfo file = new FileInfo(dialog.FileName);
                    // Rejects files over 25 MB (26 214 400 bytes) before reading them into memory.
                    if (file.Length > 26214400L) throw new InvalidDataException("Die Austauschdatei ist größer als 25 MB.");
                    // The strict UTF-8 decoder throws on malformed bytes, so a corrupted file
                    // fails here instead of being imported with replacement characters.
                    SmxJsonNode root = SmxJsonParser.Parse(File.ReadAllText(dialog.FileName, new UTF8Encoding(false,true)));
                    ValidateSmxRoot(root);
                    string checksumAlgorithm = SmxString(root, "ChecksumAlgorithm");
                    string checksum = SmxString(root, "Checksum");
                    string checksumState;
                    bool checksumValid = false;
                    // The checksum is verified only when the algorithm is SHA-256
                    // (case-insensitive) and a value is present. A mismatch aborts the import,
                    // while a missing checksum only produces a warning for basic packages.
                    if (String.Equals(checksumAlgorithm, "SHA-256", StringComparison.OrdinalIgnoreCase) && !String.IsNullOrWhiteSpace(checksum))
                    {
                        // The hash is taken over the compact JSON form the parser produces with
                        // argument true, not over the raw file bytes, so formatting differences in
                        // the file do not change it.
                        string envelope = root.ToCompactJson(true);
                        checksumValid = String.Equals(SmxSha256(envelope), checksum, StringComparison.OrdinalIgnoreCase);
                        checksumState = checksumValid ? "gültig" : "UNGÜLTIG";
                        if (!checksumValid) throw new InvalidDataException("Die SHA-256-Prüfsumme stimmt nicht. Die Datei wurde nicht importiert.");
                    }
                    else checksumState = "nicht vorhanden";
                    // Extended packages are accepted only with a verified checksum; basic packages
                    // may go without one.
                    if (W1101Exchange.IsExtended(root) && !checksumValid)
                    {
                        throw new InvalidDataException("Erweiterte SMX-Dateien benötigen eine gültige SHA-256-Prüfsumme.");
                    }
                    // The preview pairs each incoming record with any existing session and carries
                    // the per-record decisions applied in the loop below. The confirmation may
                    // also return a yes, no or unset choice for external results.
                    List<W1101ExchangePreview> preview = W1101Exchange.Preview(root, data.MobileSessions);
                    bool? externalResultsDecision;
                    if (!W1101ConfirmExchangePreview(root, preview, out externalResultsDecision)) return;
                    SmxJsonNode sender = root.Get("Sender");
                    SmxJsonNode membership = root.Get("Membership");
                    List<SmxJsonNode> records = root.Get("Records").ArrayItems;
                    string senderName = (SmxString(sender, "FirstName") + " " + SmxString(sender, "LastName")).Trim();
                    string senderCode = SmxString(sender, "UserCode");
                    string clubName = membership == null || membership.Kind == SmxJsonKind.Null ? "keine Organisationszuordnung" : SmxString(membership, "OrganizationName");
                    string release = SmxString(root, "ReleaseLevel");
                    SmxJsonNode summary = root.Get("Summary");
                    StringBuilder confirm = new StringBuilder();
                    confirm.AppendLine("Die SMX-Datei wurde geprüft und ist importbereit.");
                    confirm.AppendLine();
                    confirm.AppendLine("Absender: " + senderName);
                    confirm.AppendLine("Nutzerkennung: " + senderCode);
                    confirm.AppendLine("Organisation: " + clubName);
                    confirm.AppendLine("Freigabestufe: " + (release == "full" ? "vollständige Daten" : "Zusammenfassung"));
                    confirm.AppendLine("Datensätze: " + records.Count);
                    confirm.AppendLine("Zeitraum: " + SmxString(summary, "FirstDate") + " bis " + SmxString(summary, "LastDate"));
                    confirm.AppendLine("Schüsse gesamt: " + SmxInt(summary, "TotalShots"));
                    confirm.AppendLine("Prüfsumme: " + checksumState);
                    // The missing-checksum warning can only appear for basic packages, because a
                    // mismatch or an extended package without a verified checksum has already
                    // thrown.
                    if (!checksumValid)
                    {
                        confirm.AppendLine();
                        confirm.AppendLine("ACHTUNG: Das Paket enthält keine prüfbare SHA-256-Prüfsumme.");
                    }
                    confirm.AppendLine();
                    confirm.AppendLine("Die bestätigten Entscheidungen der Vorschau werden angewendet. Vorher wird eine vollständige Sicherung erstellt.");
                    confirm.AppendLine();
                    confirm.AppendLine("BM-Daten jetzt in BW übernehmen?");
                    MessageBoxIcon confirmIcon = checksumValid ? MessageBoxIcon.Question : MessageBoxIcon.Warning;
                    // Button2 makes No the default, so pressing Enter does not start the import.
                    if (W500Localization.ShowMessage(confirm.ToString(), "SMX-Import bestätigen", MessageBoxButtons.YesNo, confirmIcon, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    // The backup file is written before the clone and the first change; if it
                    // throws, mutated is still false and no rollback is attempted.
                    string safetyBackup = CreateW1703ImportSafetyBackup();
                    backup = CloneW1800AppData(data);
                    mutated = true;
                    int madeMembers = 0, updatedMembers = 0, madeMemberships = 0, updatedMemberships = 0;
                    MemberRecord member = UpsertSmxMember(sender, membership, ref madeMembers, ref updatedMembers);
                    // An unset decision leaves the member's existing setting untouched instead of
                    // clearing it.
                    if (externalResultsDecision.HasValue)
                    {
                        member.ExternalResultsInOverallStatistics = externalResultsDecision;
                    }
                    OrganizationRecord organization = UpsertSmxOrganization(membership);
                    UpsertSmxMembership(membership, member, organization, ref madeMemberships, ref updatedMemberships);
                    int createdRecords = 0, acceptedConflicts = 0, skippedRecords = 0;
                    StringBuilder conflictDetails = new StringBuilder();
                    foreach (W1101ExchangePreview decision in preview)
                    {
                        SmxJsonNode incoming = decision.Incoming;
                        string importedId = SmxString(incoming, "Id");
                        // Records without an Id are counted as skipped and logged, even if the
                        // preview marked them to be applied.
                        if (String.IsNullOrWhiteSpace(importedId))
                        {
                            skippedRecords++; conflictDetails.Append("UUID fehlt: Datensatz ohne eindeutige Kennung abgelehnt. | "); continue;
                        }
                        // Revisions below 1, including a missing value that reads as 0, are raised
                        // to 1.
                        int incomingRevision = Math.Max(1, SmxInt(incoming, "Revision"));
                        MobileSessionRecord existing = decision.Existing;
                        // Records the user chose to keep in the local state are logged with both
                        // revisions and the preview status, then left unchanged.
                        if (!decision.Apply)
                        {
                            skippedRecords++;
                            int existingRevision = existing == null ? 0 : existing.Revision;
                            conflictDetails.Append("UUID=")
                                .Append(importedId).Append("; Vorhanden=")
                                .Append(existingRevision).Append("; Eingehend=")
                                .Append(incomingRevision).Append("; Vorschau=")
                                .Append(decision.Status)
                                .Append("; Entscheidung=BW-Stand/Überspringen. | ");
                            continue;
                        }
                        MobileSessionRecord session = existing ?? new MobileSessionRecord();
                        int previousRevision = existing == null ? 0 : existing.Revision;
                        // An existing session keeps its local Id; Id is written after
                        // FillMobileSession so it holds the local value whatever the filling step
                        // set.
                        string localId = existing == null ? importedId : existing.Id;
                        FillMobileSession(session, incoming, root, member, dialog.FileName);
                        session.Id = localId;
                        if (decision.Conflict)
                        {
                            // A conflict winner gets a revision above both sides so it supersedes
                            // either copy; for example, local 4 and incoming 3 give 5. checked
                            // turns an overflow into an exception, which triggers the rollback.
                            session.Revision = checked(Math.Max(previousRevision, incomingRevision) + 1);
                        }
                        session.LocalDisciplineKey = decision.LocalDisciplineKey;
                        session.ConfirmedRuleChecksum = decision.RuleChecksum;
                        if (!String.IsNullOrEmpty(decision.ExternalCompetitionId))
                        {
                            session.ExternalCompetitionId = decision.ExternalCompetitionId;
                        }
                        conflictDetails.Append("UUID=").Append(importedId).Append("; Vorschau=")
                            .Append(decision.Status).Append("; Entscheidung=BM-Stand; Revision=")
                            .Append(session.Revision).Append(" | ");
                        // Only new sessions are appended; an applied existing session was changed
                        // in place and counts as updated, whether or not it was a conflict.
                        if (existing == null) { data.MobileSessions.Add(session); createdRecords++; }
                        else acceptedConflicts++;
                    }
                    // The Details text joins the per-record decisions with " | " separators; Trim
                    // removes the trailing space left after the last entry.
                    data.ImportLogs.Add(new ImportLogRecord { SourceSystem="BM", SourceFile=dialog.FileName, ImportType=W1101Exchange.IsExtended(root) ? "SMX 1.0 / Schema 9 / BM-BW-Erweiterung (Version)" : "SMX 1.0", NewRecords=createdRecords, UpdatedRecords=acceptedConflicts, SkippedRecords=skippedRecords, Details="Absender: "+senderName+"; Nutzerkennung: "+senderCode+"; Organisation: "+clubName+"; Freigabestufe: "+release+"; Prüfsumme: "+checksumState+"; Sicherung vor Import: "+safetyBackup+"; Mitglied neu/aktualisiert: "+madeMembers+"/"+updatedMembers+"; Mitgliedschaft neu/aktualisiert: "+madeMemberships+"/"+updatedMemberships+"; Revisionsablehnungen: "+(conflictDetails.Length == 0 ? "keine" : conflictDetails.ToString().Trim()) });
                    // mutated is cleared only after a successful save, so an exception while
                    // showing the final message does not roll back data that was already saved.
                    SaveData(); mutated = false;
                    W500Localization.ShowMessage("SMX-Import abgeschlossen.\n\nNeue BM-Datensätze: " + createdRecords + "\nAktualisierte BM-Datensätze: " + acceptedConflicts + "\nÜbersprungen: " + skippedRecords + "\n\nMitglied neu/aktualisiert: " + madeMembers + "/" + updatedMembers + "\nMitgliedschaft neu/aktualisiert: " + madeMemberships + "/" + updatedMemberships + "\n\nSicherung vor Import:\n" + safetyBackup, "BM-Daten importiert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception exception)
                {
                    // Failures before the backup, such as validation, checksum or parse errors,
                    // leave the data untouched and only show the message.
                    string recoveryInfo = "";
                    if (mutated && backup != null)
                    {
                        try { recoveryInfo = RecoverFailedDataMutation(backup, exception, "SMX-Import"); }
                        catch (Exception recoveryException)
                        {
                            // When rollback itself fails, the in-memory state is uncertain, so
                            // data writes are blocked and the reason is kept as the load failure.
                            dataWriteBlocked = true;
                            dataLoadFailure = "SMX-Rücksetzung konnte nicht sicher abgeschlossen werden: " + recoveryException.Message;
                            recoveryInfo = "\n\nW wurde sicherheitshalber schreibgesperrt. Die Rücksetzung konnte nicht sicher abgeschlossen werden: " + recoveryException.Message;
                        }
                    }
                    W500Localization.ShowMessage("Das BM-Austauschpaket konnte nicht importiert werden.\n\n" + exception.Message + recoveryInfo, "SMX-Import fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Throws InvalidDataException with a user-facing message at the first failed rule, in this
        /// order: envelope, JSON object, format name, format version, schema version 9, source
        /// system, release level, sender, records, summary and a record count of at most 50 000.
        /// </summary>
        private void ValidateSmxRoot(SmxJsonNode root)
        {
            W1101Exchange.ValidateIncomingEnvelope(root);
            if (root == null || root.Kind != SmxJsonKind.Object) throw new InvalidDataException("Die Datei enthält kein gültiges JSON-Objekt.");
            if (SmxString(root,"Format") != "SCHIESSSPORT-MANAGER-EXCHANGE") throw new InvalidDataException("Unbekanntes Austauschformat.");
            if (SmxString(root,"FormatVersion") != "1.0") throw new InvalidDataException("Die SMX-Formatversion wird nicht unterstützt.");
            if (SmxInt(root,"SchemaVersion") != 9) throw new InvalidDataException("Die SMX-Schemaversion wird nicht unterstützt. Erwartet wird Schema 9.");
            if (SmxString(root,"SourceSystem") != "BM") throw new InvalidDataException("Das Paket stammt nicht aus BM.");
            string release = SmxString(root,"ReleaseLevel");
            // Only the exact lowercase values "summary" and "full" pass; the import later treats
            // anything other than "full" as a summary.
            if (release != "summary" && release != "full") throw new InvalidDataException("Unbekannte Freigabestufe.");
            if (root.Get("Sender") == null || root.Get("Sender").Kind != SmxJsonKind.Object) throw new InvalidDataException("Absenderdaten fehlen.");
            if (root.Get("Records") == null || root.Get("Records").Kind != SmxJsonKind.Array) throw new InvalidDataException("Datensätze fehlen.");
            if (root.Get("Summary") == null || root.Get("Summary").Kind != SmxJsonKind.Object) throw new InvalidDataException("Zusammenfassung fehlt.");
            if (root.Get("Records").ArrayItems.Count > 50000) throw new InvalidDataException("Zu viele Datensätze im SMX-Paket.");
        }

        /// <summary>
        /// Finds the member by Id, then by UserCode, then by ExternalId, all compared
        /// case-insensitively, and creates one if none matches. Fields are overwritten when the
        /// member is new, the incoming revision is higher, or the stored member did not come from
        /// BM.
        /// </summary>
        private MemberRecord UpsertSmxMember(SmxJsonNode sender, SmxJsonNode membership, ref int created, ref int updated)
        {
            string id = SmxString(sender,"Id"), userCode = SmxString(sender,"UserCode"), externalId = SmxString(sender,"ExternalId");
            // An Id match is tried only when the incoming Id is non-blank, so a blank Id never
            // matches a member whose Id is blank.
            MemberRecord member = data.Members.FirstOrDefault(delegate(MemberRecord x){ return x != null && !String.IsNullOrWhiteSpace(id) && String.Equals(x.Id,id,StringComparison.OrdinalIgnoreCase); });
            if (member == null && !String.IsNullOrWhiteSpace(userCode)) member = data.Members.FirstOrDefault(delegate(MemberRecord x){ return x != null && String.Equals(x.UserCode,userCode,StringComparison.OrdinalIgnoreCase); });
            if (member == null && !String.IsNullOrWhiteSpace(externalId)) member = data.Members.FirstOrDefault(delegate(MemberRecord x){ return x != null && String.Equals(x.ExternalId,externalId,StringComparison.OrdinalIgnoreCase); });
            int incomingRevision = Math.Max(1, SmxInt(sender,"Revision")); bool isNew = member == null;
            if (isNew)
            {
                member = new MemberRecord();
                // Without an incoming Id, the new member keeps whatever Id MemberRecord assigns by
                // default.
                if (!String.IsNullOrWhiteSpace(id)) member.Id = id;
                data.Members.Add(member); created++;
            }
            // A member from another source is taken over even at a lower incoming revision, and
            // its revision is then set to the incoming value.
            if (isNew || incomingRevision > member.Revision || !String.Equals(member.SourceSystem,"BM",StringComparison.OrdinalIgnoreCase))
            {
                member.ExternalId = SmxPrefer(SmxString(sender,"ExternalId"),member.ExternalId);
                member.UserCode = SmxPrefer(userCode,member.UserCode);
                member.FirstName = SmxPrefer(SmxString(sender,"FirstName"),member.FirstName);
                member.LastName = SmxPrefer(SmxString(sender,"LastName"),member.LastName);
                // The club name comes from the membership organization when a membership object
                // exists, otherwise from the sender's Club field.
                member.Club = SmxPrefer(membership != null && membership.Kind == SmxJsonKind.Object ? SmxString(membership,"OrganizationName") : SmxString(sender,"Club"),member.Club);
                member.Email = SmxPrefer(SmxString(sender,"Email"),member.Email); member.Phone = SmxPrefer(SmxString(sender,"Phone"),member.Phone);
                // Only the exact status "inaktiv" (case-insensitive) deactivates the member; any
                // other or missing value makes it active.
                member.Active = !String.Equals(SmxString(sender,"RecordStatus"),"inaktiv",StringComparison.OrdinalIgnoreCase);
                // The stored creation date is kept as the fallback unless it was never set
                // (MinValue), in which case the current time is used.
                member.CreatedAt = SmxDate(SmxString(sender,"CreatedAt"),member.CreatedAt == DateTime.MinValue ? DateTime.Now : member.CreatedAt);
                member.ModifiedAt = SmxDate(SmxString(sender,"ModifiedAt"),DateTime.Now); member.Revision = incomingRevision;
                member.SourceSystem = "BM"; member.RecordStatus = SmxPrefer(SmxString(sender,"RecordStatus"),"aktiv");
                // Only existing members count as updated; new ones were already counted as
                // created.
                if (!isNew) updated++;
            }
            // Registers the club name on every call, including when no fields were updated.
            AddClub(member.Club); return member;
        }

        /// <summary>
        /// Returns null when there is no membership object or when neither a code nor a name is
        /// given; otherwise returns the matching or newly created organization.
        /// </summary>
        private OrganizationRecord UpsertSmxOrganization(SmxJsonNode membership)
        {
            if (membership == null || membership.Kind != SmxJsonKind.Object) return null;
            // The code is chosen by SmxPrefer from OrganizationCode first and OrganizationId
            // second.
            string code = SmxPrefer(SmxString(membership,"OrganizationCode"),SmxString(membership,"OrganizationId")), name = SmxString(membership,"OrganizationName");
            if (String.IsNullOrWhiteSpace(code) && String.IsNullOrWhiteSpace(name)) return null;
            // A match is found by code against OrganizationCode or Id, compared ordinal
            // case-insensitively, or by name, compared case-insensitively in the current culture.
            // The first organization that satisfies either test is used.
            OrganizationRecord org = data.Organizations.FirstOrDefault(delegate(OrganizationRecord x){ return x != null && ((!String.IsNullOrWhiteSpace(code) && (String.Equals(x.OrganizationCode,code,StringComparison.OrdinalIgnoreCase) || String.Equals(x.Id,code,StringComparison.OrdinalIgnoreCase))) || (!String.IsNullOrWhiteSpace(name) && String.Equals(x.Name,name,StringComparison.CurrentCultureIgnoreCase))); });
            int incomingRevision = Math.Max(1,SmxInt(membership,"Revision"));
            if (org == null)
            {
                // A new organization uses the name for ShortName as well, and takes the incoming
                // revision and timestamps.
                org = new OrganizationRecord { OrganizationCode=code,Name=name,ShortName=name,OrganizationType=SmxString(membership,"OrganizationType"),Federation=SmxString(membership,"Federation"),Region=SmxString(membership,"Region"),Revision=incomingRevision,SourceSystem="BM",RecordStatus=SmxPrefer(SmxString(membership,"RecordStatus"),"aktiv"),CreatedAt=SmxDate(SmxString(membership,"CreatedAt"),DateTime.Now),ModifiedAt=SmxDate(SmxString(membership,"ModifiedAt"),DateTime.Now) };
                data.Organizations.Add(org);
            }
            else if (incomingRevision > org.Revision)
            {
                org.OrganizationCode=SmxPrefer(code,org.OrganizationCode); org.Name=SmxPrefer(name,org.Name); org.ShortName=SmxPrefer(name,org.ShortName);
                org.OrganizationType=SmxPrefer(SmxString(membership,"OrganizationType"),org.OrganizationType); org.Federation=SmxPrefer(SmxString(membership,"Federation"),org.Federation); org.Region=SmxPrefer(SmxString(membership,"Region"),org.Region);
                org.Revision=incomingRevision; org.ModifiedAt=SmxDate(SmxString(membership,"ModifiedAt"),DateTime.Now); org.SourceSystem="BM"; org.RecordStatus=SmxPrefer(SmxString(membership,"RecordStatus"),org.RecordStatus);
            }
            // Registers the organization name as a club on every call, including when no update
            // was applied.
            AddClub(org.Name); return org;
        }
    }
}
