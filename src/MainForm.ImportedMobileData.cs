/*
 * Imports mobile "BM" data from parsed JSON nodes into the program's data set and shows the
 * imported sessions in a filterable dialog. UpsertSmxMembership finds or creates a membership and
 * only overwrites it under a revision rule. FillMobileSession copies one session node, plus a
 * package-level release level and its nested shot values, into a session record.
 * ShowImportedMobileData builds a modal window in which two closures share one pre-sorted list:
 * one rebuilds the grid from the filters and the other renders the selected row through
 * BuildSmxMobileDetails. The Smx* readers turn missing JSON fields into empty strings, zero or a
 * given fallback, so the import code needs no null checks per field.
 */
namespace ZenneRia
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using System.Linq;

    public partial class MainForm : Form
    {
        /// <summary>
        /// Matches or creates one membership for a member and bumps the caller's created or updated
        /// counter by reference. It returns without changes unless source is a JSON object node and
        /// member is non-null. An existing record that loses the revision check is left as is and
        /// counts as neither created nor updated.
        /// </summary>
        private void UpsertSmxMembership(SmxJsonNode source, MemberRecord member, OrganizationRecord organization, ref int created, ref int updated)
        {
            if (source == null || source.Kind != SmxJsonKind.Object || member == null) return;
            string id = SmxString(source, "Id");
            string organizationName = SmxString(source, "OrganizationName");

            // Lookup order: first an exact Id match, ignoring case, tried only when the source has
            // a non-blank Id. Otherwise it looks for the same member with a matching organization,
            // either by Id when an organization is given or by name in any case, and an equal
            // Federation, with null counted as empty.
            MembershipRecord target = data.Memberships.FirstOrDefault(x => x != null && !string.IsNullOrWhiteSpace(id) && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? data.Memberships.FirstOrDefault(x => x != null && x.MemberId == member.Id && ((organization != null && x.OrganizationId == organization.Id) || string.Equals(x.OrganizationName, organizationName, StringComparison.CurrentCultureIgnoreCase)) && string.Equals(x.Federation ?? "", SmxString(source, "Federation") ?? "", StringComparison.CurrentCultureIgnoreCase));
            // A missing or non-positive Revision reads as 0 here and is raised to 1, so every
            // stored membership has revision 1 or higher.
            int revision = Math.Max(1, SmxInt(source, "Revision"));
            bool isNew = target == null;
            if (isNew)
            {
                target = new MembershipRecord();
                // Without a source Id, the new record keeps whatever Id MembershipRecord gives it.
                if (!string.IsNullOrWhiteSpace(id)) target.Id = id;
                data.Memberships.Add(target);
                created++;
            }
            // Overwrite rule: a new record, a strictly higher revision, or any record not already
            // marked "BM". For example, a stored BM record at revision 3 ignores an incoming
            // revision 3 but takes revision 4. A record from another source is overwritten at any
            // revision and then becomes "BM".
            if (isNew || revision > target.Revision || !string.Equals(target.SourceSystem, "BM", StringComparison.OrdinalIgnoreCase))
            {
                target.MemberId = member.Id;
                // SmxPrefer keeps the stored value when the incoming one is blank, so partial
                // packages don't wipe known fields.
                target.Federation = SmxPrefer(SmxString(source, "Federation"), target.Federation);
                // Unlike the neighbouring fields, OrganizationId is replaced outright and becomes
                // blank when neither an organization nor a source value exists.
                target.OrganizationId = organization == null ? SmxString(source, "OrganizationId") : organization.Id;
                target.OrganizationName = SmxPrefer(organizationName, target.OrganizationName);
                target.MemberNumber = SmxPrefer(SmxString(source, "MemberNumber"), target.MemberNumber);
                // Active defaults to true when the field is absent.
                target.Active = SmxBool(source, "Active", true);
                target.SortOrder = SmxInt(source, "SortOrder");
                // CreatedAt keeps the stored value unless the source carries a parseable date. A
                // record whose CreatedAt is still DateTime.MinValue gets the current time instead.
                target.CreatedAt = SmxDate(SmxString(source, "CreatedAt"), target.CreatedAt == DateTime.MinValue ? DateTime.Now : target.CreatedAt);
                target.ModifiedAt = SmxDate(SmxString(source, "ModifiedAt"), DateTime.Now);
                target.Revision = revision;
                target.SourceSystem = "BM";
                target.RecordStatus = SmxPrefer(SmxString(source, "RecordStatus"), "aktiv");
                // A record created in this same call was already counted in created, so it is not
                // counted again here.
                if (!isNew) updated++;
            }
        }

        /// <summary>
        /// Overwrites every mapped field of target from one session node, so target may be a fresh
        /// or an existing record. A null member leaves the sender fields blank. ReleaseLevel is
        /// read from the package node, not the session. The ShotValues lookup calls Get on source
        /// directly, so source must be non-null.
        /// </summary>
        private void FillMobileSession(MobileSessionRecord target, SmxJsonNode source, SmxJsonNode package, MemberRecord member, string sourceFile)
        {
            target.Id = SmxString(source, "Id");
            // Member id, name and user code are copied as a snapshot at import time, not linked.
            target.MemberId = member == null ? "" : member.Id;
            target.SenderName = member == null ? "" : member.FullName;
            target.UserCode = member == null ? "" : member.UserCode;
            target.Type = SmxString(source, "Type"); target.InputMode = SmxString(source, "InputMode"); target.ScoreUnit = SmxString(source, "ScoreUnit");
            target.ScoreDirection = SmxString(source, "ScoreDirection"); target.DerivedMetricsAvailable = SmxBool(source, "DerivedMetricsAvailable", false); target.ChampionshipLevel = SmxString(source, "ChampionshipLevel");
            target.Date = SmxString(source, "Date"); target.StartTime = SmxString(source, "StartTime"); target.EndTime = SmxString(source, "EndTime");
            target.DisciplineId = SmxString(source, "DisciplineId"); target.DisciplineCode = SmxString(source, "DisciplineCode"); target.DisciplineName = SmxString(source, "DisciplineName");
            target.Federation = SmxString(source, "Federation"); target.WeaponType = SmxString(source, "WeaponType"); target.RuleVersion = SmxString(source, "RuleVersion");
            target.MembershipId = SmxString(source, "MembershipId"); target.OrganizationIdSnapshot = SmxString(source, "OrganizationIdSnapshot"); target.OrganizationNameSnapshot = SmxString(source, "OrganizationNameSnapshot"); target.MemberNumberSnapshot = SmxString(source, "MemberNumberSnapshot");
            target.ShotCount = SmxInt(source, "ShotCount"); target.Total = SmxDecimal(source, "Total"); target.MaxScore = SmxDecimal(source, "MaxScore"); target.Percent = SmxDecimal(source, "Percent");
            target.AveragePerShot = SmxDecimal(source, "AveragePerShot"); target.BestSeries = SmxDecimal(source, "BestSeries"); target.WorstSeries = SmxDecimal(source, "WorstSeries");
            target.Distance = SmxString(source, "Distance"); target.Position = SmxString(source, "Position"); target.Caliber = SmxString(source, "Caliber"); target.TimeRule = SmxString(source, "TimeRule"); target.Note = SmxString(source, "Note");
            // ImportedAt is stamped with the current time on every fill, so importing the same
            // session again moves it forward.
            target.ReleaseLevel = SmxString(package, "ReleaseLevel"); target.SourceFile = sourceFile; target.ImportedAt = DateTime.Now;
            // ModifiedAt falls back to the CreatedAt just set, so a session without any dates gets
            // equal created and modified times.
            target.CreatedAt = SmxDate(SmxString(source, "CreatedAt"), DateTime.Now); target.ModifiedAt = SmxDate(SmxString(source, "ModifiedAt"), target.CreatedAt);
            target.Revision = Math.Max(1, SmxInt(source, "Revision")); target.SourceSystem = "BM"; target.RecordStatus = SmxPrefer(SmxString(source, "RecordStatus"), "aktiv"); target.WithdrawnAt = SmxString(source, "WithdrawnAt");
            // The series list is replaced rather than cleared, so refilling an existing record
            // never appends to its old series.
            target.ShotSeries = new List<MobileShotSeries>();

            // ShotValues is expected to be an array of arrays. For example, [[10,9.5],[8]] becomes
            // series 1 with 10 and 9.5, and series 2 with 8.
            SmxJsonNode series = source.Get("ShotValues");
            if (series != null && series.Kind == SmxJsonKind.Array)
            {
                int number = 1;
                foreach (SmxJsonNode group in series.ArrayItems)
                {
                    MobileShotSeries s = new MobileShotSeries();
                    // Numbers are assigned per outer item before the type check, so a non-array
                    // entry still uses up a number and yields an empty series. This keeps the
                    // numbering positional.
                    s.Number = number++;
                    if (group != null && group.Kind == SmxJsonKind.Array)
                    {
                        foreach (SmxJsonNode value in group.ArrayItems) s.Values.Add(value.AsDecimal());
                    }
                    target.ShotSeries.Add(s);
                }
            }
            // Called last, after all fields and series are set, with the same session and package
            // nodes.
            W1101Exchange.Capture(target, source, package);
        }

        /// <summary>
        /// Shows a message and returns when nothing has been imported yet. Otherwise it opens a
        /// modal dialog that is disposed when it closes.
        /// </summary>
        private void ShowImportedMobileData()
        {
            if (data.MobileSessions == null || data.MobileSessions.Count == 0)
            {
                W500Localization.ShowMessage("Es wurden noch keine BM-Datensätze importiert.", "Importierte BM-Daten", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("5.2 Importierte BM-Daten");
                form.StartPosition = FormStartPosition.CenterParent;
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                // The size is clamped between the minimum and maximum and follows the screen's
                // working area. On 1920×1080 this gives min(1280, max(980, 1840)) = 1280 by 820.
                // On 1024×768 it gives 980 by max(660, 688) = 688.
                form.Size = new Size(Math.Min(1280, Math.Max(980, wa.Width - 80)), Math.Min(820, Math.Max(660, wa.Height - 80)));
                form.MinimumSize = new Size(980, 660);
                form.FormBorderStyle = FormBorderStyle.Sizable; form.AutoScroll = false; form.MaximizeBox = true; form.MinimizeBox = false; form.ShowInTaskbar = false;

                // The rows are header, filters, grid, details and buttons. Three rows are fixed in
                // pixels, and the grid and details split the remaining height 59:41.
                TableLayoutPanel root = new TableLayoutPanel(); root.Dock = DockStyle.Fill; root.Padding = new Padding(14); root.ColumnCount = 1; root.RowCount = 5;
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 59F));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 41F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));

                Panel header = new Panel(); header.Dock = DockStyle.Fill;
                Label lb = new Label(); lb.Dock = DockStyle.Top; lb.Height = 36; lb.TextAlign = ContentAlignment.MiddleLeft; lb.Font = new Font("Segoe UI", 16F, FontStyle.Bold); lb.Text = "MILELOR-05-02-00  Importierte BM-Daten";
                Label summaryLabel = new Label(); summaryLabel.Dock = DockStyle.Fill; summaryLabel.TextAlign = ContentAlignment.MiddleLeft; summaryLabel.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
                // The filling summary label is added before the top-docked title. WinForms docks
                // later-added controls first, so the title claims its 36 pixels and the summary
                // fills the rest.
                header.Controls.Add(summaryLabel); header.Controls.Add(lb);

                FlowLayoutPanel filters = new FlowLayoutPanel(); filters.Dock = DockStyle.Fill; filters.FlowDirection = FlowDirection.LeftToRight; filters.WrapContents = true; filters.AutoScroll = false; filters.Padding = new Padding(0, 5, 0, 3);
                Label lbSearch = new Label(); lbSearch.Text = W500Localization.ProgramText("Suche"); lbSearch.TextAlign = ContentAlignment.MiddleLeft; lbSearch.AutoSize = false; lbSearch.Width = 58; lbSearch.Height = 34;
                TextBox search = new TextBox(); search.Width = 300; search.Height = 34; search.Name = "W0502Search";
                Label lbType = new Label(); lbType.Text = W500Localization.ProgramText("Art"); lbType.TextAlign = ContentAlignment.MiddleLeft; lbType.AutoSize = false; lbType.Width = 44; lbType.Height = 34; lbType.Margin = new Padding(18, 0, 0, 0);
                ComboBox typeFilter = new ComboBox(); typeFilter.DropDownStyle = ComboBoxStyle.DropDownList; typeFilter.Width = 170; typeFilter.Height = 34; typeFilter.Name = "W0502TypeFilter";
                // The item order matters: refreshGrid treats index 1, 2 and 3 as the raw types
                // training, wettkampf and meisterschaft, and index 0 as no filter.
                typeFilter.Items.Add(W500Localization.ProgramText("Alle")); typeFilter.Items.Add(W500Localization.ProgramText("Training")); typeFilter.Items.Add(W500Localization.ProgramText("Wettkampf")); typeFilter.Items.Add(W500Localization.ProgramText("Meisterschaft/Turnier")); typeFilter.SelectedIndex = 0;
                Button reset = new Button(); reset.Text = W500Localization.ProgramText("Filter zurücksetzen"); reset.AutoSize = false; reset.Width = 170; reset.Height = 34; reset.Margin = new Padding(18, 0, 0, 0);
                filters.Controls.Add(lbSearch); filters.Controls.Add(search); filters.Controls.Add(lbType); filters.Controls.Add(typeFilter); filters.Controls.Add(reset);

                DataGridView grid = new DataGridView(); grid.Name = "W0502ImportedMobileGrid"; grid.Tag = "W5209-PreserveGridLayout"; grid.Dock = DockStyle.Fill;
                grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.AllowUserToResizeRows = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None; grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None; grid.RowHeadersVisible = false; grid.BorderStyle = BorderStyle.FixedSingle; grid.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular);
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing; grid.ColumnHeadersHeight = 38; grid.RowTemplate.Height = 30;
                // The column order must match the value order passed to Rows.Add in refreshGrid.
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Datum", Width = 104, MinimumWidth = 94, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Shooter", HeaderText = "Schütze", Width = 180, MinimumWidth = 145, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = "Art", Width = 100, MinimumWidth = 86, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Discipline", HeaderText = "Disziplin", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 260, FillWeight = 100F, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Organization", HeaderText = "Organisation", Width = 170, MinimumWidth = 140, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Shots", HeaderText = "Schüsse", Width = 78, MinimumWidth = 72, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Gesamt", Width = 86, MinimumWidth = 76, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Percent", HeaderText = "%", Width = 70, MinimumWidth = 62, SortMode = DataGridViewColumnSortMode.Automatic });
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Revision", HeaderText = "Revision", Width = 72, MinimumWidth = 66, SortMode = DataGridViewColumnSortMode.Automatic });

                GroupBox details = new GroupBox(); details.Dock = DockStyle.Fill; details.Text = W500Localization.ProgramText("Details zum ausgewählten BM-Datensatz"); details.Padding = new Padding(10, 26, 10, 10);
                TextBox detailsText = new TextBox(); detailsText.Dock = DockStyle.Fill; detailsText.Multiline = true; detailsText.ReadOnly = true; detailsText.ScrollBars = ScrollBars.Vertical; detailsText.WordWrap = true; detailsText.Font = new Font("Segoe UI", 10.5F, FontStyle.Regular); detailsText.ShortcutsEnabled = true; details.Controls.Add(detailsText);

                FlowLayoutPanel buttons = new FlowLayoutPanel(); buttons.Dock = DockStyle.Fill; buttons.FlowDirection = FlowDirection.RightToLeft; buttons.WrapContents = false; buttons.Padding = new Padding(0, 7, 0, 0);
                // DialogResult Cancel, together with form.CancelButton, lets both this button and
                // the Escape key close the dialog.
                Button close = new Button(); close.Text = W500Localization.ProgramText("← Zurück"); close.DialogResult = DialogResult.Cancel; close.Width = 160; close.Height = 36; buttons.Controls.Add(close);
                form.CancelButton = close;

                // Sorted once when the dialog opens. Null entries are dropped, and Date is
                // compared as text, descending. Year-first date text therefore sorts newest first,
                // and sessions added while the dialog is open are not shown.
                List<MobileSessionRecord> ordered = data.MobileSessions.Where(x => x != null).OrderByDescending(x => x.Date).ThenBy(x => x.SenderName).ToList();
                // Empties the details when nothing is selected. It keeps the old text when the row
                // carries no record, and scrolls new text back to the top.
                Action refreshDetails = delegate
                {
                    if (grid.SelectedRows.Count == 0) { detailsText.Text = ""; return; }
                    MobileSessionRecord item = grid.SelectedRows[0].Tag as MobileSessionRecord;
                    if (item == null) return;
                    detailsText.Text = BuildSmxMobileDetails(item);
                    detailsText.SelectionStart = 0; detailsText.SelectionLength = 0; detailsText.ScrollToCaret();
                };
                // Rebuilds the rows from the filters and tries to keep the selection by
                // remembering the selected record's Id before the rows are cleared.
                Action refreshGrid = delegate
                {
                    string selectedId = "";
                    if (grid.SelectedRows.Count > 0) { MobileSessionRecord selected = grid.SelectedRows[0].Tag as MobileSessionRecord; if (selected != null) selectedId = selected.Id ?? ""; }
                    string needle = (search.Text ?? "").Trim(); int mode = typeFilter.SelectedIndex;
                    grid.Rows.Clear();
                    foreach (MobileSessionRecord item in ordered)
                    {
                        // The filters compare the raw Type value, so a session with any other type
                        // shows only under "Alle".
                        if (mode == 1 && !string.Equals(item.Type, "training", StringComparison.OrdinalIgnoreCase)) continue;
                        if (mode == 2 && !string.Equals(item.Type, "wettkampf", StringComparison.OrdinalIgnoreCase)) continue;
                        if (mode == 3 && !string.Equals(item.Type, "meisterschaft", StringComparison.OrdinalIgnoreCase)) continue;
                        string discipline = SmxMobileDisciplineText(item);
                        // The search runs over date, sender, raw type, discipline text,
                        // organization and user code, ignoring case. Newline separators keep a
                        // match from spanning two fields.
                        if (!string.IsNullOrWhiteSpace(needle) && (item.Date + "\n" + item.SenderName + "\n" + item.Type + "\n" + discipline + "\n" + item.OrganizationNameSnapshot + "\n" + item.UserCode).IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                        // Total and Percent are added as "0.##" strings, for example 95.5 → "95.5"
                        // and 100 → "100". Automatic sorting on those columns therefore compares
                        // text, so "100" sorts before "95.5".
                        int row = grid.Rows.Add(item.Date, item.SenderName, SmxMobileTypeText(item.Type), discipline, item.OrganizationNameSnapshot, item.ShotCount, item.Total.ToString("0.##"), item.Percent.ToString("0.##"), item.Revision);
                        // The row Tag holds the record itself, and both selection recovery and
                        // refreshDetails read it back from there.
                        grid.Rows[row].Tag = item;
                        if (!string.IsNullOrWhiteSpace(selectedId) && string.Equals(item.Id, selectedId, StringComparison.OrdinalIgnoreCase)) grid.Rows[row].Selected = true;
                    }
                    summaryLabel.Text = W500Localization.ProgramText("Angezeigt: ") + grid.Rows.Count + " / " + ordered.Count + "   ·   " + W500Localization.ProgramText("Doppelklick oder Auswahl zeigt alle Details und Schusswerte.");
                    // If the earlier selection was filtered out, the first row is selected, and
                    // CurrentCell is moved there so keyboard navigation starts from the
                    // highlighted row.
                    if (grid.Rows.Count > 0 && grid.SelectedRows.Count == 0) { grid.ClearSelection(); grid.Rows[0].Selected = true; grid.CurrentCell = grid.Rows[0].Cells[0]; }
                    // Called explicitly so the details are emptied when the filter leaves no rows,
                    // because clearing an empty grid may raise no selection change.
                    refreshDetails();
                };
                grid.SelectionChanged += delegate { refreshDetails(); };
                search.TextChanged += delegate { refreshGrid(); };
                typeFilter.SelectedIndexChanged += delegate { refreshGrid(); };
                // Setting the text and the index each rebuild the grid through their own handlers,
                // but only when the value actually changes.
                reset.Click += delegate { search.Text = ""; typeFilter.SelectedIndex = 0; search.Focus(); };

                root.Controls.Add(header, 0, 0);
                root.Controls.Add(filters, 0, 1);
                root.Controls.Add(grid, 0, 2);
                root.Controls.Add(details, 0, 3);
                root.Controls.Add(buttons, 0, 4);
                // 52 matches the filter row's absolute height set above.
                W5209ResponsiveLayout.BindWrappedFlowHeight(filters, 52);
                form.Controls.Add(root);

                // The first fill is posted with BeginInvoke from Shown, so it runs after the
                // dialog is on screen. The grid sizing settings are applied again just before it.
                form.Shown += delegate
                {
                    form.BeginInvoke(new MethodInvoker(delegate
                    {
                        ConfigureSmxMobileGrid(grid);
                        refreshGrid();
                        search.Focus();
                    }));
                };

                // The using block disposes the form and its closures once this call returns.
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Re-applies the fixed row and header heights and the filling Discipline column. It does
        /// nothing for a null or disposed grid.
        /// </summary>
        private void ConfigureSmxMobileGrid(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed) return;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            grid.RowTemplate.Height = 30;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 38;
            if (grid.Columns["Discipline"] != null) grid.Columns["Discipline"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }

        /// <summary>
        /// Maps the raw type keys, ignoring case, to localized labels. Unknown values pass through
        /// unchanged, and null becomes "".
        /// </summary>
        private string SmxMobileTypeText(string value)
        {
            if (string.Equals(value, "training", StringComparison.OrdinalIgnoreCase)) return W500Localization.ProgramText("Training");
            if (string.Equals(value, "wettkampf", StringComparison.OrdinalIgnoreCase)) return W500Localization.ProgramText("Wettkampf");
            if (string.Equals(value, "meisterschaft", StringComparison.OrdinalIgnoreCase)) return W500Localization.ProgramText("Meisterschaft/Turnier");
            return value ?? "";
        }

        /// <summary>
        /// Joins code and name without repeating the code. For example, code "1.10" with name "Air
        /// pistol" gives "1.10 – Air pistol", name "1.10 Air pistol" stays as is, and a blank code
        /// or name yields the other one alone.
        /// </summary>
        private string SmxMobileDisciplineText(MobileSessionRecord item)
        {
            if (item == null) return "";
            string code = (item.DisciplineCode ?? "").Trim(); string name = (item.DisciplineName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(code)) return name;
            if (string.IsNullOrWhiteSpace(name)) return code;
            if (name.StartsWith(code, StringComparison.CurrentCultureIgnoreCase)) return name;
            return code + " – " + name;
        }

        private string BuildSmxMobileDetails(MobileSessionRecord item)
        {
            if (item == null) return "";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(W500Localization.ProgramText("Schütze: ") + item.SenderName + (string.IsNullOrWhiteSpace(item.UserCode) ? "" : " (" + item.UserCode + ")"));
            sb.AppendLine(W500Localization.ProgramText("Datum/Zeit: ") + item.Date + " " + item.StartTime + (string.IsNullOrWhiteSpace(item.EndTime) ? "" : " – " + item.EndTime));
            sb.AppendLine(W500Localization.ProgramText("Art: ") + SmxMobileTypeText(item.Type) + (string.IsNullOrWhiteSpace(item.ChampionshipLevel) ? "" : " · " + W500Localization.ProgramText(item.ChampionshipLevel)));
            // The event line is added only when Type is exactly lowercase "meisterschaft", because
            // this check uses ordinal == rather than the case-insensitive comparison used
            // elsewhere.
            if (item.Type == "meisterschaft") sb.AppendLine(W500Localization.ProgramText("BM / externe Veranstaltung: ") + item.EventName + " · " + item.EventLocation + " · " + item.EventOrganizer + " · " + item.Placement + "/" + item.ParticipantCount);
            sb.AppendLine(W500Localization.ProgramText("Status: ") + item.RecordStatus + " · SMX: " + item.SmxExportId + " · " + W500Localization.ProgramText("Ursprung: ") + item.OriginRecordId + " · " + W500Localization.ProgramText("Eingabeart: ") + item.InputMode);
            sb.AppendLine(W500Localization.ProgramText("Disziplin: ") + W500Localization.ProfileNameText(SmxMobileDisciplineText(item)));
            // The member number is appended only when present, then the line is ended.
            sb.Append(W500Localization.ProgramText("Organisation: ") + item.OrganizationNameSnapshot); if (!string.IsNullOrWhiteSpace(item.MemberNumberSnapshot)) sb.Append(" · " + W500Localization.ProgramText("Mitgliedsnummer: ") + item.MemberNumberSnapshot); sb.AppendLine();
            sb.AppendLine(W500Localization.ProgramText("Wertung: ") + item.Total.ToString("0.##") + " / " + item.MaxScore.ToString("0.##") + " · " + item.Percent.ToString("0.##") + " % · " + item.ShotCount + " " + W500Localization.ProgramText("Schüsse"));
            // ReleaseLevel is passed through ProgramText as a key, so known levels show localized.
            sb.AppendLine(W500Localization.ProgramText("Freigabestufe: ") + W500Localization.ProgramText(item.ReleaseLevel) + " · " + W500Localization.ProgramText("Revision: ") + item.Revision + " · UUID: " + item.Id);
            if (!string.IsNullOrWhiteSpace(item.Distance)) sb.AppendLine(W500Localization.ProgramText("Entfernung: ") + W500Localization.ProfileText(item.Distance));
            if (!string.IsNullOrWhiteSpace(item.Position)) sb.AppendLine(W500Localization.ProgramText("Anschlag: ") + W500Localization.ProfileValueText(item.Position));
            if (!string.IsNullOrWhiteSpace(item.Caliber)) sb.AppendLine(W500Localization.ProgramText("Ausrüstung: ") + W500Localization.ProfileValueText(item.Caliber));
            if (!string.IsNullOrWhiteSpace(item.TimeRule)) sb.AppendLine(W500Localization.ProgramText("Zeitregel: ") + W500Localization.ProfileValueText(item.TimeRule));
            if (item.ShotSeries != null && item.ShotSeries.Count > 0)
            {
                sb.AppendLine(); sb.AppendLine(W500Localization.ProgramText("Schusswerte:"));
                // Each series is listed as its values joined by " | ", followed by the series
                // total. For example, 10 and 9.5 give "10 | 9.5 = " plus the Total from
                // MobileShotSeries.
                foreach (MobileShotSeries s in item.ShotSeries) sb.AppendLine(W500Localization.ProgramText("Serie ") + s.Number + ": " + string.Join(" | ", s.Values.Select(x => x.ToString("0.##")).ToArray()) + " = " + s.Total.ToString("0.##"));
            }
            if (!string.IsNullOrWhiteSpace(item.Note)) { sb.AppendLine(); sb.AppendLine(W500Localization.ProgramText("Bemerkung: ") + item.Note); }
            // The import time is printed in a fixed day-first format, independent of the current
            // culture.
            sb.AppendLine(); sb.AppendLine(W500Localization.ProgramText("Importiert: ") + item.ImportedAt.ToString("dd.MM.yyyy HH:mm:ss")); sb.AppendLine(W500Localization.ProgramText("Quelldatei: ") + item.SourceFile);
            return sb.ToString();
        }

        /// <summary>
        /// Returns "" when the node or the field is missing, so callers can compare and concatenate
        /// without null checks.
        /// </summary>
        private string SmxString(SmxJsonNode node, string name) { SmxJsonNode v = node == null ? null : node.Get(name); return v == null ? "" : v.AsString(); }
        /// <summary>
        /// A missing field reads as 0, which callers such as the revision handling then clamp.
        /// </summary>
        private int SmxInt(SmxJsonNode node, string name) { SmxJsonNode v = node == null ? null : node.Get(name); return v == null ? 0 : v.AsInt(); }
        private decimal SmxDecimal(SmxJsonNode node, string name) { SmxJsonNode v = node == null ? null : node.Get(name); return v == null ? 0M : v.AsDecimal(); }
        /// <summary>
        /// The fallback is used both for a missing field and as the value AsBool falls back to.
        /// </summary>
        private bool SmxBool(SmxJsonNode node, string name, bool fallback) { SmxJsonNode v = node == null ? null : node.Get(name); return v == null ? fallback : v.AsBool(fallback); }
        /// <summary>
        /// Trims a non-blank value, otherwise returns the fallback with null turned into "". For
        /// example, ("  x ", "y") gives "x" and (" ", null) gives "".
        /// </summary>
        private string SmxPrefer(string value, string fallback) { return string.IsNullOrWhiteSpace(value) ? (fallback ?? "") : value.Trim(); }
        /// <summary>
        /// Parses with the invariant culture and RoundtripKind, so a trailing "Z" or offset keeps
        /// its DateTimeKind. Blank or unparseable text returns the fallback.
        /// </summary>
        private DateTime SmxDate(string value, DateTime fallback) { DateTime parsed; return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) ? parsed : fallback; }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters, with null hashed
        /// as the empty string.
        /// </summary>
        private string SmxSha256(string text) { using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) { byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")); StringBuilder sb = new StringBuilder(bytes.Length * 2); foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture)); return sb.ToString(); } }
    }
}
