/*
 * Prints the paged results list, exports the ranking as CSV, and creates and reads back
 * registration workbooks for each guest club. CreateExcelRegistrationTemplate picks a guest club
 * through ChooseGuestClub and writes an .xlsx through XlsxLite. ImportExcelRegistration reads a
 * filled workbook, validates its member and start sheets, shows a preview and, after confirmation,
 * merges members and start registrations into the shared data object. Printing needs printRows,
 * printRowIndex and printPageNumber set before a print job starts, because each PrintPage call
 * continues from the row where the previous page stopped. The import snapshots data before
 * changing it and passes that snapshot to RecoverFailedDataMutation if the merge throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Draws one page of the results list and is called again for each page while HasMorePages
        /// is true. Every page repeats the watermark, logos, title block and column header, then
        /// draws rows from printRows starting at printRowIndex.
        /// </summary>
        private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            // The watermark is drawn first so that all later text lies on top of it.
            W6320DemoOutput.DrawWatermark(e.Graphics, e.MarginBounds);
            float left = e.MarginBounds.Left, top = e.MarginBounds.Top;
            using (Font hf = new Font("Segoe UI", 14, FontStyle.Bold))
            using (Font sf = new Font("Segoe UI", 16, FontStyle.Bold))
            using (Font bf = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            using (Font rf = new Font("Segoe UI", 8))
            {
                // An empty club name is passed when no competition is loaded. The guest logo uses
                // the first entry of GuestClubs when that list exists, and the single GuestClub
                // field otherwise.
                using (Image HostLogo = GetClubDirectoryLogo(current == null ? "" : current.HostClub))
                using (Image GuestLogo = GetClubDirectoryLogo(current == null ? "" : (current.GuestClubs == null ? current.GuestClub : current.GuestClubs.FirstOrDefault())))
                {
                    // Links gehört zu Ausrichter und rechts zum Gastverein.
                    // Es wird nie ausschließlich das Logo des letzten Gastvereins gedruckt.
                    float logoTop = top;
                    // Both logo boxes are 76 by 54 and anchored to the right margin. The host box
                    // spans Right-164 to Right-88 and the guest box spans Right-82 to Right-6,
                    // which leaves a 6-unit gap between them.
                    if (HostLogo != null) DrawClubDirectoryLogo(e.Graphics, HostLogo, new RectangleF(e.MarginBounds.Right - 164, logoTop, 76, 54));
                    if (GuestLogo != null) DrawClubDirectoryLogo(e.Graphics, GuestLogo, new RectangleF(e.MarginBounds.Right - 82, logoTop, 76, 54));
                }
                e.Graphics.DrawString(W500Localization.ProgramText("Ergebnisliste"), sf, Brushes.Black, left, top);
                // The vertical steps are 28 after the title, 18 after the name and date line, and
                // 24 after the club line, roughly matching the font heights.
                top += 28;
                e.Graphics.DrawString(current.Name + " · " + current.Date.ToString("dd.MM.yyyy"), bf, Brushes.Black, left, top);
                top += 18;
                e.Graphics.DrawString(W500Localization.ProgramText(BuildClubDisplayText() + " · " + current.DisciplineCode + " " + current.DisciplineName + " – " + current.Distance + " · " + current.EventType), rf, Brushes.Black, left, top);
                top += 24;

                // The column fractions sum to exactly 1.00, so the table fills the margin width;
                // with a width of 650, the decision column gets 149.5. The headers and row values
                // must keep the same count of seven as this array.
                float[] widths = new float[] { .06f, .08f, .19f, .16f, .18f, .10f, .23f }.Select(s => e.MarginBounds.Width * s).ToArray();
                string[] headers = new string[] { "Platz", "Startnr.", "Schütze", "Verein", "Wertungsklasse", "Ergebnis", "Entscheidung" };
                float x = left;
                // Each header cell gets a 24-high border, and its text is inset by 3 on each side
                // so it stays inside the lines.
                for (int i = 0; i < headers.Length; i++) { e.Graphics.DrawRectangle(Pens.Black, x, top, widths[i], 24); e.Graphics.DrawString(W500Localization.ProgramText(headers[i]), bf, Brushes.Black, new RectangleF(x + 3, top + 4, widths[i] - 6, 18)); x += widths[i]; }
                top += 24;

                // A row is drawn only while top+32 stays above Bottom-58. Rows are 30 high, so
                // this reserve keeps the two footer lines at Bottom-38 and Bottom-20 clear of the
                // table.
                while (printRowIndex < printRows.Count && top + 32 < e.MarginBounds.Bottom - 58)
                {
                    RankedRow rr = printRows[printRowIndex];
                    // The total uses up to two decimals in the current culture, so 98.5 prints as
                    // "98.5" or "98,5" and 100 prints as "100".
                    string[] vals = new string[] { rr.Place.ToString(), rr.StartNumber, rr.Name, rr.Club, W500Localization.T(rr.ValueClass), rr.Total.ToString("0.##"), W500Localization.ProgramText(rr.Decision) };
                    x = left;
                    // A null cell value is drawn as empty text.
                    for (int i = 0; i < vals.Length; i++) { e.Graphics.DrawRectangle(Pens.Black, x, top, widths[i], 30); e.Graphics.DrawString(vals[i] ?? "", rf, Brushes.Black, new RectangleF(x + 3, top + 3, widths[i] - 6, 24)); x += widths[i]; }
                    top += 30; printRowIndex++;
                }
            }
            // The footer is printed on every page, including a page that holds only headers, and
            // takes its page number from printPageNumber.
            using (Font footFont = new Font("Segoe UI", 7.5f, FontStyle.Bold)) { e.Graphics.DrawString(W500Localization.ProgramText("Seite ") + printPageNumber.ToString() + " · " + VersionText, footFont, Brushes.Black, left, e.MarginBounds.Bottom - 38); e.Graphics.DrawString(W500Localization.ProgramText(CopyrightText), footFont, Brushes.Black, left, e.MarginBounds.Bottom - 20); }
            // The page number advances only when another page follows. Neither counter is reset
            // here, so the caller must reset both before each print job.
            e.HasMorePages = printRowIndex < printRows.Count;
            if (e.HasMorePages) printPageNumber++;
        }

        /// <summary>
        /// Forwards to W6320DemoOutput.DrawWatermark with the given bounds.
        /// </summary>
        private void DrawDemoWatermark(Graphics graphics, Rectangle bounds)
        {
            W6320DemoOutput.DrawWatermark(graphics, bounds);
        }

        /// <summary>
        /// Writes the ranking as a semicolon-separated file. It shows a message and stops if there
        /// is no competition or no participant. Rows come from BuildRanking rather than printRows,
        /// so the export does not depend on the print state.
        /// </summary>
        private void ExportCsv()
        {
            if (current == null || current.Participants.Count == 0) { W500Localization.ShowMessage("Keine Ergebnisse zum Exportieren vorhanden."); return; }
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Filter = W500Localization.ProgramText("CSV-Datei (*.csv)|*.csv"); d.FileName = SafeFileName(current.Name) + "-Ergebnisliste.csv";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                StringBuilder b = new StringBuilder();
                // In demo mode, a marker line is written before the two header lines.
                if (W6320DemoOutput.IsDemo) b.AppendLine(W500Localization.ProgramText(W6320DemoOutput.CsvMarker));
                b.AppendLine(W500Localization.ProgramText("Software im Entwicklungsstatus;Fehler, Wünsche und Verbesserungsvorschläge;Muster - Software;support@muster-software.example oder alternativ per WhatsApp"));
                b.AppendLine(W500Localization.ProgramText("Platz;Startnummer;Schütze;Verein;Wertungsklasse;Serien;Gesamt;Entscheidung"));
                // Text fields pass through Csv for quoting. Place and total use the invariant
                // culture, so a total of 98.5 is written as "98.5" whatever the system locale.
                foreach (RankedRow rr in BuildRanking()) b.AppendLine(string.Join(";", new string[] { rr.Place.ToString(System.Globalization.CultureInfo.InvariantCulture), Csv(rr.StartNumber), Csv(rr.Name), Csv(rr.Club), Csv(W500Localization.T(rr.ValueClass)), Csv(W500Localization.ProgramText(rr.Series)), rr.Total.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), Csv(W500Localization.ProgramText(rr.Decision)) }));
                // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs
                // detect UTF-8 and show umlauts correctly.
                File.WriteAllText(d.FileName, b.ToString(), new UTF8Encoding(true));
                W500Localization.ShowMessage("CSV-Datei wurde gespeichert.");
            }
        }

        /// <summary>
        /// Always wraps the text in double quotes and doubles any inner quotes, so Müller "Max"
        /// becomes "Müller ""Max""". Quoting keeps semicolons and line breaks inside a field, and
        /// null becomes "".
        /// </summary>
        private string Csv(string text) { return "\"" + (text ?? "").Replace("\"", "\"\"") + "\""; }
        /// <summary>
        /// Replaces every character that is invalid in a file name with an underscore, so "A/B"
        /// becomes "A_B", and falls back to "Wettkampf" when the result is blank. The argument must
        /// not be null, because Replace is called on it directly.
        /// </summary>
        private string SafeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return string.IsNullOrWhiteSpace(name) ? "Wettkampf" : name;
        }

        /// <summary>
        /// Does nothing in read-only mode. Otherwise it creates a competition if none is loaded and
        /// copies the form's values into current, so the template receives the name, date and host
        /// club as currently entered.
        /// </summary>
        private void CreateExcelRegistrationTemplate()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (current == null) NewCompetition();
            ReadControlsToCurrent();
            string guestClub = ChooseGuestClub();
            if (string.IsNullOrWhiteSpace(guestClub)) return;

            // With a competition named "Kreis/Cup" and a guest club "SV A", the suggested name is
            // "Teilnehmermeldung_Kreis_Cup_SV A.xlsx".
            string competition = string.IsNullOrWhiteSpace(current.Name) ? "Wettkampf" : current.Name.Trim();
            string suggested = "Teilnehmermeldung_" + SafeFileName(competition) + "_" + SafeFileName(guestClub) + ".xlsx";

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = W500Localization.ProgramText("Excel-Meldevorlage speichern");
                dialog.Filter = W500Localization.ProgramText("Excel-Arbeitsmappe (*.xlsx)|*.xlsx");
                dialog.FileName = suggested;
                // The remembered folder is used only if it still exists on disk.
                if (!string.IsNullOrWhiteSpace(data.Settings.TemplateFolder) && Directory.Exists(data.Settings.TemplateFolder)) dialog.InitialDirectory = data.Settings.TemplateFolder;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    XlsxLite.WriteRegistrationTemplate(dialog.FileName, competition, current.Date, current.HostClub, guestClub, VersionText);
                    // The folder is remembered, and saved through SaveData, only after the
                    // workbook was written without an exception.
                    data.Settings.TemplateFolder = Path.GetDirectoryName(dialog.FileName) ?? "";
                    SaveData();
                    W500Localization.ShowMessage("Die Excel-Meldevorlage wurde erstellt.\n\n" + dialog.FileName + "\n\nSie kann jetzt per USB-Stick, lokalem Datenträger, E-Mail oder WhatsApp manuell an den Gastverein weitergegeben werden.", "Meldevorlage erstellt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The /select switch opens the folder with the new file highlighted. The path
                    // is quoted so that spaces in it survive.
                    if (W500Localization.ShowMessage("Soll der Zielordner geöffnet werden?", "Ordner öffnen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        Process.Start("explorer.exe", "/select,\"" + dialog.FileName + "\"");
                }
                catch (Exception ex) { W500Localization.ShowMessage("Die Excel-Meldevorlage konnte nicht erstellt werden.\n\n" + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// Returns the guest club for a template, or "" if the user cancels. Clubs are taken
        /// without blanks and deduplicated ignoring case. If none are found, the guest combo's text
        /// is used. Exactly one club is returned without asking; zero or several clubs open a small
        /// dialog with an editable combo box preset to the first club.
        /// </summary>
        private string ChooseGuestClub()
        {
            List<string> clubs = GetCurrentGuestClubs().Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            if (clubs.Count == 0 && !string.IsNullOrWhiteSpace(cmbGuestClub.Text))
                clubs.Add(cmbGuestClub.Text.Trim());

            if (clubs.Count == 1)
                return clubs[0];

            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("Gastverein für Meldevorlage");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(560, 180);
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                TableLayoutPanel p = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(14) };
                p.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                p.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
                p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                p.Controls.Add(new Label { Text = "Gastverein auswählen oder eintragen:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
                ComboBox combo = NewComboEditable();
                foreach (string club in clubs) combo.Items.Add(club);
                if (clubs.Count > 0) combo.Text = clubs[0];
                p.Controls.Add(combo, 0, 1);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                Button ok = MakeButton("Übernehmen", null, true); Button cancel = MakeButton("Abbrechen", null, false);
                // The OK button closes the dialog only when the combo text is not blank; otherwise
                // the dialog stays open.
                ok.Click += delegate { if (!string.IsNullOrWhiteSpace(combo.Text)) { form.DialogResult = DialogResult.OK; form.Close(); } };
                cancel.Click += delegate { form.DialogResult = DialogResult.Cancel; form.Close(); };
                buttons.Controls.Add(ok); buttons.Controls.Add(cancel); p.Controls.Add(buttons, 0, 2); form.Controls.Add(p);
                // Any result other than OK returns "", which the caller treats as a cancel.
                return W400ThemeManager.ShowDialogPrepared(form, this) == DialogResult.OK ? combo.Text.Trim() : "";
            }
        }

        /// <summary>
        /// Reads a filled workbook and merges it in stages: guest club, validation, preview,
        /// confirmation, backup, snapshot, merge, log and save. Nothing in data changes until the
        /// user confirms the import.
        /// </summary>
        private void ImportExcelRegistration()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = W500Localization.ProgramText("Ausgefüllte Excel-Teilnehmermeldung auswählen");
                dialog.Filter = W500Localization.ProgramText("Excel-Arbeitsmappe (*.xlsx)|*.xlsx");
                if (!string.IsNullOrWhiteSpace(data.Settings.TemplateFolder) && Directory.Exists(data.Settings.TemplateFolder)) dialog.InitialDirectory = data.Settings.TemplateFolder;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    RegistrationImportFile import = XlsxLite.ReadRegistrationTemplate(dialog.FileName);
                    // If the workbook names no guest club, the user is asked for one. A blank
                    // answer ends the import before any change is made.
                    if (string.IsNullOrWhiteSpace(import.GuestClub)) import.GuestClub = PromptText("Gastverein", "Name des Gastvereins:", "");
                    if (string.IsNullOrWhiteSpace(import.GuestClub)) return;

                    List<string> errors = new List<string>();
                    List<string> warnings = new List<string>();
                    // Member rows are keyed by Melde-ID, ignoring case, so "a1" and "A1" count as
                    // the same ID.
                    Dictionary<string, Dictionary<string, string>> externalMembers = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var row in import.MemberRows)
                    {
                        string id = Value(row, "Melde-ID"), first = Value(row, "Vorname"), last = Value(row, "Nachname");
                        // A row missing its ID or a name, or repeating an ID already seen, is an
                        // error. Only the first row with a given ID is kept.
                        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(last)) errors.Add(W500Localization.ProgramText("Schützenblatt: Melde-ID, Vorname oder Nachname fehlt."));
                        else if (externalMembers.ContainsKey(id)) errors.Add(W500Localization.ProgramText("Schützenblatt: Melde-ID ") + id + W500Localization.ProgramText(" ist doppelt vorhanden."));
                        else externalMembers[id] = row;
                    }
                    foreach (var row in import.StartRows)
                    {
                        // A start row is an error if its ID or discipline is missing, or if its ID
                        // is absent from the member sheet. An unknown discipline code only
                        // produces a warning, and the code is imported as free text.
                        string id = Value(row, "Melde-ID"), code = NormalizeDisciplineCode(Value(row, "Disziplin"));
                        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(code)) errors.Add(W500Localization.ProgramText("Startblatt: Melde-ID oder Disziplin fehlt."));
                        else if (!externalMembers.ContainsKey(id)) errors.Add(W500Localization.ProgramText("Startblatt: Die Melde-ID ") + id + W500Localization.ProgramText(" ist im Blatt Schützen nicht vorhanden."));
                        if (!string.IsNullOrWhiteSpace(code) && !IsKnownDisciplineCode(code)) warnings.Add(W500Localization.ProgramText("Disziplin") + " " + code + W500Localization.ProgramText(" ist nicht im aktuellen Katalog hinterlegt und wird als freie Angabe übernommen."));
                    }

                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(W500Localization.ProgramText("Wettkampf: ") + import.CompetitionName);
                    sb.AppendLine(W500Localization.ProgramText("Datum: ") + import.CompetitionDate.ToString("dd.MM.yyyy"));
                    sb.AppendLine(W500Localization.ProgramText("Gastverein: ") + import.GuestClub);
                    sb.AppendLine(W500Localization.ProgramText("Schützen: ") + externalMembers.Count.ToString());
                    sb.AppendLine(W500Localization.ProgramText("Starts: ") + import.StartRows.Count.ToString());
                    sb.AppendLine();
                    if (errors.Count > 0)
                    {
                        sb.AppendLine(W500Localization.ProgramText("FEHLER – Import ist noch nicht möglich:"));
                        // Distinct merges identical messages, so many rows missing names produce a
                        // single bullet.
                        foreach (string e in errors.Distinct()) sb.AppendLine("• " + e);
                    }
                    if (warnings.Count > 0)
                    {
                        sb.AppendLine(); sb.AppendLine(W500Localization.ProgramText("HINWEISE:"));
                        foreach (string w in warnings.Distinct()) sb.AppendLine("• " + w);
                    }
                    if (errors.Count == 0) sb.AppendLine(W500Localization.ProgramText("Die Datei ist importbereit."));
                    ShowTextPreview(W500Localization.ProgramText("Importvorschau"), sb.ToString());
                    // The preview is always shown, but any error stops the import. Beyond that,
                    // the merge runs only after an explicit Yes.
                    if (errors.Count > 0) return;
                    if (W500Localization.ShowMessage(string.Format(W500Localization.ProgramText("Sollen die {0} Schützen und {1} Starts jetzt eingelesen werden?"), externalMembers.Count, import.StartRows.Count), "Import bestätigen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // The backup is taken before any change to data, and its returned value is
                    // recorded in the import log details.
                    string backup = CreateW1703ImportSafetyBackup();

                    // This copy is what the catch block hands over for restoring data if the merge
                    // fails.
                    AppData importSnapshot = CloneW1800AppData(data);
                    Dictionary<string, string> createdMemberIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    int newMembers = 0, updatedMembers = 0, newStarts = 0, skippedStarts = 0;
                    try
                    {
                        foreach (var pair in externalMembers)
                        {
                            Dictionary<string, string> row = pair.Value;
                            MemberRecord existing = FindExistingMember(row, import.GuestClub);
                            // A member not found for the guest club is added to data.Members
                            // before it is filled, and the new and updated counters track which
                            // case applied.
                            if (existing == null) { existing = new MemberRecord(); data.Members.Add(existing); newMembers++; } else updatedMembers++;
                            FillMember(existing, row, import.GuestClub, pair.Key);
                            // Maps each Melde-ID from the workbook to the internal member Id,
                            // which the start rows use below.
                            createdMemberIds[pair.Key] = existing.Id;
                            AddClub(import.GuestClub);
                        }
                        foreach (var row in import.StartRows)
                        {
                            string externalId = Value(row, "Melde-ID"), memberId;
                            // Validation has already required every start ID to exist in the
                            // member sheet, so this guard normally skips nothing.
                            if (!createdMemberIds.TryGetValue(externalId, out memberId)) continue;
                            string code = NormalizeDisciplineCode(Value(row, "Disziplin")), execution = W500Localization.Canonical(Value(row, "Ausführung")), sight = W500Localization.Canonical(Value(row, "Visierung")), team = Value(row, "Mannschaft");
                            // A start counts as a duplicate if the same member already has one
                            // with the same competition name, the same calendar date, the same
                            // normalized discipline, execution, sight and team. Comparisons ignore
                            // case and treat null as empty, so importing the same file twice adds
                            // no starts and counts them all as skipped.
                            bool duplicate = data.StartRegistrations.Any(x => x.MemberId == memberId && string.Equals(x.CompetitionName ?? "", import.CompetitionName ?? "", StringComparison.OrdinalIgnoreCase) && x.CompetitionDate.Date == import.CompetitionDate.Date && string.Equals(NormalizeDisciplineCode(x.DisciplineCode), code, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Execution ?? "", execution ?? "", StringComparison.OrdinalIgnoreCase) && string.Equals(x.Sight ?? "", sight ?? "", StringComparison.OrdinalIgnoreCase) && string.Equals(x.Team ?? "", team ?? "", StringComparison.OrdinalIgnoreCase));
                            if (duplicate) { skippedStarts++; continue; }
                            // CompetitionId is set only when the loaded competition matches the
                            // imported name (ignoring case) and date; otherwise the start is
                            // linked by name and date alone. The snapshot fields copy the club's
                            // federation and ID and the member's number for that club as they
                            // stand at import time.
                            data.StartRegistrations.Add(new StartRegistration
                            {
                                MemberId = memberId,
                                CompetitionId = ((current != null && string.Equals(current.Name, import.CompetitionName, StringComparison.OrdinalIgnoreCase) && current.Date.Date == import.CompetitionDate.Date) ? current.Id : ""),
                                CompetitionName = import.CompetitionName,
                                CompetitionDate = import.CompetitionDate,
                                GuestClub = import.GuestClub,
                                FederationSnapshot = W3DataTools.FindByName(data, import.GuestClub) == null ? "" : W3DataTools.FindByName(data, import.GuestClub).Federation,
                                OrganizationIdSnapshot = W3DataTools.FindByName(data, import.GuestClub) == null ? "" : W3DataTools.FindByName(data, import.GuestClub).Id,
                                OrganizationNameSnapshot = import.GuestClub,
                                MemberNumberSnapshot = data.Memberships.Where(m=>m != null && m.MemberId == memberId && string.Equals(m.OrganizationName,import.GuestClub,StringComparison.OrdinalIgnoreCase)).Select(m=>m.MemberNumber).FirstOrDefault() ?? "",
                                DisciplineCode = code,
                                Execution = execution,
                                Sight = sight,
                                Team = team,
                                Note = Value(row, "Bemerkung"),
                                ImportedAt = DateTime.Now
                            });
                            newStarts++;
                        }
                        // The workbook's folder becomes the default folder for the next template
                        // or import dialog.
                        data.Settings.TemplateFolder = Path.GetDirectoryName(dialog.FileName) ?? data.Settings.TemplateFolder;
                        // NewRecords adds new members and new starts together, while
                        // UpdatedRecords counts only members that already existed.
                        data.ImportLogs.Add(new ImportLogRecord { SourceSystem = "Excel", SourceFile = dialog.FileName, ImportType = "Teilnehmermeldung", NewRecords = newMembers + newStarts, UpdatedRecords = updatedMembers, SkippedRecords = skippedStarts, Details = "Gastverein: " + import.GuestClub + "; Wettkampf: " + import.CompetitionName + "; Sicherung: " + backup });
                        // This runs before SaveData, so any changes it makes are saved together
                        // with the import.
                        UpdateW2007FromRegistrationImport(import);
                        SaveData();
                        W500Localization.ShowMessage("Import abgeschlossen.\n\nNeue Schützen: " + newMembers + "\nVorhandene Schützen ergänzt/zugeordnet: " + updatedMembers + "\nNeue Starts: " + newStarts + "\nDoppelte Starts übersprungen: " + skippedStarts, "Teilnehmermeldung importiert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        ShowMembersAndStarts();
                    }
                    catch(Exception importEx)
                    {
                        // Any exception during the merge goes to RecoverFailedDataMutation with
                        // the snapshot. Its returned text is appended to the message, and the
                        // exception is rethrown so the outer catch shows it to the user.
                        string restore=RecoverFailedDataMutation(importSnapshot,importEx,"Excel-Import");
                        throw new InvalidOperationException(importEx.Message + restore, importEx);
                    }
                }
                catch (Exception ex) { W500Localization.ShowMessage("Die Meldedatei konnte nicht eingelesen werden.\n\n" + ex.Message, "Importfehler", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// Copies one member row onto a member record, passing each field's imported and current
        /// values through Prefer. It then makes sure the member's club exists as an organization,
        /// gives the member a user code, and links the member to that organization through a
        /// membership.
        /// </summary>
        private void FillMember(MemberRecord member, Dictionary<string, string> row, string club, string externalId)
        {
            // ExternalId is always replaced with the Melde-ID from this import.
            member.ExternalId = externalId;
            member.FirstName = Prefer(Value(row, "Vorname"), member.FirstName);
            member.LastName = Prefer(Value(row, "Nachname"), member.LastName);
            member.BirthDate = Prefer(NormalizeDateText(Value(row, "Geburtsdatum")), member.BirthDate);
            member.Gender = Prefer(W500Localization.Canonical(Value(row, "Geschlecht")), member.Gender);
            member.Club = Prefer(club, member.Club);
            member.MemberNumber = Prefer(Value(row, "Mitgliedsnummer"), member.MemberNumber);
            member.FederationNumber = Prefer(Value(row, "Verbandsnummer"), member.FederationNumber);
            member.StateFederationNumber = Prefer(Value(row, "Landesverbandsnummer"), member.StateFederationNumber);
            member.Email = Prefer(Value(row, "E-Mail"), member.Email);
            member.Phone = Prefer(Value(row, "Telefon"), member.Phone);
            // Aktiv changes the flag only when the cell is not blank. A canonical "Nein" (any
            // case) or "0" makes the member inactive, and any other value such as "ja" makes the
            // member active.
            string active = Value(row, "Aktiv"); if (!string.IsNullOrWhiteSpace(active)) { string a = W500Localization.Canonical(active.Trim()); member.Active = !a.Equals("Nein", StringComparison.OrdinalIgnoreCase) && a != "0"; }
            member.Note = Prefer(Value(row, "Bemerkung"), member.Note);
            // W1703: Aufgenommene Mitglieder erhalten systemweite Kennung und Mitgliedschaft.
            OrganizationRecord orgRecord=W3DataTools.FindByName(data,member.Club);
            // A club name not found among the organizations creates a new organization that takes
            // the next organization code.
            if(orgRecord==null && !string.IsNullOrWhiteSpace(member.Club))
            {
                orgRecord=new OrganizationRecord{OrganizationCode=W3DataTools.NextOrganizationCode(data),Name=member.Club,ShortName=member.Club,OrganizationType="Verein / lokale Organisation",Federation=""};
                data.Organizations.Add(orgRecord);
            }
            // A user code is assigned only once. Its prefix is the organization code, or the
            // software organization ID when there is no organization or it has no code.
            if(string.IsNullOrWhiteSpace(member.UserCode))member.UserCode=W3DataTools.NextUserCode(data,orgRecord==null||string.IsNullOrWhiteSpace(orgRecord.OrganizationCode)?W1703EditionConfig.SoftwareOrganizationId:orgRecord.OrganizationCode);
            // An existing membership is matched by organization ID or, ignoring case, by
            // organization name.
            MembershipRecord ms=data.Memberships.FirstOrDefault(x=>x!=null&&x.MemberId==member.Id&&((orgRecord!=null&&x.OrganizationId==orgRecord.Id)||string.Equals(x.OrganizationName,member.Club,StringComparison.OrdinalIgnoreCase)));
            if(ms==null&&orgRecord!=null)
            {
                // A new membership is primary only if the member has no other membership.
                // SortOrder grows in steps of 10, so a member who already has two memberships gets
                // 30.
                ms=new MembershipRecord{MemberId=member.Id,Federation=orgRecord.Federation,OrganizationId=orgRecord.Id,OrganizationName=orgRecord.Name,MemberNumber=member.MemberNumber,IsPrimary=!data.Memberships.Any(x=>x!=null&&x.MemberId==member.Id),SortOrder=data.Memberships.Count(x=>x!=null&&x.MemberId==member.Id)*10+10};
                data.Memberships.Add(ms);
            }
            else if(ms!=null&&!string.IsNullOrWhiteSpace(member.MemberNumber))ms.MemberNumber=member.MemberNumber;
            // The revision rises by one with a floor, so 0 and 1 both become 2 and 5 becomes 6.
            member.ModifiedAt=DateTime.Now; member.Revision=Math.Max(1,member.Revision)+1;
        }
    }
}
