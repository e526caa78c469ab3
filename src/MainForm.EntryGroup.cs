/*
 * Builds three group boxes for the main window: an entry form for one shooter's data, series
 * values, total with optional correction, tie-break fields and action buttons; a participant grid;
 * and a ranking grid. The entry table and the button table are not docked. Resize handlers size
 * and centre them by hand, and the build runs each handler once before returning. Entry controls
 * are passed to RegisterEdit, which routes their change events to MarkDirty. MarkDirty sets
 * hasUnsavedChanges only while dirty tracking is on, no control load is running and the form is
 * not read-only.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates the entry controls and assigns them to form fields that other methods read. The
        /// shell has a fixed 430 px field area above a fixed 120 px action area.
        /// </summary>
        private GroupBox BuildEntryGroup()
        {
            const int entryBodyHeight = 430;
            const int actionBodyHeight = 120;
            var group = MakeGroup("MILELOR-03  Schütze, Wertung/Mannschaft und Ergebnis eingeben");
            // FixedSize growth keeps the shell at exactly these two rows, so a control added
            // without a cell cannot create a third row.
            var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.White, GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, entryBodyHeight));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, actionBodyHeight));
            group.Controls.Add(shell);

            // AutoScroll is off, so the table inside is placed only by positionEntryTable and
            // never scrolls.
            var fieldScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = false, BackColor = Color.White, Margin = new Padding(0), Padding = new Padding(0) };
            shell.Controls.Add(fieldScroll, 0, 0);

            // Nine rows, matching the nine entries in each height array and rows 0 to 8 filled
            // below.
            var table = MakeFormTable(9);
            table.Name = "W03EntryTable";
            table.AccessibleName = "MILELOR-03 Eingabetabelle ohne interne Scrollleiste";
            table.AutoScroll = false;
            table.AutoScrollMinSize = Size.Empty;
            table.Dock = DockStyle.None;
            table.AutoSize = false;
            table.Margin = new Padding(0);
            table.Padding = new Padding(4, 4, 4, 4);
            // Starting height only; fitEntryRows replaces it with the sum of the computed row
            // heights on the first positionEntryTable call.
            table.Height = 454;
            table.MinimumSize = new Size(0, 0);
            table.RowStyles.Clear();
            // Minimum heights add up to 400 and preferred heights add up to 430, the same bounds
            // that fitEntryRows clamps its target height to.
            var minimumEntryRowHeights = new[] { 34, 34, 34, 34, 58, 60, 58, 42, 46 };
            var preferredEntryRowHeights = new[] { 38, 38, 38, 38, 60, 66, 62, 42, 48 };
            fieldScroll.Controls.Add(table);
            // Spreads the height above the 400 px minimum one pixel at a time, row by row in
            // growthOrder, until the pixels run out or every listed row reaches its preferred
            // height. Example: a client height of 412 gives a target of 410 and 10 extra pixels.
            // The first pass gives one pixel to each of the eight listed rows, and the second pass
            // gives the last two to rows 4 and 5.
            Action fitEntryRows = () =>
            {
                const int minimumEntryTableHeight = 400;
                const int maximumEntryTableHeight = 430;
                // The client height minus 2 is clamped to 400..430, so a very short panel still
                // gets the full minimum layout.
                var targetHeight = Math.Max(minimumEntryTableHeight,
                    Math.Min(maximumEntryTableHeight, fieldScroll.ClientSize.Height - 2));
                // Works on a copy so the minimum array stays unchanged for later resizes.
                var weights = (int[])minimumEntryRowHeights.Clone();
                var minimumHeight = weights.Sum();
                var extraPixels = Math.Max(0, targetHeight - minimumHeight);
                // Row 7 (the tie hint) is left out, so it always keeps 42 px. The taller
                // multi-control rows 4, 5, 6 and 8 get pixels first in each pass.
                var growthOrder = new[] { 4, 5, 6, 8, 0, 1, 2, 3 };
                bool grew = true;
                // The grew flag ends the loop when no row can take another pixel, so leftover
                // pixels cannot cause an endless loop.
                while (extraPixels > 0 && grew)
                {
                    grew = false;
                    foreach (var index in growthOrder)
                    {
                        if (extraPixels <= 0) break;
                        if (weights[index] >= preferredEntryRowHeights[index]) continue;
                        weights[index]++;
                        extraPixels--;
                        grew = true;
                    }
                }

                // Rows are rebuilt as absolute sizes, and the table height is set to their exact
                // sum so no percentage slack remains.
                table.RowStyles.Clear();
                var actualHeight = 0;
                foreach (var height in weights)
                {
                    table.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                    actualHeight += height;
                }
                table.Height = actualHeight;
            };
            // Sets the table width to the client width minus 14 (at least 180), clamped to
            // 560..980. The first column gets 22% of that width, clamped to 130..210. Example: a
            // client width of 800 gives a width of 786, a table width of 786, a first column of
            // 172 and a left offset of 7.
            Action positionEntryTable = () => {
                var client = fieldScroll.ClientSize;
                var horizontalMargin = 4;
                var width = Math.Max(180, client.Width - horizontalMargin * 2 - 6);
                var tableWidth = Math.Max(560, Math.Min(980, width));
                var preferredColumnWidth = Math.Min(210, Math.Max(130, (int)(tableWidth * 0.22)));
                // Row heights are refitted on every resize, so height and width change together.
                fitEntryRows();
                table.Width = tableWidth;
                // The table is centred only when it fits; when the 560 px minimum is wider than
                // the space, it sits at the 4 px margin.
                table.Left = width >= tableWidth
                    ? Math.Max(horizontalMargin, (client.Width - tableWidth) / 2)
                    : horizontalMargin;
                table.Top = 0;
                // Column styles are replaced each time so the absolute first column follows the
                // new width; the second column takes the rest.
                table.ColumnStyles.Clear();
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, preferredColumnWidth));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                fieldScroll.AutoScrollMinSize = Size.Empty;
            };
            // Every size change of the field area repositions and resizes the table.
            fieldScroll.Resize += (_, __) => positionEntryTable();

            // Rows 0 to 3 hold the personal fields; the Name values are fixed control identifiers
            // and AccessibleName carries the numbered label.
            txtStartNumber = NewText();
            txtStartNumber.Name = "W0310Startnummer";
            txtStartNumber.AccessibleName = "MILELOR-03.10 Startnummer";
            AddRow(table, 0, "MILELOR-03.10", "Startnummer", txtStartNumber);
            txtFirstName = NewText();
            txtFirstName.Name = "W0320Vorname";
            txtFirstName.AccessibleName = "MILELOR-03.20 Vorname";
            AddRow(table, 1, "MILELOR-03.20", "Vorname", txtFirstName);
            txtLastName = NewText();
            txtLastName.Name = "W0330Nachname";
            txtLastName.AccessibleName = "MILELOR-03.30 Nachname";
            AddRow(table, 2, "MILELOR-03.30", "Nachname", txtLastName);
            cmbParticipantClub = NewComboEditable();
            cmbParticipantClub.Name = "W0340Verein";
            cmbParticipantClub.AccessibleName = "MILELOR-03.40 Verein";
            AddRow(table, 3, "MILELOR-03.40", "Verein", cmbParticipantClub);

            pnlSeriesValues = new Panel { Dock = DockStyle.Fill, AutoScroll = false, Margin = new Padding(0), Padding = new Padding(2), BackColor = Color.FromArgb(226, 232, 240), BorderStyle = BorderStyle.None, AccessibleDescription = "W_NO_UNIFORM_FRAME" };
            // Asks for a rebuild of the series inputs only when the width has moved at least 70 px
            // from the last rebuild width, and ignores a zero width. Example: with a last width of
            // 500, a width of 560 does nothing, while 570 queues a rebuild and stores 570.
            pnlSeriesValues.Resize += (_, __) =>
            {
                var current = pnlSeriesValues.ClientSize.Width;
                if (current > 0 && Math.Abs(current - lastSeriesPanelWidth) >= 70)
                {
                    lastSeriesPanelWidth = current;
                    QueueSeriesValueRebuild();
                }
            };
            pnlSeriesValues.Name = "W0350Serienwerte";
            pnlSeriesValues.AccessibleName = "MILELOR-03.50 Ringe je Serie";
            AddRow(table, 4, "MILELOR-03.50", "Ringe je Serie", pnlSeriesValues);

            // Row 0 holds the label (78 px), the calculated total (28% of the rest), the
            // correction checkbox (146 px) and the corrected value (72%). Row 1 holds the reason
            // label, and the reason box spans columns 1 to 3.
            var totalHost = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0), GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            totalHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
            totalHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
            totalHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 146));
            totalHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72));
            totalHost.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            totalHost.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            totalHost.Controls.Add(new Label { Text = "MILELOR-03.55.1 Berechnet", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Margin = new Padding(2) }, 0, 0);
            txtCalculatedTotal = NewText();
            // The calculated total can only be read; a manual value goes into numCorrectedTotal,
            // and the checkbox controls whether it applies.
            txtCalculatedTotal.ReadOnly = true;
            txtCalculatedTotal.BackColor = Color.White;
            txtCalculatedTotal.TextAlign = HorizontalAlignment.Center;
            txtCalculatedTotal.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            totalHost.Controls.Add(txtCalculatedTotal, 1, 0);
            chkUseCorrectedTotal = new CheckBox { Text = "MILELOR-03.55.2 Korrektur", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = false, Font = new Font("Segoe UI", 8.25F, FontStyle.Regular), Margin = new Padding(6, 2, 2, 2) };
            totalHost.Controls.Add(chkUseCorrectedTotal, 2, 0);
            // Range 0 to 999999, then two decimal places with steps of 0.1 so tenths can be
            // entered.
            numCorrectedTotal = NewNumber(0, 999999, 0);
            numCorrectedTotal.DecimalPlaces = 2;
            numCorrectedTotal.Increment = 0.1M;
            totalHost.Controls.Add(numCorrectedTotal, 3, 0);
            totalHost.Controls.Add(new Label { Text = "MILELOR-03.55.3 Grund", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Margin = new Padding(2) }, 0, 1);
            txtTotalCorrectionReason = NewText();
            totalHost.Controls.Add(txtTotalCorrectionReason, 1, 1); totalHost.SetColumnSpan(txtTotalCorrectionReason, 3);
            txtCalculatedTotal.Name = "W0355BerechneteGesamtringzahl";
            txtCalculatedTotal.AccessibleName = "MILELOR-03.55.1 berechnete Gesamtringzahl";
            chkUseCorrectedTotal.Name = "W0355KorrekturAktiv";
            chkUseCorrectedTotal.AccessibleName = "MILELOR-03.55.2 Korrektur aktiv";
            numCorrectedTotal.Name = "W0355Korrekturwert";
            numCorrectedTotal.AccessibleName = "MILELOR-03.55.2 korrigierte Gesamtringzahl";
            txtTotalCorrectionReason.Name = "W0355Korrekturgrund";
            txtTotalCorrectionReason.AccessibleName = "MILELOR-03.55.3 Korrekturgrund";
            AddRow(table, 5, "MILELOR-03.55", "Gesamtringzahl", totalHost);
            W500Localization.SetToolTip(fieldToolTip, txtCalculatedTotal, "Automatisch aus den eingegebenen Serienwerten berechnete Gesamtringzahl.");
            W500Localization.SetToolTip(fieldToolTip, chkUseCorrectedTotal, "Nur nach einer erneuten Auszählung aktivieren. Serienwerte bleiben unverändert; Korrekturwert, Grund und Zeitpunkt werden separat gespeichert.");
            W500Localization.SetToolTip(fieldToolTip, txtTotalCorrectionReason, "Pflichtangabe bei einer manuellen Korrektur, z. B. 'erneut ausgezählt'.");
            BW0300KrhText.BindToolTip(fieldToolTip, chkUseCorrectedTotal, "KRH01");
            BW0300KrhText.BindToolTip(fieldToolTip, txtTotalCorrectionReason, "KRH05");
            // Checking or unchecking correction first updates the correction controls, then marks
            // the form dirty unless values are being loaded. These controls are also passed to
            // RegisterEdit below, so a change can reach MarkDirty through two handlers; MarkDirty
            // only sets a flag and the status text, so the result is the same.
            chkUseCorrectedTotal.CheckedChanged += (_, __) => { UpdateTotalCorrectionUi(); if (!isLoadingControls) MarkDirty(); };
            numCorrectedTotal.ValueChanged += (_, __) => { if (dirtyTrackingEnabled && !isLoadingControls) MarkDirty(); };
            txtTotalCorrectionReason.TextChanged += (_, __) => { if (dirtyTrackingEnabled && !isLoadingControls) MarkDirty(); };
            // Run once here so the correction controls start in the state that matches the
            // unchecked box.
            UpdateTotalCorrectionUi();
            // A 2 by 2 grid: tie distance and its "entered" checkbox on top, priority label and
            // value below.
            var tieHost = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0), GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            tieHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tieHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tieHost.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            tieHost.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // Distance in millimetres from 0 to 9999 with two decimals.
            numTieDistance = NewNumber(0, 9999, 0);
            numTieDistance.DecimalPlaces = 2;
            numTieDistance.Increment = 0.1M;
            chkTieDistanceEntered = new CheckBox { Text = "MILELOR-03.61 erfasst", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = new Padding(6, 2, 2, 2) };
            numManualPriority = NewNumber(0, 999, 0);
            tieHost.Controls.Add(numTieDistance, 0, 0);
            tieHost.Controls.Add(chkTieDistanceEntered, 1, 0);
            tieHost.Controls.Add(new Label { Text = "MILELOR-03.62 Priorität", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Padding = new Padding(0, 0, 8, 0) }, 0, 1);
            tieHost.Controls.Add(numManualPriority, 1, 1);
            numTieDistance.Name = "W0360Trefferlage";
            numTieDistance.AccessibleName = "MILELOR-03.60 Trefferlage in Millimeter";
            chkTieDistanceEntered.Name = "W0361TrefferlageErfasst";
            chkTieDistanceEntered.AccessibleName = "MILELOR-03.61 Trefferlage erfasst";
            numManualPriority.Name = "W0362Prioritaet";
            numManualPriority.AccessibleName = "MILELOR-03.62 manuelle Priorität";
            AddRow(table, 6, "MILELOR-03.60", "Trefferlage / Entscheidung", tieHost);
            W500Localization.SetToolTip(fieldToolTip, chkTieDistanceEntered, "Aktivieren, wenn die Trefferlage tatsächlich gemessen wurde. Dadurch ist auch 0,00 mm als gültiger Bestwert möglich.");
            W500Localization.SetToolTip(fieldToolTip, numManualPriority, "Nur bei weiterhin identischem Gleichstand verwenden: 1 ist besser als 2. 0 bedeutet keine manuelle Entscheidung.");
            // A value above zero checks the "entered" box automatically, except while values are
            // being loaded. Setting the value back to 0 does not uncheck it. A measured 0.00 mm
            // therefore has to be marked by hand.
            numTieDistance.ValueChanged += (_, __) => { if (!isLoadingControls && numTieDistance.Value > 0) chkTieDistanceEntered.Checked = true; };
            // The hint is added directly to row 7 and spans both columns, because it has no code
            // label like the rows added through AddRow.
            var tieHint = new Label { Dock = DockStyle.Fill, Text = "Kleinerer mm-Wert ist besser. Bei identischen Werten kann die Priorität 1, 2, 3 ...\r\nden Gleichstand auflösen.", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(30, 64, 175), Font = new Font("Segoe UI", 8.25F, FontStyle.Bold), AutoEllipsis = false, UseMnemonic = false, Padding = new Padding(4, 0, 4, 0) };
            table.Controls.Add(tieHint, 0, 7); table.SetColumnSpan(tieHint, 2);

            txtParticipantNote = NewText();
            txtParticipantNote.Name = "W0370Bemerkung";
            txtParticipantNote.AccessibleName = "MILELOR-03.70 Bemerkung";
            txtParticipantNote.Margin = new Padding(3);
            AddRow(table, 8, "MILELOR-03.70", "Bemerkung", txtParticipantNote);
            // Button area for shell row 1. The inner table is three 36 px rows plus 2 px padding
            // on each side, 112 px in total, within the 120 px row.
            var actionsHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0), Padding = new Padding(0) };
            shell.Controls.Add(actionsHost, 0, 1);
            var actions = new TableLayoutPanel { Dock = DockStyle.None, ColumnCount = 2, RowCount = 3, Margin = new Padding(0), Padding = new Padding(2), Height = 112, GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            actionsHost.Controls.Add(actions);
            // Width is the host width minus 12 (at least 260), capped at 820, and the table is
            // centred both ways. Example: a 1000 by 120 host gives a width of 820, left 90 and top
            // 4.
            Action positionActions = () =>
            {
                var availableWidth = Math.Max(260, actionsHost.ClientSize.Width - 12);
                actions.Width = Math.Min(820, availableWidth);
                actions.Left = Math.Max(4, (actionsHost.ClientSize.Width - actions.Width) / 2);
                actions.Top = Math.Max(0, (actionsHost.ClientSize.Height - actions.Height) / 2);
            };
            actionsHost.Resize += (_, __) => positionActions();
            btnAddParticipant = MakeButton("MILELOR-03.80 Schütze und Ergebnis hinzufügen", (_, __) => AddParticipant(), true);
            btnUpdateParticipant = MakeButton("MILELOR-03.81 Ausgewählten Eintrag speichern", (_, __) => UpdateParticipant(), false);
            btnDeleteParticipant = MakeButton("MILELOR-03.82 Ausgewählten Eintrag löschen", (_, __) => DeleteParticipant(), false);
            btnClearParticipant = MakeButton("MILELOR-03.83 Eingabefelder leeren", (_, __) => ClearParticipantFields(), false);
            btnParticipantDetails = MakeButton("MILELOR-03.84 Wertung und Mannschaft festlegen", (_, __) => ShowParticipantDetails(), false);
            btnAddParticipant.Name = "W03Hinzufuegen";
            btnUpdateParticipant.Name = "W03AenderungSpeichern";
            btnDeleteParticipant.Name = "W03Loeschen";
            btnClearParticipant.Name = "W03FelderLeeren";
            btnParticipantDetails.Name = "W03WertungMannschaft";
            // Gives all five participant buttons the same fill, margins, minimum 30 px height and
            // ellipsis on long text.
            foreach (var action in new[] { btnAddParticipant, btnUpdateParticipant, btnDeleteParticipant, btnClearParticipant, btnParticipantDetails })
            {
                action.AutoSize = false;
                action.AutoEllipsis = true;
                action.Dock = DockStyle.Fill;
                action.Margin = new Padding(3, 2, 3, 2);
                action.Padding = new Padding(8, 3, 8, 4);
                action.MinimumSize = new Size(0, 30);
                action.TextAlign = ContentAlignment.MiddleCenter;
                action.UseCompatibleTextRendering = true;
            }
            // Layout: details and arrow entry on top, add and save in the middle, clear and delete
            // at the bottom.
            actions.Controls.Add(btnParticipantDetails, 0, 0);
            // This button gets its text from BW0300UiText and is styled separately, because it is
            // not in the loop above.
            var arrowEntry = MakeButton(BW0300UiText.T("entry"), (_, __) => ShowBW0300ArrowEntry(), false);
            arrowEntry.Dock = DockStyle.Fill;
            arrowEntry.AutoEllipsis = true;
            arrowEntry.Margin = new Padding(3, 2, 3, 2);
            actions.Controls.Add(arrowEntry, 1, 0);
            actions.Controls.Add(btnAddParticipant, 0, 1);
            actions.Controls.Add(btnUpdateParticipant, 1, 1);
            actions.Controls.Add(btnClearParticipant, 0, 2);
            actions.Controls.Add(btnDeleteParticipant, 1, 2);
            btnDeleteParticipant.BackColor = Color.FromArgb(254, 226, 226);
            btnDeleteParticipant.ForeColor = Color.FromArgb(153, 27, 27);
            // Only these eleven controls take part in dirty tracking. The series inputs in
            // pnlSeriesValues and the read-only calculated total are not passed here.
            RegisterEdit(txtStartNumber, txtFirstName, txtLastName, cmbParticipantClub, chkUseCorrectedTotal, numCorrectedTotal, txtTotalCorrectionReason, numTieDistance, chkTieDistanceEntered, numManualPriority, txtParticipantNote);
            // Both positioning actions run once now, so the layout is correct even before any
            // Resize event.
            positionEntryTable();
            positionActions();
            // Fills pnlSeriesValues with its inputs; afterwards only width changes of 70 px or
            // more rebuild it.
            RebuildSeriesValueInputs();
            return group;
        }

        /// <summary>
        /// The help row is 34 px high and the grid below fills the rest. Selecting a grid row is
        /// handled by ParticipantSelectionChanged.
        /// </summary>
        private GroupBox BuildParticipantGridGroup()
        {
            var group = MakeGroup("MILELOR-04  Teilnehmer und Ringe je Serie");
            var host = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var help = new Label { Dock = DockStyle.Fill, Text = "Zeile auswählen, um den Eintrag oben in MILELOR-03 zu bearbeiten. Nicht übernommene MILELOR-03-Eingaben werden vor dem Wechsel geschützt.", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 6, 0), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            host.Controls.Add(help, 0, 0);
            gridParticipants = NewGrid();
            gridParticipants.BorderStyle = BorderStyle.None;
            gridParticipants.AccessibleDescription = "W_NO_UNIFORM_FRAME";
            gridParticipants.Columns.Add("Start", "MILELOR-04.10  Startnr.");
            gridParticipants.Columns.Add("Name", "MILELOR-04.20  Schütze");
            gridParticipants.Columns.Add("Club", "MILELOR-04.30  Verein");
            gridParticipants.Columns.Add("ValueClass", "MILELOR-04.40  Wertungsklasse");
            gridParticipants.Columns.Add("Series", "MILELOR-04.50  Ringe je Serie");
            gridParticipants.Columns.Add("Total", "MILELOR-04.60  Gesamt");
            gridParticipants.Columns.Add("Tie", "MILELOR-04.70  Trefferlage mm");
            // The hidden Id column keeps each row's identifier with the row without showing it.
            gridParticipants.Columns.Add("Id", "Id");
            gridParticipants.Columns["Id"].Visible = false;
            gridParticipants.SelectionChanged += ParticipantSelectionChanged;
            var gridInsetPanel = new W2309FixedInsetPanel(1.0, 3.0, 1.0, 1.0, false);
            gridInsetPanel.AddContent(gridParticipants);
            host.Controls.Add(gridInsetPanel, 0, 1);
            group.Controls.Add(host);
            return group;
        }

        /// <summary>
        /// A 30 px summary label sits above the ranking grid, which takes the rest of the height.
        /// </summary>
        private GroupBox BuildRankingGroup()
        {
            var group = MakeGroup("MILELOR-05  Rangliste – höchste Ringzahl zuerst");
            var host = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            lblSummary = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Padding = new Padding(4, 0, 0, 0) };
            host.Controls.Add(lblSummary, 0, 0);
            gridRanking = NewGrid();
            gridRanking.BorderStyle = BorderStyle.None;
            gridRanking.AccessibleDescription = "W_NO_UNIFORM_FRAME";
            gridRanking.Columns.Add("Place", "MILELOR-01-05-10  Platz");
            gridRanking.Columns.Add("Name", "MILELOR-01-05-20  Schütze");
            gridRanking.Columns.Add("Club", "MILELOR-01-05-30  Verein");
            gridRanking.Columns.Add("ValueClass", "MILELOR-01-05-40  Wertungsklasse");
            gridRanking.Columns.Add("Total", "MILELOR-01-05-50  Ringe");
            gridRanking.Columns.Add("Decision", "MILELOR-01-05-60  Gleichstand / Entscheidung");
            // Column widths are set once now and again on every resize of the grid.
            ConfigureNumberedHeaderGrid(gridRanking);
            ConfigureRankingColumnWidths(gridRanking);
            gridRanking.Resize += (_, __) => ConfigureRankingColumnWidths(gridRanking);
            var rankingInsetPanel = new W2309FixedInsetPanel(3.0, 3.0, 3.0, 1.0, false);
            rankingInsetPanel.AddContent(gridRanking);
            host.Controls.Add(rankingInsetPanel, 0, 1);
            group.Controls.Add(host);
            return group;
        }

        /// <summary>
        /// Skips null controls and controls already in editControls, so each control gets at most
        /// one dirty handler however often it is registered.
        /// </summary>
        private void RegisterEdit(params Control[] controls)
        {
            foreach (var control in controls)
            {
                if (control == null || editControls.Contains(control)) continue;
                editControls.Add(control);
                // The type checks run in order, so each control gets only the first matching
                // handler. A control of any other type is still added to editControls but gets no
                // handler.
                if (control is TextBoxBase textBox) textBox.TextChanged += (_, __) => MarkDirty();
                else if (control is ComboBox comboBox) comboBox.TextChanged += (_, __) => MarkDirty();
                else if (control is NumericUpDown numericUpDown) numericUpDown.ValueChanged += (_, __) => MarkDirty();
                else if (control is CheckBox checkBox) checkBox.CheckedChanged += (_, __) => MarkDirty();
                else if (control is DateTimePicker dateTimePicker) dateTimePicker.ValueChanged += (_, __) => MarkDirty();
            }
        }

        private void MarkDirty()
        {
            // Any of the three guards stops the change, so loading values into the form or a
            // read-only view never marks it as unsaved.
            if (!dirtyTrackingEnabled || isLoadingControls || readOnlyMode) return;
            hasUnsavedChanges = true;
            UpdateStatus("Ungespeicherte Änderungen");
        }

        /// <summary>
        /// Shared style for all three group boxes: fill docking, 10 px padding, bold 9 pt Segoe UI
        /// and a white background.
        /// </summary>
        private GroupBox MakeGroup(string title)
        {
            return new GroupBox
            {
                Text = title,
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                BackColor = Color.White
            };
        }
    }
}
