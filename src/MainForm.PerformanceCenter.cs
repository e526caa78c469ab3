/*
 * Shows a dialog that compares each shooter's average session total in a chosen period with the
 * equally long period just before it, and can build a team proposal from those figures. The filter
 * strip at the top drives everything. The calculate closure filters data.MobileSessions and groups
 * them by shooter plus an exact discipline/shot-count/max-score profile. It returns rows sorted by
 * current average. refresh puts those rows into the grid, tagging each grid row with its
 * W1800PerformanceRow, and writes a summary into the details box; selecting a row replaces that
 * summary with the row's figures. resolvePeriod writes its normalised dates back into the pickers,
 * so every calculation also changes the visible range.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// All state lives in local closures that share the controls built below. The using block
        /// disposes the form, and with it every child control, once the ShowDialogPrepared call
        /// returns.
        /// </summary>
        private void ShowW1800PerformanceCenter()
        {
            using (Form form = new Form())
            {
                form.Text = W1800Text.T("Leistungszentrum") + " - MILELOR 2.0.0.0";
                form.StartPosition = FormStartPosition.CenterParent;
                form.AutoScaleMode = AutoScaleMode.Dpi;
                form.AutoScroll = false;
                W5209ResponsiveLayout.SuppressOuterFormScroll(form);
                form.Size = new Size(1280, 820);
                form.MinimumSize = new Size(980, 650);

                TableLayoutPanel root = new TableLayoutPanel();
                root.Name = "WPerformanceRoot";
                root.Tag = "W5209-NoAutoScroll";
                root.Dock = DockStyle.Fill;
                root.ColumnCount = 1;
                root.RowCount = 3;
                root.Padding = new Padding(10);
                root.AutoScroll = false;
                root.AutoScrollMinSize = Size.Empty;
                // Row 0 holds the filter strip, row 1 the grid and row 2 the details box. The 92
                // here is the same figure passed to BindWrappedFlowHeight near the end, so the two
                // should change together.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 190));

                FlowLayoutPanel controls = new FlowLayoutPanel();
                controls.Dock = DockStyle.Fill;
                controls.AutoScroll = false;
                controls.WrapContents = true;
                ComboBox period = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
                // The items are identified by position elsewhere (0 = one month, 1 = three months,
                // 2 = one year, 3 = custom), so reordering them changes what resolvePeriod
                // computes.
                period.Items.AddRange(new object[] { W1800Text.T("1 Monat"), W1800Text.T("3 Monate"), W1800Text.T("1 Jahr"), W1800Text.T("Benutzerdefiniert") });
                period.SelectedIndex = 1;
                // This start value matches the three-month formula in resolvePeriod: with today on
                // 15.05 it is 16.02.
                DateTimePicker from = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today.AddMonths(-3).AddDays(1) };
                DateTimePicker to = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today };
                ComboBox discipline = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
                discipline.Items.Add(W1800Text.T("Alle Disziplinen"));
                // The list is built from every non-null session, including inactive ones and those
                // outside any period. Labels are formed exactly like disc in calculate so the
                // selected text can match. The Trim drops the separator when a part is empty: an
                // empty code gives just the name, and when both parts are empty the entry is
                // skipped.
                foreach (string code in data.MobileSessions.Where(x => x != null).Select(x => (x.DisciplineCode + " - " + x.DisciplineName).Trim(' ', '-')).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x)) discipline.Items.Add(code);
                discipline.SelectedIndex = 0;
                // The proposal is capped later by the number of available rows, so a size of 5
                // with only 3 matching rows proposes 3.
                NumericUpDown teamSize = new NumericUpDown { Minimum = 2, Maximum = 10, Value = 3, Width = 65 };
                Button update = MakeButton(W1800Text.T("Aktualisieren"), null, true);
                Button team = MakeButton(W1800Text.T("Mannschaftsvorschlag"), null, false);
                Button close = MakeButton("← " + W1800Text.T("Zurück"), null, false);
                // Moving the button inside the Layout handler can start another layout pass; this
                // flag makes such a nested call return at once instead of recursing.
                bool applyingCloseOffset = false;
                controls.Layout += delegate
                {
                    if (applyingCloseOffset || close.IsDisposed || team.IsDisposed || close.Parent != controls || team.Parent != controls) return;
                    // Places the back button above the team button's top by the
                    // W2309LogicalMillimetres amount for 1.0. The equality check that follows
                    // stops repeated moves once it is there.
                    int correctedTop = team.Top - W2309LogicalMillimetres(close, 1.0);
                    if (close.Top == correctedTop) return;
                    applyingCloseOffset = true;
                    try { close.Location = new Point(close.Left, correctedTop); }
                    finally { applyingCloseOffset = false; }
                };
                controls.Controls.Add(new Label { Text = W1800Text.T("Zeitraum") + ":", AutoSize = true, Padding = new Padding(0, 8, 0, 0) });
                controls.Controls.Add(period);
                controls.Controls.Add(new Label { Text = W1800Text.T("Von") + ":", AutoSize = true, Padding = new Padding(8, 8, 0, 0) });
                controls.Controls.Add(from);
                controls.Controls.Add(new Label { Text = W1800Text.T("Bis") + ":", AutoSize = true, Padding = new Padding(8, 8, 0, 0) });
                controls.Controls.Add(to);
                controls.Controls.Add(new Label { Text = W1800Text.T("Disziplin") + ":", AutoSize = true, Padding = new Padding(8, 8, 0, 0) });
                controls.Controls.Add(discipline);
                // Forces team size and the three buttons onto a second line, which the Layout
                // handler above relies on to compare the two buttons.
                controls.SetFlowBreak(discipline, true);
                controls.Controls.Add(new Label { Text = W1800Text.T("Mannschaftsgröße") + ":", AutoSize = true, Padding = new Padding(8, 8, 0, 0) });
                controls.Controls.Add(teamSize);
                controls.Controls.Add(update);
                controls.Controls.Add(team);
                controls.Controls.Add(close);

                DataGridView grid = new DataGridView();
                grid.Dock = DockStyle.Fill;
                grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.RowHeadersVisible = false;
                grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize; // Long German headers wrap instead of being clipped.
                grid.BorderStyle = BorderStyle.None;
                grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True; // Never clip column names such as "Veränderung" on small displays.
                grid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
                // The column order must match the order of values passed to grid.Rows.Add in
                // refresh.
                grid.Columns.Add("Shooter", W1800Text.T("Schütze")); grid.Columns.Add("Discipline", W1800Text.T("Disziplin")); grid.Columns.Add("Sessions", W1800Text.T("Sitzungen")); grid.Columns.Add("Previous", W1800Text.T("Vorperiode")); grid.Columns.Add("Current", W1800Text.T("Aktuell")); grid.Columns.Add("Delta", W1800Text.T("Veränderung")); grid.Columns.Add("Percent", "%"); grid.Columns.Add("Trend", W1800Text.T("Trend")); grid.Columns.Add("Best", W1800Text.T("Bestwert"));
                TextBox details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.None, WordWrap = true, Font = new Font("Consolas", 10), BackColor = Color.White };

                Func<DateTime[]> resolvePeriod = () =>
                {
                    // The end is always the "to" date, and presets count back inclusively.
                    // Example, non-leap year: end 30.04 with one month gives start 31.03, 31 days.
                    // The previous period is then 28.02 to 30.03, also 31 days and ending the day
                    // before start.
                    DateTime end = to.Value.Date; DateTime start;
                    if (period.SelectedIndex == 0) start = end.AddMonths(-1).AddDays(1);
                    else if (period.SelectedIndex == 1) start = end.AddMonths(-3).AddDays(1);
                    else if (period.SelectedIndex == 2) start = end.AddYears(-1).AddDays(1);
                    else start = from.Value.Date;
                    // Only a custom range can arrive reversed; it is swapped rather than rejected.
                    if (start > end) { DateTime swap = start; start = end; end = swap; }
                    // Writing back means a preset overwrites the "from" picker and a swapped
                    // custom range is shown corrected. A second call with unchanged pickers
                    // therefore returns the same four dates.
                    from.Value = start; to.Value = end;
                    int days = Math.Max(1, (end - start).Days + 1);
                    DateTime previousEnd = start.AddDays(-1); DateTime previousStart = previousEnd.AddDays(-(days - 1));
                    return new DateTime[] { start, end, previousStart, previousEnd };
                };
                Func<List<W1800PerformanceRow>> calculate = () =>
                {
                    DateTime[] dates = resolvePeriod();
                    // Index 0 is "all disciplines"; the empty string skips the filter below.
                    string selectedDiscipline = discipline.SelectedIndex <= 0 ? "" : discipline.SelectedItem.ToString();
                    // Only records whose status is "inaktiv", in any case, are dropped; a null or
                    // other status is kept.
                    List<MobileSessionRecord> sessions = data.MobileSessions.Where(x => x != null && !string.Equals(x.RecordStatus, "inaktiv", StringComparison.OrdinalIgnoreCase)).ToList();
                    // Parses with the current culture first, then the invariant one. A date
                    // neither can read yields null, and that session falls into neither period.
                    // The time of day is dropped so sessions on the end date still count.
                    Func<MobileSessionRecord, DateTime?> sessionDate = x => { DateTime d; if (!DateTime.TryParse(x.Date, CultureInfo.CurrentCulture, DateTimeStyles.None, out d) && !DateTime.TryParse(x.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return null; return d.Date; };
                    Func<MobileSessionRecord, string> disc = x => (x.DisciplineCode + " - " + x.DisciplineName).Trim(' ', '-');
                    // The profile keeps shot count and maximum score apart, so 40-shot and 60-shot
                    // results are never averaged together. A MaxScore of 0 or less is shown as
                    // "?", so such sessions share one profile per discipline and shot count.
                    Func<MobileSessionRecord, string> profile = x => disc(x) + " | " + x.ShotCount.ToString(CultureInfo.InvariantCulture) + " Schuss | max. " + (x.MaxScore > 0 ? x.MaxScore.ToString("0.##", CultureInfo.InvariantCulture) : "?");
                    if (!string.IsNullOrWhiteSpace(selectedDiscipline)) sessions = sessions.Where(x => string.Equals(disc(x), selectedDiscipline, StringComparison.CurrentCultureIgnoreCase)).ToList();
                    List<W1800PerformanceRow> result = new List<W1800PerformanceRow>();
                    // Compare like with like: only one exact discipline/score-profile may enter a period average.
                    foreach (var group in sessions.GroupBy(x => (string.IsNullOrWhiteSpace(x.MemberId) ? x.UserCode ?? x.SenderName ?? "" : x.MemberId) + "|" + profile(x), StringComparer.OrdinalIgnoreCase))
                    {
                        // The group key uses MemberId, else UserCode, else SenderName, compared
                        // ordinally ignoring case. An empty but non-null UserCode is used as it
                        // stands. One shooter therefore yields one row per profile.
                        List<MobileSessionRecord> current = group.Where(x => sessionDate(x).HasValue && sessionDate(x).Value >= dates[0] && sessionDate(x).Value <= dates[1]).ToList();
                        // A combination with sessions only in the previous period produces no row.
                        if (current.Count == 0) continue;
                        List<MobileSessionRecord> previous = group.Where(x => sessionDate(x).HasValue && sessionDate(x).Value >= dates[2] && sessionDate(x).Value <= dates[3]).ToList();
                        // Example: previous totals 380 and current 390.5 give delta 10.5 and
                        // percent 2.763…, shown as +2.76 and "steigend". With no previous
                        // sessions, the previous average, delta and percent all stay 0 and the
                        // trend is "gleichbleibend".
                        decimal currentAverage = current.Average(x => x.Total); decimal previousAverage = previous.Count == 0 ? 0 : previous.Average(x => x.Total);
                        decimal delta = previous.Count == 0 ? 0 : currentAverage - previousAverage;
                        decimal percent = previousAverage == 0 ? 0 : delta / previousAverage * 100m;
                        // A change under 0.005 counts as unchanged, the same precision as the two
                        // decimals displayed.
                        string trend = previous.Count == 0 || Math.Abs(delta) < 0.005m ? W1800Text.T("gleichbleibend") : delta > 0 ? W1800Text.T("steigend") : W1800Text.T("fallend");
                        MobileSessionRecord first = current[0];
                        // The name comes from the first current-period session: SenderName, else
                        // the member's FullName looked up by MemberId, else UserCode, else the
                        // fixed text, which is not passed through W1800Text.T.
                        string shooter = first.SenderName;
                        if (string.IsNullOrWhiteSpace(shooter) && !string.IsNullOrWhiteSpace(first.MemberId)) { MemberRecord m = data.Members.FirstOrDefault(x => x != null && string.Equals(x.Id, first.MemberId, StringComparison.OrdinalIgnoreCase)); if (m != null) shooter = m.FullName; }
                        if (string.IsNullOrWhiteSpace(shooter)) shooter = string.IsNullOrWhiteSpace(first.UserCode) ? "Unbekannter Schütze" : first.UserCode;
                        // Best covers the current period only. Discipline stores the full profile
                        // string, which the team button groups on.
                        result.Add(new W1800PerformanceRow { Key = group.Key, MemberId = first.MemberId, Shooter = shooter, Discipline = profile(first), SessionCount = current.Count, CurrentAverage = currentAverage, PreviousAverage = previousAverage, Delta = delta, DeltaPercent = percent, Best = current.Max(x => x.Total), Trend = trend });
                    }
                    // The team proposal depends on this order, because it takes rows from the top.
                    return result.OrderByDescending(x => x.CurrentAverage).ThenBy(x => x.Shooter).ToList();
                };
                Action refresh = () =>
                {
                    // Rows are cleared first, so each refresh shows only the latest calculation.
                    grid.Rows.Clear();
                    List<W1800PerformanceRow> rows = calculate();
                    // Numbers are formatted with the current culture. The pattern "+0.##;-0.##;0"
                    // gives a sign to non-zero changes and a plain 0 otherwise. The tag lets the
                    // selection handler recover the full row.
                    foreach (var item in rows) { int ix = grid.Rows.Add(item.Shooter, item.Discipline, item.SessionCount, item.PreviousAverage.ToString("0.##"), item.CurrentAverage.ToString("0.##"), item.Delta.ToString("+0.##;-0.##;0"), item.DeltaPercent.ToString("+0.##;-0.##;0"), item.Trend, item.Best.ToString("0.##")); grid.Rows[ix].Tag = item; }
                    DateTime[] d = resolvePeriod();
                    details.Text = W500Localization.ProgramText("Entwicklung: Veränderung des Durchschnittsergebnisses im gewählten Vergleichszeitraum.\r\n\r\n") + W500Localization.ProgramText("Gewählter Zeitraum: ") + d[0].ToString("dd.MM.yyyy") + W500Localization.ProgramText(" bis ") + d[1].ToString("dd.MM.yyyy") + W500Localization.ProgramText("\r\nVergleichszeitraum: ") + d[2].ToString("dd.MM.yyyy") + W500Localization.ProgramText(" bis ") + d[3].ToString("dd.MM.yyyy") + W500Localization.ProgramText("\r\nDisziplin: ") + (string.IsNullOrWhiteSpace(discipline.SelectedItem == null ? "" : discipline.SelectedItem.ToString()) ? W1800Text.T("Alle Disziplinen") : discipline.SelectedItem.ToString()) + W500Localization.ProgramText("\r\nAusgewertete Schützen/Disziplin-Kombinationen: ") + rows.Count.ToString();
                };
                // The dates shown come from the pickers at the moment of selection, not from the
                // row, and rows without a W1800PerformanceRow tag are ignored.
                grid.SelectionChanged += delegate { if (grid.SelectedRows.Count == 0 || !(grid.SelectedRows[0].Tag is W1800PerformanceRow)) return; W1800PerformanceRow row = (W1800PerformanceRow)grid.SelectedRows[0].Tag; DateTime[] d = resolvePeriod(); details.Text = W500Localization.ProgramText("Schütze: ") + row.Shooter + W500Localization.ProgramText("\r\nDisziplin: ") + row.Discipline + W500Localization.ProgramText("\r\nGewählter Zeitraum: ") + d[0].ToString("dd.MM.yyyy") + W500Localization.ProgramText(" bis ") + d[1].ToString("dd.MM.yyyy") + W500Localization.ProgramText("\r\nVergleichszeitraum: ") + d[2].ToString("dd.MM.yyyy") + W500Localization.ProgramText(" bis ") + d[3].ToString("dd.MM.yyyy") + W500Localization.ProgramText("\r\nAusgangsdurchschnitt: ") + row.PreviousAverage.ToString("0.##") + W500Localization.ProgramText("\r\nAktueller Durchschnitt: ") + row.CurrentAverage.ToString("0.##") + W500Localization.ProgramText("\r\nAbsolute Veränderung: ") + row.Delta.ToString("+0.##;-0.##;0") + W500Localization.ProgramText("\r\nProzentuale Veränderung: ") + row.DeltaPercent.ToString("+0.##;-0.##;0") + W500Localization.ProgramText(" %\r\nTrend: ") + W1800Text.T(row.Trend) + W500Localization.ProgramText("\r\nBestwert: ") + row.Best.ToString("0.##") + W500Localization.ProgramText("\r\nDatensätze: ") + row.SessionCount.ToString(); };
                // "From" is editable only for the custom period; "to" stays editable because
                // presets count back from it. Nothing is recalculated until Aktualisieren is
                // clicked.
                period.SelectedIndexChanged += delegate { bool custom = period.SelectedIndex == 3; from.Enabled = custom; to.Enabled = true; };
                update.Click += delegate { refresh(); };
                close.Click += delegate { form.Close(); };
                team.Click += delegate
                { // A proposal is built only for one discipline and only from the selected period.
                    // Index 0 ("all disciplines") is refused so different disciplines are never
                    // mixed in one team.
                    if (discipline.SelectedIndex <= 0) { W500Localization.ShowMessage("Für einen Mannschaftsvorschlag muss genau eine Disziplin gewählt werden. Unterschiedliche Disziplinen werden nicht vermischt."); return; }
                    // One score profile only (the one most shooters have, then the best average), so each shooter stands once and no averages of different shot counts are mixed.
                    List<W1800PerformanceRow> all = calculate(); string chosenProfile = all.GroupBy(x => x.Discipline).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault();
                    // Among profiles with equal row counts, GroupBy keeps first-appearance order
                    // and OrderByDescending is stable. So the tie goes to the profile whose first
                    // row has the highest current average. count is below 1 only when that profile
                    // has no rows, since team size is at least 2.
                    List<W1800PerformanceRow> rows = all.Where(x => x.Discipline == chosenProfile).ToList(); int count = Math.Min((int)teamSize.Value, rows.Count); if (count < 1) { W500Localization.ShowMessage("Für den gewählten Zeitraum liegen keine geeigneten Leistungsdaten vor."); return; }
                    List<W1800PerformanceRow> proposal = rows.Take(count).ToList();
                    StringBuilder report = new StringBuilder(); report.AppendLine(W500Localization.ProgramText("MANNSCHAFTSVORSCHLAG - MILELOR ") + "2.0.0.0"); report.AppendLine();
                    for (int i = 0; i < proposal.Count; i++) report.AppendLine((i + 1).ToString() + ". " + proposal[i].Shooter + " | " + proposal[i].Discipline + " | Ø " + proposal[i].CurrentAverage.ToString("0.##"));
                    // The expected average is the plain mean of the members' current averages, not
                    // weighted by session count: 390, 385 and 380 give 385.
                    report.AppendLine(); report.AppendLine(W500Localization.ProgramText("Erwarteter Mannschaftsdurchschnitt: ") + proposal.Average(x => x.CurrentAverage).ToString("0.##")); report.AppendLine(W500Localization.ProgramText("Auswahlgrundlage: gewählte Disziplin, gewählter Zeitraum und Durchschnitt der importierten BM-Daten.")); report.AppendLine(W500Localization.ProgramText("Die endgültige Entscheidung bleibt beim Verein.")); ShowTextPreview(W1800Text.T("Mannschaftsvorschlag"), report.ToString());
                };

                W2309FixedInsetPanel gridFrame = new W2309FixedInsetPanel(1.0, 4.0, 1.0, 1.0, true);
                gridFrame.AddContent(grid);
                // The placement matches the three row styles set on root.
                root.Controls.Add(controls, 0, 0); root.Controls.Add(gridFrame, 0, 1); root.Controls.Add(details, 0, 2);
                form.Controls.Add(root);
                W5209ResponsiveLayout.BindWrappedFlowHeight(controls, 92);
                // Reapplying index 1 does not raise SelectedIndexChanged when it is already 1, so
                // "from" is disabled explicitly. The first calculation runs only once the form has
                // been shown.
                form.Shown += delegate { period.SelectedIndex = 1; from.Enabled = false; refresh(); };
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
