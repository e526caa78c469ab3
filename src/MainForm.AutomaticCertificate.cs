/*
 * Builds a tab page for printing certificates for ranked shooters. It reads the ranking once,
 * shows it in a grid with a tick box per row, and wires buttons that tick rows by place range, all
 * rows or none. Lambdas capture the grid, the place fields, the document type box, the body text
 * box and a copied list of placement text rules, and they read these values at click time. Print
 * and preview gather the ticked rows into print items, build one print document from them and
 * dispose it when the call returns. Text rules are copied from normalized settings, so the page
 * edits only its own list until the texts are saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns a page that is not yet attached to anything; owner is the parent for dialogs and
        /// is closed by the back button. All state lives in locals captured by lambdas, so each
        /// call gives an independent page with its own selection and its own rule copy.
        /// </summary>
        private TabPage BuildAutomaticCertificatePage(Form owner)
        {
            TabPage page = new TabPage("MILELOR-10-01-00 Platzierte automatisch");
            // Five rows: header text, grid, the two selection rows sized to their content, a fixed
            // 220 px options area and a fixed 70 px footer; the grid row is the only percentage
            // row, so it is the one that shrinks when space runs out.
            TableLayoutPanel p = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(12) };
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            p.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));

            // Falls back to a localized placeholder when there is no current competition or its
            // name is empty or only whitespace.
            string competitionName = current == null || string.IsNullOrWhiteSpace(current.Name) ? W500Localization.ProgramText("Kein Wettkampf gewählt") : current.Name;
            Label info = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Text = W500Localization.ProgramText("Wettkampf: ") + competitionName + W500Localization.ProgramText("\r\nDie Platzierungen, Namen, Vereine, Wertungsklassen und Ergebnisse werden direkt aus der Rangliste übernommen."),
                Tag = "NO_LOCALIZE"
            };
            p.Controls.Add(info, 0, 0);

            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                GridColor = Color.FromArgb(148, 163, 184),
                BorderStyle = BorderStyle.FixedSingle,
                EnableHeadersVisualStyles = false
            };
            grid.BorderStyle = BorderStyle.None;
            grid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(30, 41, 59);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(37, 99, 235);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);

            // The tick box column is added first and is the only editable column; the
            // CellValueChanged handler below finds it by index 0, so it must stay in this
            // position.
            DataGridViewCheckBoxColumn colPrint = new DataGridViewCheckBoxColumn { Name = "Print", HeaderText = "Drucken", FillWeight = 42, MinimumWidth = 62 };
            grid.Columns.Add(colPrint);
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Place", HeaderText = "Platz", ReadOnly = true, FillWeight = 40, MinimumWidth = 55 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Schütze", ReadOnly = true, FillWeight = 115, MinimumWidth = 140 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Club", HeaderText = "Verein", ReadOnly = true, FillWeight = 100, MinimumWidth = 120 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ValueClass", HeaderText = "Wertungsklasse", ReadOnly = true, FillWeight = 95, MinimumWidth = 120 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Result", HeaderText = "Ergebnis", ReadOnly = true, FillWeight = 60, MinimumWidth = 80 });

            // The ranking is taken once when the page is built, so later result changes appear
            // only after the page is built again.
            List<RankedRow> ranking = BuildRanking();
            foreach (RankedRow r in ranking)
            {
                // Values follow the column order, and rows with place 3 or better start ticked.
                // The total uses the current culture's decimal separator and at most two decimals,
                // so 287.50 shows as 287,5 under a German culture and 290 shows as 290.
                int idx = grid.Rows.Add(new object[] { r.Place <= 3, r.Place, r.Name, r.Club, r.ValueClass, r.Total.ToString("0.##") });
                // The RankedRow is kept on the row so the handlers can read Place and Total
                // directly instead of parsing the displayed text.
                grid.Rows[idx].Tag = r;
            }

            // Die Ergebnisliste enthält viele Spalten. Damit der Button-Bereich und der
            // Urkundentext-Bereich nicht durch die Rangliste verschluckt werden, wird nur
            // die Liste elastisch verkleinert.
            W2309FixedInsetPanel gridFrame = new W2309FixedInsetPanel(1, 3, 1, 1, true);
            gridFrame.FixMargin(new Padding(3), 4);
            gridFrame.AddContent(grid);
            p.Controls.Add(gridFrame, 0, 1);

            // Buttons liegen jetzt als feste 52/52-Pixelzeilen direkt unter der Rangliste.
            W10ButtonLiftTableLayoutPanel selectionRows = new W10ButtonLiftTableLayoutPanel(5.0) { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 2, Padding = new Padding(0, 4, 0, 0) };
            selectionRows.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            selectionRows.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

            // 1. Bereichzeile
            W10StationaryFlowLayoutPanel rankRangeRow = new W10StationaryFlowLayoutPanel(5) { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = false, Padding = new Padding(0, 2, 0, 0) };
            Label labelPlaceFrom = new Label { AutoSize = true, Text = "Plätze je Wertungsklasse:", Margin = new Padding(0, 9, 8, 0), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
            Label fromText = new Label { AutoSize = true, Text = "von", Margin = new Padding(0, 9, 5, 0) };
            // Minimum 1 keeps both bounds at 1 or higher, so a range can never include a place of
            // 0 or below.
            NumericUpDown numPlaceFrom = new NumericUpDown { Minimum = 1, Maximum = 999, Value = 1, Width = 66, Margin = new Padding(0, 4, 8, 0), TextAlign = HorizontalAlignment.Center };
            Label toText = new Label { AutoSize = true, Text = "bis", Margin = new Padding(0, 9, 5, 0) };
            NumericUpDown numPlaceTo = new NumericUpDown { Minimum = 1, Maximum = 999, Value = 3, Width = 66, Margin = new Padding(0, 4, 8, 0), TextAlign = HorizontalAlignment.Center };
            Button btnSelectRange = MakeButton("Bereich auswählen", null, true);
            Button btnSelectAll = MakeButton("Alle Platzierungen", null, false);
            Button btnSelectNone = MakeButton("Auswahl aufheben", null, false);

            SetCertificateNumber(labelPlaceFrom, "MILELOR-10-01-10");
            SetCertificateNumber(fromText, "MILELOR-10-01-11");
            SetCertificateNumber(toText, "MILELOR-10-01-12");
            SetCertificateNumber(btnSelectRange, "MILELOR-10-01-20");
            SetCertificateNumber(btnSelectAll, "MILELOR-10-01-21");
            SetCertificateNumber(btnSelectNone, "MILELOR-10-01-22");

            rankRangeRow.Controls.Add(labelPlaceFrom);
            rankRangeRow.Controls.Add(fromText);
            rankRangeRow.Controls.Add(numPlaceFrom);
            rankRangeRow.Controls.Add(toText);
            rankRangeRow.Controls.Add(numPlaceTo);
            rankRangeRow.Controls.Add(btnSelectRange);
            rankRangeRow.Controls.Add(btnSelectAll);
            rankRangeRow.Controls.Add(btnSelectNone);
            rankRangeRow.KeepAtOriginalVerticalPosition(new Control[] { labelPlaceFrom, fromText, numPlaceFrom, toText, numPlaceTo });

            // Settings are created when absent and normalized before their text rules are read.
            if (data.Settings == null) data.Settings = StandSettings.CreateDefaults();
            data.Settings.Normalize();
            // Each rule is copied into a new object, so the rule dialog and the reset button
            // change only this page's list; the stored settings change only when the texts are
            // saved.
            List<CertificateTextRule> placementTextRules = data.Settings.CertificateTextRules.Select(x => new CertificateTextRule { FromPlace = x.FromPlace, ToPlace = x.ToPlace, Text = x.Text }).ToList();

            // 2. Buttonzeile
            // Zweiter fester Button-Bereich direkt unter der Bereichszeile.
            W10StationaryFlowLayoutPanel compactRow = new W10StationaryFlowLayoutPanel(5) { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = false, Padding = new Padding(0, 1, 0, 0) };
            Button btnFirstThree = MakeButton("Platz 1–3", null, false);
            Button btnWinnerOnly = MakeButton("Nur Sieger", null, false);
            Button btnPlacementTexts = MakeButton("Individuelle Platztexte 1–x", null, false);
            SetCertificateNumber(btnFirstThree, "MILELOR-10-01-30");
            SetCertificateNumber(btnWinnerOnly, "MILELOR-10-01-31");
            SetCertificateNumber(btnPlacementTexts, "MILELOR-10-01-32");
            Label placementRuleCount = new Label { AutoSize = true, Text = "Keine individuellen Platztexte", Margin = new Padding(10, 9, 0, 0), ForeColor = Color.FromArgb(71, 85, 105) };
            Label scope = new Label { AutoSize = true, Text = "Der Bereich gilt in jeder Wertungsklasse separat.", Margin = new Padding(14, 9, 0, 0), ForeColor = Color.FromArgb(71, 85, 105) };
            Label selectionCount = new Label { AutoSize = true, Margin = new Padding(18, 9, 0, 0), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
            compactRow.Controls.Add(btnFirstThree);
            compactRow.Controls.Add(btnWinnerOnly);
            compactRow.Controls.Add(btnPlacementTexts);
            compactRow.Controls.Add(placementRuleCount);
            compactRow.Controls.Add(scope);
            compactRow.Controls.Add(selectionCount);
            compactRow.KeepAtOriginalVerticalPosition(new Control[] { placementRuleCount, scope, selectionCount });

            selectionRows.Controls.Add(rankRangeRow, 0, 0);
            selectionRows.Controls.Add(compactRow, 0, 1);
            p.Controls.Add(selectionRows, 0, 2);
            W5209ResponsiveLayout.BindWrappedFlowHeight(rankRangeRow, 52);
            W5209ResponsiveLayout.BindWrappedFlowHeight(compactRow, 52);

            // Counts ticked rows by reading each cell value, with null counted as unticked. It
            // runs after every bulk selection and after every committed tick box edit.
            Action updateSelectionCount = () =>
            {
                int selected = 0;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    object value = row.Cells["Print"].Value;
                    if (value != null && Convert.ToBoolean(value, CultureInfo.InvariantCulture)) selected++;
                }
                selectionCount.Text = selected + W500Localization.ProgramText(" Urkunde(n) ausgewählt");
            };

            // Every row is assigned, not only the matching ones, so rows that fail the predicate
            // are unticked. EndEdit runs first so a cell still being edited takes the new value
            // like every other row.
            Action<Func<RankedRow, bool>> applySelection = predicate =>
            {
                grid.EndEdit();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    RankedRow r = row.Tag as RankedRow;
                    // A row with no RankedRow in its Tag is always unticked.
                    row.Cells["Print"].Value = r != null && predicate(r);
                }
                updateSelectionCount();
            };

            Action applyRangeSelection = () =>
            {
                // Der Bereich gilt in jeder Wertungsklasse separat.
                // Beispielsweise kann Recurve von 1 bis 3 und Compound von 1 bis 1 ausgewählt werden.
                int fromPlace = (int)numPlaceFrom.Value;
                int toPlace = (int)numPlaceTo.Value;
                // A reversed range is swapped and written back so the fields show the range that
                // was applied; from 5 to 2 becomes 2 to 5 and ticks places 2, 3, 4 and 5.
                if (fromPlace > toPlace)
                {
                    int tmp = fromPlace;
                    fromPlace = toPlace;
                    toPlace = tmp;
                    numPlaceFrom.Value = fromPlace;
                    numPlaceTo.Value = toPlace;
                }

                // The test looks only at Place and never at the value class, so one range is
                // applied alike to the rows of every class.
                applySelection(r =>
                {
                    return r.Place >= fromPlace && r.Place <= toPlace;
                });
            };

            btnSelectRange.Click += (s, e) => applyRangeSelection();

            // Enter in den beiden Zahlenfeldern übernimmt ebenfalls den Bereich.
            // Der Windows-Signalton bei Enter wird unterdrückt.
            numPlaceFrom.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    applyRangeSelection();
                    // Besides suppressing the beep, this keeps the Enter key from reaching the
                    // control.
                    e.SuppressKeyPress = true;
                }
            };
            numPlaceTo.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    applyRangeSelection();
                    e.SuppressKeyPress = true;
                }
            };
            // The shortcut buttons set both fields first so the fields show the range in use, then
            // take the same path as the range button; 1 to 3 and 1 to 1 never trigger the swap.
            btnFirstThree.Click += (s, e) =>
            {
                numPlaceFrom.Value = 1;
                numPlaceTo.Value = 3;
                applyRangeSelection();
            };
            btnWinnerOnly.Click += (s, e) =>
            {
                numPlaceFrom.Value = 1;
                numPlaceTo.Value = 1;
                applyRangeSelection();
            };
            // The dialog edits the page's rule list in place, and the count label is refreshed
            // only when the dialog returns true.
            btnPlacementTexts.Click += (s, e) =>
            {
                if (EditCertificateTextRules(owner, placementTextRules))
                {
                    placementRuleCount.Text = placementTextRules.Count == 0 ? W500Localization.ProgramText("Keine individuellen Platztexte") : placementTextRules.Count + " " + W500Localization.ProgramText("Bereich(e) festgelegt");
                }
            };
            // All and none ignore Place entirely; none unticks every row.
            btnSelectAll.Click += (s, e) => applySelection(r => true);
            btnSelectNone.Click += (s, e) => applySelection(r => false);
            // Commits a tick box change as soon as it is clicked; otherwise CellValueChanged fires
            // only when the cell loses focus, and the count would lag behind the visible ticks.
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += (sender, e) =>
            {
                // A negative row index means the header row; column 0 is the tick box column.
                if (e.RowIndex >= 0 && e.ColumnIndex == 0) updateSelectionCount();
            };
            updateSelectionCount();
            // Same wording as after editing the rules, so the label is correct before the first
            // edit.
            placementRuleCount.Text = placementTextRules.Count == 0 ? W500Localization.ProgramText("Keine individuellen Platztexte") : placementTextRules.Count + " " + W500Localization.ProgramText("Bereich(e) festgelegt");

            TableLayoutPanel options = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 4,
                Padding = new Padding(8),
                BackColor = Color.FromArgb(248, 250, 252)
            };
            // Label, field, label, field: the two label columns are fixed at 145 px and the two
            // field columns share the rest equally.
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            options.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            options.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            options.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            options.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            ComboBox type = NewCombo();
            type.Items.AddRange(new object[] { "Siegerurkunde", "Urkunde", "Teilnahmebescheinigung" });
            type.SelectedIndex = 0;
            TextBox tbLocation = NewText(); tbLocation.Text = current == null ? "" : current.Location;
            // Without a competition the date defaults to today. The text stays freely editable and
            // is later only trimmed and passed on as DateText, never parsed.
            TextBox tbDate = NewText(); tbDate.Text = current == null ? DateTime.Today.ToString("dd.MM.yyyy") : current.Date.ToString("dd.MM.yyyy");
            // A placeholder director is shown as a localized prompt. When printing, the field is
            // checked again with IsDirectorPlaceholder and an empty signer is sent when it
            // matches.
            TextBox tbSigner = NewText(); tbSigner.Text = current == null ? "" : (IsDirectorPlaceholder(current.Director) ? W500Localization.ProgramText("Bitte eingeben") : current.Director);
            TextBox tbLeftImage = NewText();
            TextBox tbRightImage = NewText();
            LoadCertificateLogoPaths(tbLeftImage, tbRightImage);
            AttachCertificateLogoPersistence(tbLeftImage, tbRightImage);
            // The starting template matches index 0, which was set before the change handler below
            // is attached, so that handler does not run at build time and the initial ticks for
            // places 1 to 3 stay as they are.
            TextBox tbBody = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = GetSavedCertificateBodyText("Siegerurkunde") };

            // Runs only on a user change and always replaces the body with the saved template,
            // discarding unsaved edits in the text box. For Urkunde neither branch matches, so the
            // current ticks are left as they are.
            type.SelectedIndexChanged += (s, e) =>
            {
                // The displayed text goes through W500Localization.Canonical before the template
                // lookup and the type comparisons below.
                string selectedType = W500Localization.Canonical(type.Text);
                // Beim Dokumenttyp die gesicherte Textvorlage anzeigen.
                tbBody.Text = GetSavedCertificateBodyText(selectedType);

                // Mit dem Dokumenttyp kann sich auch die Platzierungsauswahl ändern.
                // Teilnahmebescheinigungen sind damit immer standardmäßig für alle in der Rangliste erfassten Schützen ausgewählt.
                if (string.Equals(selectedType, "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase))
                {
                    applySelection(r => true);
                }
                else if (string.Equals(selectedType, "Siegerurkunde", StringComparison.OrdinalIgnoreCase))
                {
                    // Beim Wechsel zur Siegerurkunde wieder den sinnvollen Standardbereich Platz 1-3.
                    applySelection(r => r.Place <= 3);
                }
            };

            // Vier echte Spalten: Label, Feld, Label, Feld. Dadurch überlappen lange
            // Feldbezeichnungen nicht mehr den zweiten Bearbeitungsbereich.
            AddRowFourColumns(options, 0, "MILELOR-10-01-40 Dokumentart", type, "MILELOR-10-01-41 Ort", tbLocation);
            AddRowFourColumns(options, 1, "MILELOR-10-01-42 Datum", tbDate, "MILELOR-10-01-43 Unterzeichner", tbSigner);
            options.Controls.Add(NewRightLabel("MILELOR-10-01-44 Grafik links"), 0, 2);
            options.Controls.Add(BuildImagePicker(tbLeftImage, owner, CertificateLeftLogoEditable, "MILELOR-10-01-45"), 1, 2);
            options.Controls.Add(NewRightLabel("MILELOR-10-01-46 Grafik rechts"), 2, 2);
            options.Controls.Add(BuildImagePicker(tbRightImage, owner, CertificateRightLogoEditable, "MILELOR-10-01-47"), 3, 2);
            options.Controls.Add(NewRightLabel("MILELOR-10-01-48 Urkundentext"), 0, 3);
            // The body text sits in the last options row, which takes the remaining height, and
            // spans columns 1 to 3.
            W2309FixedInsetPanel bodyOptionsFrame = new W2309FixedInsetPanel(0, 5, 0, 0, false);
            bodyOptionsFrame.Margin = new Padding(3);
            bodyOptionsFrame.AddContent(tbBody);
            options.Controls.Add(bodyOptionsFrame, 1, 3);
            options.SetColumnSpan(bodyOptionsFrame, 3);
            p.Controls.Add(options, 0, 3);

            // Builds one print item for each ticked row, in grid order. It uses the current text
            // box values and the page's rule list, so texts that are not saved are still printed.
            // Without a current competition, the club, club location and competition fields are
            // empty strings.
            Func<List<CertificatePrintItem>> collectItems = () =>
            {
                grid.EndEdit();
                List<CertificatePrintItem> items = new List<CertificatePrintItem>();
                // Participation certificates leave Place empty; every other type prints the place
                // number in invariant format.
                bool showPlace = !string.Equals(W500Localization.Canonical(type.Text), "Teilnahmebescheinigung", StringComparison.OrdinalIgnoreCase);
                // Read once per collection and shared by all items.
                string disciplineText = GetCurrentCertificateDisciplineText();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    object printValue = row.Cells["Print"].Value;
                    // Unticked rows and rows whose value is null are skipped, as are rows without
                    // a RankedRow below.
                    if (printValue == null || !Convert.ToBoolean(printValue, CultureInfo.InvariantCulture)) continue;
                    RankedRow r = row.Tag as RankedRow;
                    if (r == null) continue;
                    // The result is formatted as in the grid plus the unit, so 287.5 becomes 287.5
                    // Ringe under an English culture. The body text is resolved per place from the
                    // current template and the rule list, and location and date are trimmed.
                    items.Add(new CertificatePrintItem
                    {
                        Recipient = r.Name,
                        Club = current == null ? "" : current.HostClub,
                        ClubLocation = current == null ? "" : GetClubLocation(current.HostClub),
                        ParticipantClub = r.Club,
                        Competition = current == null ? "" : current.Name,
                        Discipline = disciplineText,
                        ValueClass = r.ValueClass,
                        Result = r.Total.ToString("0.##") + " Ringe",
                        Place = showPlace ? r.Place.ToString(CultureInfo.InvariantCulture) : "",
                        Location = tbLocation.Text.Trim(),
                        DateText = tbDate.Text.Trim(),
                        BodyText = ResolveCertificateBodyText(r.Place, tbBody.Text, placementTextRules)
                    });
                }
                return items;
            };

            // Right-to-left flow puts the first added button at the right edge.
            FlowLayoutPanel responsiveRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Padding = new Padding(0, 6, 0, 0) };
            Button btnBack = MakeButton("← Zurück", null, false);
            Button btnPrint = MakeButton("Auswahl drucken / PDF", null, true);
            Button btnPreview = MakeButton("Auswahl als Vorschau", null, false);
            Button btnSaveTexts = MakeButton("Texte speichern", null, true);
            Button btnDefaults = MakeButton("Standardtexte wiederherstellen", null, false);
            SetCertificateNumber(btnBack, "MILELOR-10-01-90");
            SetCertificateNumber(btnPrint, "MILELOR-10-01-83");
            SetCertificateNumber(btnPreview, "MILELOR-10-01-82");
            SetCertificateNumber(btnSaveTexts, "MILELOR-10-01-81");
            SetCertificateNumber(btnDefaults, "MILELOR-10-01-80");
            // Closes the whole owner form, not just this page.
            btnBack.Click += (s, e) => owner.Close();
            btnSaveTexts.Click += (s, e) =>
            {
                // In read-only mode a message is shown and nothing is saved.
                if (readOnlyMode) { W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte gespeichert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // Saves the template under the displayed type text together with the page's rule
                // list.
                SaveCertificateTextSettings(type.Text, tbBody.Text, placementTextRules);
                W500Localization.ShowMessage("Die individuellen Urkundentexte wurden dauerhaft gespeichert.", "Urkundentexte gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            btnDefaults.Click += (s, e) =>
            {
                if (readOnlyMode) { W500Localization.ShowMessage("Im Lesemodus können keine Urkundentexte geändert werden.", "Lesemodus", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // After the stored texts are reset, the local rule list is cleared and the body
                // reloaded from the saved template so the page matches the reset state.
                ResetCertificateTextSettings(type.Text, true);
                placementTextRules.Clear();
                tbBody.Text = GetSavedCertificateBodyText(W500Localization.Canonical(type.Text));
                placementRuleCount.Text = W500Localization.ProgramText("Keine individuellen Platztexte");
                W500Localization.ShowMessage("Die Standardtexte wurden wiederhergestellt.", "Standardtexte", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            btnPreview.Click += (s, e) =>
            {
                // With no ticked rows a message is shown and no document is created.
                List<CertificatePrintItem> items = collectItems();
                if (items.Count == 0) { W500Localization.ShowMessage("Bitte mindestens einen Platzierten auswählen.", "Keine Auswahl", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // The signer is trimmed, and a placeholder becomes an empty signer.
                string signer = IsDirectorPlaceholder(tbSigner.Text) ? "" : tbSigner.Text.Trim();
                // The document is disposed as soon as the preview call returns.
                using (PrintDocument doc = CreateCertificateDocument(items, type.Text, tbLeftImage.Text, tbRightImage.Text, signer, tbBody.Text))
                {
                    ShowPrintPreviewWithConfiguredPrinter(doc, owner, 1180, 860);
                }
            };
            btnPrint.Click += (s, e) =>
            {
                List<CertificatePrintItem> items = collectItems();
                if (items.Count == 0) { W500Localization.ShowMessage("Bitte mindestens einen Platzierten auswählen.", "Keine Auswahl", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                string signer = IsDirectorPlaceholder(tbSigner.Text) ? "" : tbSigner.Text.Trim();
                // Same checks and document as the preview; only the output call differs, and the
                // document is again disposed when the call returns.
                using (PrintDocument doc = CreateCertificateDocument(items, type.Text, tbLeftImage.Text, tbRightImage.Text, signer, tbBody.Text))
                {
                    PrintWithConfiguredPrinter(doc, owner);
                }
            };
            // Added order from the right on the first line: print, preview, save texts, restore
            // defaults.
            responsiveRow.Controls.Add(btnPrint);
            responsiveRow.Controls.Add(btnPreview);
            responsiveRow.Controls.Add(btnSaveTexts);
            responsiveRow.Controls.Add(btnDefaults);
            // Zurück zum Moduswahl-Fenster immer ganz rechts, gut erreichbar für die 1-Personen-Bedienung.
            responsiveRow.SetFlowBreak(btnDefaults, true);
            responsiveRow.Controls.Add(btnBack);
            p.Controls.Add(responsiveRow, 0, 4);
            W5209ResponsiveLayout.BindWrappedFlowHeight(responsiveRow, 70);

            // With an empty ranking the grid has no rows, so the header gains a note and any print
            // or preview attempt ends at the no-selection message.
            if (ranking.Count == 0)
            {
                info.Text += W500Localization.ProgramText("\r\nFür den aktuellen Wettkampf sind noch keine Ranglistendaten vorhanden.");
            }

            // The caller attaches the returned page.
            page.Controls.Add(p);
            return page;
        }
    }
}
