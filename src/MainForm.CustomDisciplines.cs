/*
 * Moves start registrations into the open competition, imports members from a CSV file, edits
 * custom disciplines in a modal dialog and opens the certificate dialog. All of it works on the
 * shared `data` store and the open competition in `current`. Writing paths first check
 * `readOnlyMode`, and some also call `ReadControlsToCurrent` so on-screen edits are included. The
 * competition transfer works on a clone and commits it through `KrhCommitCompetition`. The CSV
 * import and the discipline editor change `data` in place and persist with `SaveData`. Inside the
 * discipline editor, the event handlers share one `selected` record, and the `refresh` and `clear`
 * closures keep the list and the form in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns how many participants were added, and 0 when a guard stops it, nothing matches
        /// or the commit fails. The current competition must have a complete scoring setup and a
        /// discipline code.
        /// </summary>
        private int TransferMatchingStartsToCurrentCompetition()
        {
            // The read-only check runs before any other check or UI read.
            if (readOnlyMode) { ShowExpiredNotice(); return 0; }
            if (current == null) { W500Localization.ShowMessage("Bitte zuerst einen Wettkampf anlegen oder öffnen."); return 0; }
            // KrhRequireWritable reports a blocked write by throwing, so the exception becomes an
            // error dialog and a 0 result.
            try { KrhRequireWritable(true); }
            catch (Exception ex) { KrhShowError(this, ex); return 0; }
            // On-screen edits are pulled into `current` first, so the scoring check and the clone
            // both see what the user typed.
            ReadControlsToCurrent();
            if (!HasCompleteScoringConfiguration(current))
            {
                W500Localization.ShowMessage("Bitte zuerst die Wertungsfelder Serien, Schüsse je Serie und Maximalwert vollständig mit Werten größer als 0 eintragen.", "Wertungsdaten fehlen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 0;
            }
            // Both sides of the discipline comparison below go through NormalizeDisciplineCode, so
            // registrations and the competition are compared in the same form.
            string currentCode = NormalizeDisciplineCode(current.DisciplineCode);
            if (string.IsNullOrWhiteSpace(currentCode))
            {
                W500Localization.ShowMessage("Bitte zuerst eine Disziplin für den aktuellen Wettkampf auswählen.");
                return 0;
            }
            // A registration counts only when its discipline matches and one of three things is
            // true: it has no competition id, its id equals the current id, or its name matches
            // case-insensitively and falls on the same calendar date.
            var starts = data.StartRegistrations
                .Where(x => NormalizeDisciplineCode(x.DisciplineCode) == currentCode
                    && (string.IsNullOrWhiteSpace(x.CompetitionId)
                        || x.CompetitionId == current.Id
                        || (string.Equals(x.CompetitionName, current.Name, StringComparison.OrdinalIgnoreCase) && x.CompetitionDate.Date == current.Date.Date)))
                .ToList();

            // Participants are added to a clone, so `current` stays untouched if nothing is
            // imported or the commit throws.
            var updated = KrhClone(current);
            // The next start number is one past the highest numeric start number, and never below
            // 1. Non-numeric numbers are ignored. For example, "3", "7" and "A2" give 8.
            int next = 1;
            foreach (var participant in updated.Participants)
                if (participant != null && int.TryParse(participant.StartNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out int existing))
                    next = Math.Max(next, existing + 1);
            int imported = 0;
            foreach (var start in starts)
            {
                // Registrations whose member is no longer in `data.Members` are skipped silently.
                var member = data.Members.FirstOrDefault(x => x.Id == start.MemberId);
                if (member == null) continue;
                // Duplicates are found by first name, last name and club, ignoring case. The check
                // runs against the growing clone, so two registrations for the same member add
                // only one participant.
                bool alreadyPresent = updated.Participants.Any(x => string.Equals(x.FirstName, member.FirstName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.LastName, member.LastName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Club, member.Club, StringComparison.OrdinalIgnoreCase));
                if (alreadyPresent) continue;
                // New participants start with empty series values. The value class comes from the
                // member and the competition date. The note joins team and note with " · " and
                // drops blank parts, so Team "A" with an empty note gives "A".
                updated.Participants.Add(new ParticipantResult
                {
                    StartNumber = (next++).ToString(CultureInfo.InvariantCulture),
                    FirstName = member.FirstName,
                    LastName = member.LastName,
                    Club = member.Club,
                    BirthDate = member.BirthDate,
                    Gender = member.Gender,
                    ValueClass = DetermineValueClass(member, current.Date),
                    Execution = start.Execution,
                    Sight = start.Sight,
                    Team = start.Team,
                    SeriesValues = new List<decimal>(),
                    Note = string.Join(" · ", new[] { start.Team, start.Note }.Where(x => !string.IsNullOrWhiteSpace(x)))
                });
                imported++;
            }
            // The commit runs only when something was added. If it fails, the method returns 0
            // even though participants were counted.
            if (imported > 0)
            {
                try
                {
                    KrhCommitCompetition(updated, true, null);
                }
                catch (Exception ex) { KrhShowError(this, ex); return 0; }
                RefreshParticipantViews();
                W500Localization.ShowMessage(imported + " passende Starts wurden in den aktuellen Wettkampf übernommen.");
            }
            else W500Localization.ShowMessage("Es wurden keine neuen passenden Starts gefunden.");
            return imported;
        }

        /// <summary>
        /// Returns one past the highest numeric start number in `current`, starting from 0, so a
        /// competition with no numeric numbers gets "1".
        /// </summary>
        private string NextStartNumber()
        {
            int next = 0;
            foreach (var p in current.Participants)
                if (int.TryParse(p.StartNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                    next = Math.Max(next, n);
            return (next + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false when read-only, cancelled or the file has no data rows. It returns true
        /// after saving, even if every row was skipped.
        /// </summary>
        private bool ImportMembersCsv()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return false; }
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = W500Localization.ProgramText("CSV-Datei (*.csv)|*.csv|Textdatei (*.txt)|*.txt");
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                var lines = ReadCsvLinesUtf8First(dialog.FileName);
                // A single line is only the header row, so it holds no records.
                if (lines.Length < 2) { W500Localization.ShowMessage("Die Datei enthält keine Datensätze."); return false; }
                // The separator is picked by counting characters in the header line, and ties go
                // to ';'. A header with neither character is therefore read as
                // semicolon-separated.
                char delimiter = lines[0].Count(c => c == ';') >= lines[0].Count(c => c == ',') ? ';' : ',';
                // Header names are trimmed and lose trailing '*' characters. They then pass
                // through W500Localization.Canonical, and the results are the keys that Value
                // looks up.
                var headers = ParseDelimitedLine(lines[0], delimiter).Select(x => W500Localization.Canonical(x.Trim().TrimEnd('*'))).ToList();
                int added = 0, updated = 0;
                for (int i = 1; i < lines.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i])) continue;
                    var cells = ParseDelimitedLine(lines[i], delimiter);
                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Short rows are padded with "" and extra cells are dropped. If two columns
                    // share a header, the later one wins.
                    for (int j = 0; j < headers.Count; j++) row[headers[j]] = j < cells.Count ? cells[j].Trim() : "";
                    // Rows without both first and last name are skipped and not counted as added
                    // or updated.
                    if (string.IsNullOrWhiteSpace(Value(row, "Vorname")) || string.IsNullOrWhiteSpace(Value(row, "Nachname"))) continue;
                    // Prefer chooses between the row's club and a fallback. The fallback is the
                    // default host club from settings when it is editable, and FixedHostClub
                    // otherwise.
                    string clubName = Prefer(Value(row, "Verein"), HostClubEditable ? data.Settings.DefaultHostClub : FixedHostClub);
                    var existing = FindExistingMember(row, clubName);
                    // A new member is added to the list before FillMember runs, so it is stored
                    // even though it is filled afterwards.
                    if (existing == null) { existing = new MemberRecord(); data.Members.Add(existing); added++; }
                    else updated++;
                    FillMember(existing, row, clubName, Value(row, "Melde-ID"));
                    AddClub(clubName);
                }
                // Data is saved once after the whole file, not per row.
                SaveData();
                W500Localization.ShowMessage("CSV-Import abgeschlossen.\nNeue Schützen: " + added + "\nVorhandene ergänzt/zugeordnet: " + updated);
                return true;
            }
        }

        /// <summary>
        /// Splits one CSV line. A quote toggles quoted mode and is not kept. Inside quotes, a
        /// doubled quote becomes one literal quote, and the separator only splits outside quotes.
        /// For example, a;"b;c";"x""y" gives a, b;c and x"y. A null or empty line gives one empty
        /// field. The local `current` hides the form field inside this method.
        /// </summary>
        private List<string> ParseDelimitedLine(string line, char delimiter)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < (line ?? "").Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else inQuotes = !inQuotes;
                }
                else if (c == delimiter && !inQuotes) { result.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
            result.Add(current.ToString());
            return result;
        }

        /// <summary>
        /// The strict UTF-8 decoder throws on invalid bytes instead of replacing them. Files that
        /// are not valid UTF-8 are then read again with Encoding.Default.
        /// </summary>
        private static string[] ReadCsvLinesUtf8First(string path)
        {
            try
            {
                return File.ReadAllLines(path, new UTF8Encoding(false, true));
            }
            catch (DecoderFallbackException)
            {
                return File.ReadAllLines(path, Encoding.Default);
            }
        }
        /// <summary>
        /// Modal editor for custom disciplines. The left side holds the scope selector, the hidden
        /// filter and the list. The right side holds the edit form, an identity label and the
        /// buttons.
        /// </summary>
        private void ShowCustomDisciplines()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            using (var dialog = new Form())
            {
                dialog.Text = W6400Text.T("CustomDisciplineEditor");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(1160, 650);
                dialog.MinimumSize = new Size(940, 560);
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.AutoScroll = false;
                W5209ResponsiveLayout.SuppressOuterFormScroll(dialog);
                // FixedPanel keeps the list side at its width while the dialog resizes.
                var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 335, FixedPanel = FixedPanel.Panel1 };
                var viewMode = new ComboBox { Dock = DockStyle.Top, Height = 34, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5F), Tag = "NO_LOCALIZE" };
                viewMode.Items.AddRange(new object[] { W6400Text.T("OnlyMine"), W6400Text.T("AllCustom") });
                viewMode.SelectedIndex = 0;
                var showHidden = new CheckBox { Dock = DockStyle.Top, Height = 32, Text = W6400Text.T("ShowHiddenDisciplines"), Padding = new Padding(4, 3, 0, 0), Tag = "NO_LOCALIZE" };
                var list = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F), Tag = "NO_LOCALIZE" };
                split.Panel1.Padding = new Padding(10);
                // WinForms docks controls in reverse order of adding. The scope box added last
                // ends up on top, the checkbox below it, and the Fill list takes the rest.
                split.Panel1.Controls.Add(list);
                split.Panel1.Controls.Add(showHidden);
                split.Panel1.Controls.Add(viewMode);
                var grid = new TableLayoutPanel
                {
                    Name = "WCustomDisciplinesTable",
                    Tag = "W5209-NoAutoScroll",
                    Dock = DockStyle.Fill,
                    ColumnCount = 4,
                    RowCount = 8,
                    Padding = new Padding(12),
                    GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
                    AutoScroll = false,
                    AutoScrollMinSize = Size.Empty
                };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                // Rows 0 to 5 are fixed at 42 pixels. Row 6 (the note) takes the remaining height,
                // and row 7 holds the buttons, which makes up the eight rows declared.
                for (int i = 0; i < 6; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
                var code = NewText();
                var name = NewText();
                var weapon = NewCombo(); weapon.Items.AddRange(new object[] { "Bogen", "Armbrust" });
                W500Localization.SetToolTip(fieldToolTip, code, "Kennung der eigenen Disziplin. Der Punkt ist das bevorzugte Trennzeichen, zum Beispiel K.23.LV. Leerzeichen, Bindestrich und Schrägstrich werden bei der Sortierung ebenfalls erkannt.");
                var caliber = NewText();
                var distance = NewText();
                var series = NewNumber(1, 100, 1);
                var shots = NewNumber(1, 500, 10);
                // The maximum per shot may use one decimal place, within 1 to 100.
                var max = NewNumber(1, 100, 10); max.DecimalPlaces = 1;
                var time = NewText();
                var position = NewText();
                var target = NewText();
                var note = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.None, WordWrap = true };
                AddCompactPairRow(grid, 0, "", "Kürzel", code, "", "Sportgeräteart", weapon);
                AddCompactWideRow(grid, 1, "", "Bezeichnung", name);
                AddCompactPairRow(grid, 2, "", "Ausrüstung", caliber, "", "Entfernung", distance);
                // The three scoring fields share row 3 in a nested six-column table that spans all
                // four outer columns.
                var scoreGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, Margin = new Padding(0), GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
                scoreGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70)); scoreGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
                scoreGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120)); scoreGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
                scoreGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125)); scoreGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
                scoreGrid.Controls.Add(NewRightLabel("Serien"), 0, 0); scoreGrid.Controls.Add(series, 1, 0);
                scoreGrid.Controls.Add(NewRightLabel("Schüsse je Serie"), 2, 0); scoreGrid.Controls.Add(shots, 3, 0);
                scoreGrid.Controls.Add(NewRightLabel("Max. je Schuss"), 4, 0); scoreGrid.Controls.Add(max, 5, 0);
                grid.Controls.Add(scoreGrid, 0, 3); grid.SetColumnSpan(scoreGrid, 4);
                AddCompactPairRow(grid, 4, "", "Zeit", time, "", "Anschlag", position);
                AddCompactWideRow(grid, 5, "", "Scheibe", target);
                AddCompactWideRow(grid, 6, "", "Bemerkung", note);
                var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, GrowStyle = TableLayoutPanelGrowStyle.FixedSize, AutoScroll = false, Margin = new Padding(0), Padding = new Padding(0) };
                for (int i = 0; i < 4; i++) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
                var newButton = MakeButton(W6400Text.T("New"), null, false);
                var save = MakeButton(W6400Text.T("Save"), null, true);
                var hide = MakeButton(W6400Text.T("Hide"), null, false);
                var back = MakeButton(W6400Text.T("Back"), null, false); back.Name = "WCustomDisciplinesBack";
                var toolbarButtons = new Button[] { newButton, save, hide, back };
                for (int col = 0; col < toolbarButtons.Length; col++)
                {
                    var button = toolbarButtons[col];
                    button.AutoSize = false; button.MinimumSize = Size.Empty; button.Dock = DockStyle.Fill; button.Margin = new Padding(4, 3, 4, 3);
                    buttons.Controls.Add(button, col, 0);
                }
                grid.Controls.Add(buttons, 0, 7);
                grid.SetColumnSpan(buttons, 4);
                var identity = new Label { Dock = DockStyle.Top, Height = 54, Padding = new Padding(16, 7, 10, 4), Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(55, 65, 81), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                SetW6400Help(viewMode, "TipDisciplineScope");
                SetW6400Help(showHidden, "TipShowHidden");
                SetW6400Help(list, "TipDisciplineEditorList");
                SetW6400Help(newButton, "TipDisciplineNew");
                SetW6400Help(save, "TipDisciplineSave");
                SetW6400Help(hide, "TipDisciplineHideAction");
                SetW6400Help(identity, "DefDisciplineId");
                // The grid is added before the Top-docked identity label, so the label sits above
                // it and the grid fills the rest.
                split.Panel2.Controls.Add(grid);
                split.Panel2.Controls.Add(identity);
                dialog.Controls.Add(split);

                // Shared by all handlers below. Null means the form describes a new record.
                CustomDisciplineRecord selected = null;
                // Rebuilds the list. Scope index 0 keeps only records submitted by the current
                // customer, and hidden records are dropped unless the checkbox is set. Sorting
                // uses the natural code key, then the raw code, then the name.
                Action refresh = () =>
                {
                    list.Items.Clear();
                    IEnumerable<CustomDisciplineRecord> records = data.CustomDisciplines.Where(x => x != null);
                    if (viewMode.SelectedIndex == 0)
                        records = records.Where(W6400FreeDisciplineService.IsSubmittedByCurrentCustomer);
                    if (!showHidden.Checked) records = records.Where(x => !x.Hidden);
                    foreach (var record in records.OrderBy(x => NaturalDisciplineSortKey(x.Code), StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Code, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)) list.Items.Add(record);
                    list.DisplayMember = nameof(CustomDisciplineRecord.SelectionText);
                };
                // Resets the form to a new record with a proposed code. Hide is disabled because
                // there is nothing to hide.
                Action clear = () =>
                {
                    selected = null; code.Text = NextCustomCode(); name.Text = ""; weapon.SelectedIndex = 0; caliber.Text = ""; distance.Text = ""; series.Value = 1; shots.Value = 10; max.Value = 10; time.Text = ""; position.Text = ""; target.Text = ""; note.Text = "";
                    identity.Text = W6400Text.F("NewOwnDiscipline", W1703EditionConfig.CustomerId);
                    hide.Text = W6400Text.T("Hide"); hide.Enabled = false;
                };
                // EnsureMetadata runs before the fields and identity are read from the record.
                // Numeric values go through Clamp with each control's Minimum and Maximum, since
                // NumericUpDown.Value throws for values outside that range.
                list.SelectedIndexChanged += (s, e) => {
                    selected = list.SelectedItem as CustomDisciplineRecord;
                    if (selected == null) return;
                    W6400FreeDisciplineService.EnsureMetadata(selected);
                    code.Text = selected.Code; name.Text = selected.Name; weapon.Text = selected.WeaponType; caliber.Text = selected.Caliber; distance.Text = selected.Distance; series.Value = Clamp(selected.SeriesCount, series.Minimum, series.Maximum); shots.Value = Clamp(selected.ShotsPerSeries, shots.Minimum, shots.Maximum); max.Value = Clamp(selected.MaxPerShot, max.Minimum, max.Maximum); time.Text = selected.TimeText; position.Text = selected.Position; target.Text = selected.Target; note.Text = selected.Note;
                    identity.Text = W6400Text.T("DisciplineIdLabel") + ": " + selected.DisciplineId + "\r\n" + W6400Text.T("CreatorLabel") + ": " + selected.OwnerCustomerId + (string.IsNullOrWhiteSpace(selected.OriginDisciplineId) ? "" : " · " + W6400Text.T("OriginLabel") + ": " + selected.OriginDisciplineId);
                    hide.Text = selected.Hidden ? W6400Text.T("ShowAgain") : W6400Text.T("Hide"); hide.Enabled = true;
                };
                newButton.Click += (s, e) => clear();
                // Builds a fresh record from the form and keeps the selected record's RuleVersion.
                // SaveEditedRecord then decides whether the selected record is updated or a
                // variant is created.
                save.Click += (s, e) =>
                {
                    if (string.IsNullOrWhiteSpace(code.Text) || string.IsNullOrWhiteSpace(name.Text)) { W500Localization.ShowMessage(W6400Text.T("EnterCodeAndName")); return; }
                    var edited = new CustomDisciplineRecord { Code = code.Text.Trim(), Name = name.Text.Trim(), WeaponType = weapon.Text, Caliber = caliber.Text.Trim(), Distance = distance.Text.Trim(), SeriesCount = (int)series.Value, ShotsPerSeries = (int)shots.Value, MaxPerShot = max.Value, TimeText = time.Text.Trim(), Position = position.Text.Trim(), Target = target.Text.Trim(), Note = note.Text.Trim(), RuleVersion = selected == null ? "" : selected.RuleVersion };
                    // Compares SemanticHash before and after, ignoring case. It is false when
                    // nothing is selected.
                    bool ruleOrScoringChanged = selected != null && !string.Equals(W6400FreeDisciplineService.SemanticHash(selected), W6400FreeDisciplineService.SemanticHash(edited), StringComparison.OrdinalIgnoreCase);
                    // Changing the rules of a record owned by another customer forces a variant
                    // instead of an edit.
                    bool forcedVariant = selected != null && !W6400FreeDisciplineService.IsOwnedByCurrentCustomer(selected) && ruleOrScoringChanged;
                    bool generatedCode = false;
                    // For a forced variant, any code collision, including with the selected record
                    // itself, gets a new code from NextCustomCode, which is shown in the field.
                    // For example, a foreign F004 edited without renaming gets a fresh F-code.
                    if (forcedVariant && data.CustomDisciplines.Any(x => x != null && string.Equals(x.Code, edited.Code, StringComparison.OrdinalIgnoreCase)))
                    {
                        edited.Code = NextCustomCode(); code.Text = edited.Code; generatedCode = true;
                    }
                    // Outside a forced variant, the code must be unique among the other records.
                    // The selected record is excluded, so saving it under its own code passes.
                    if (!forcedVariant && data.CustomDisciplines.Any(x => !ReferenceEquals(x, selected) && string.Equals(x.Code, edited.Code, StringComparison.OrdinalIgnoreCase)))
                    {
                        W500Localization.ShowMessage(W6400Text.T("CodeAlreadyExists")); return;
                    }
                    // Snapshot of all data taken before the change, handed to the recovery routine
                    // if saving throws.
                    var before = CloneW1800AppData(data);
                    bool variantCreated;
                    try
                    {
                        // The returned record becomes the selection. `variantCreated` chooses the
                        // success message.
                        selected = W6400FreeDisciplineService.SaveEditedRecord(data.CustomDisciplines, selected, edited, out variantCreated);
                        SaveData();
                    }
                    catch (Exception ex)
                    {
                        // After a failure the recovery text is appended to the error. The
                        // selection is dropped and the list, form and main discipline choices are
                        // rebuilt.
                        string recovery = RecoverW6400DisciplineMutation(before, ex, "Freie-Disziplin-Bearbeitung");
                        selected = null;
                        refresh();
                        clear();
                        RefreshDisciplineChoices(true, false);
                        W500Localization.ShowMessage(dialog, W6400Text.T("DisciplineChangeFailed") + "\r\n\r\n" + ex.Message + recovery, W6400Text.T("CustomDisciplineEditor"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // The main form's discipline choices are refreshed too, so the change shows
                    // outside the dialog.
                    refresh(); RefreshDisciplineChoices(true, false);
                    string message = variantCreated ? W6400Text.T("ForeignVariantSaved") : W6400Text.T("CustomDisciplineSaved");
                    if (generatedCode) message += "\r\n\r\n" + W6400Text.F("AutomaticCodeAssigned", edited.Code);
                    W500Localization.ShowMessage(message);
                };
                // Toggles visibility. Only hiding asks for confirmation, with No as the default
                // button.
                hide.Click += (s, e) => {
                    if (selected == null) return;
                    bool restore = selected.Hidden;
                    if (!restore && W500Localization.ShowMessage(W6400Text.T("HideDisciplinePrompt"), W6400Text.T("HideDisciplineTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    // Same snapshot and recovery pattern as saving.
                    var before = CloneW1800AppData(data);
                    try { if (restore) W6400FreeDisciplineService.Restore(selected); else W6400FreeDisciplineService.Hide(selected); SaveData(); }
                    catch (Exception ex)
                    {
                        string recovery = RecoverW6400DisciplineMutation(before, ex, "Freie-Disziplin-Sichtbarkeit");
                        selected = null;
                        refresh();
                        clear();
                        RefreshDisciplineChoices(true, false);
                        W500Localization.ShowMessage(dialog, W6400Text.T("DisciplineChangeFailed") + "\r\n\r\n" + ex.Message + recovery, W6400Text.T("CustomDisciplineEditor"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // On success the list is rebuilt and the form reset, so no record stays
                    // selected.
                    refresh(); clear(); RefreshDisciplineChoices(true, false);
                };
                back.Click += (s, e) => dialog.Close();
                // Changing the scope or the hidden filter drops the selection, because the record
                // may no longer be listed.
                viewMode.SelectedIndexChanged += (s, e) => { selected = null; refresh(); clear(); };
                showHidden.CheckedChanged += (s, e) => { selected = null; refresh(); clear(); };
                // The list is filled and the form reset before the dialog is shown.
                refresh(); clear();
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }

        /// <summary>
        /// Takes the trailing digits of every custom code, the highest value plus one, padded to
        /// three digits after "F". Codes F003, K.23.LV and ABC give max(3, 23) = 23, so "F024".
        /// With no trailing digits the result is "F001". Past 999 the number simply gets longer,
        /// for example F1000.
        /// </summary>
        private string NextCustomCode()
        {
            int n = 0;
            foreach (var x in data.CustomDisciplines)
            {
                // The dollar anchor limits the match to digits at the very end of the code.
                var m = System.Text.RegularExpressions.Regex.Match(x.Code ?? "", @"(\d+)$");
                if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) n = Math.Max(n, v);
            }
            return "F" + (n + 1).ToString("000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Does nothing unless the certificate creator is enabled. An open, writable competition
        /// first gets the on-screen values, so both pages start from them.
        /// </summary>
        private void ShowCertificateCreator()
        {
            if (!CertificateCreatorEnabled) return;
            if (current != null && !readOnlyMode) ReadControlsToCurrent();
            using (var dialog = new Form())
            {
                dialog.Text = W500Localization.ProgramText("Urkunden und Teilnahmebescheinigungen – Eigentümerversion");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(1180, 820);
                dialog.MinimumSize = new Size(980, 700);
                var tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F) };
                // Both tab pages are built against the dialog, so they can use it as owner.
                tabs.TabPages.Add(BuildAutomaticCertificatePage(dialog));
                tabs.TabPages.Add(BuildManualCertificatePage(dialog));
                dialog.Controls.Add(tabs);
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }
    }
}
