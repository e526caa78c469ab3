/*
 * Shows the club directory of the passed data in a grid with a search box and a logo panel, and
 * edits it in place. The constructor fills defaults and snapshots the list; grid edits, additions,
 * deletions and logo changes then write straight into data.ClubDirectory, record touched rows in
 * grid.Changed and set the dirty flag. Save stamps the changed records and calls the save action,
 * then takes a new snapshot. Closing with unsaved edits asks the user, and discarding restores the
 * list from the last snapshot. Logo files are written or deleted on disk at once, apart from that
 * cycle.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// 9.1 Vereinsverzeichnis und Logos: address, contact and dispatch data of the clubs that
    /// invitations and certificates use, with one logo per club. Changes are written to the
    /// records at once and stored through the save action; read-only mode only shows the list.
    /// </summary>
    internal class W31ClubDirectoryForm : Form
    {
        private readonly AppData data;
        private readonly Action saveAction;
        private readonly bool readOnly;
        private readonly W3RecordGrid<ClubDirectoryRecord> grid;
        private readonly TextBox search;
        private readonly PictureBox logo;
        private readonly Label status;
        /// <summary>
        /// Set by MarkDirty and cleared only by a successful Save; OnFormClosing asks about saving
        /// only while it is true.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// The directory as it was at the last save, for discarding edits on close.
        /// </summary>
        private string savedState;

        public W31ClubDirectoryForm(AppData appData, Action save, bool readOnly)
        {
            // With a null argument the form edits a fresh private AppData, so its changes reach no
            // caller's data.
            data = appData ?? new AppData();
            saveAction = save;
            this.readOnly = readOnly;
            W31ClubDirectoryTools.EnsureDefaults(data);
            // Taken after EnsureDefaults, so filled-in defaults count as the saved state and are
            // kept when edits are discarded.
            savedState = W3DataTools.Snapshot(data.ClubDirectory);

            Text = "9.1 " + W500Localization.ProgramText("Vereinsverzeichnis und Logos") + (readOnly ? " – " + W500Localization.ProgramText("nur Ansicht") : "");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1240, 760);
            MinimumSize = new Size(900, 560);
            AutoScaleMode = AutoScaleMode.Dpi;

            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, WrapContents = false, Padding = new Padding(10, 8, 10, 4) };
            search = new TextBox { Width = 420 };
            W2007ControlExtensions.PlaceholderTextCompat(search, "Verein, Ort, Verband oder E-Mail suchen");
            search.TextChanged += delegate { ApplyFilter(); };
            top.Controls.Add(new Label { Text = W500Localization.ProgramText("Suche"), AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
            top.Controls.Add(search);

            // Choices for the Verband column: "DSB", every federation already used in the
            // directory, and the short names of organizations whose type contains "Bund". Blanks
            // are dropped and duplicates differing only in case are merged. For example, "dsb" in
            // a record and "DSB" give one entry.
            string[] federations = new[] { "DSB" }
                .Concat(data.ClubDirectory.Select(x => x.Federation))
                .Concat((data.Organizations ?? new System.Collections.Generic.List<OrganizationRecord>()).Where(x => x != null && (x.OrganizationType ?? "").IndexOf("Bund", StringComparison.OrdinalIgnoreCase) >= 0).Select(x => x.ShortName))
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x).ToArray();
            grid = new W3RecordGrid<ClubDirectoryRecord>(readOnly);
            // Text setters trim the entered value. The Versandart setter stores the choice as it
            // is.
            grid.TextColumn("Verein", r => r.Name, (r, v) => r.Name = v.Trim(), 180)
                .TextColumn("Kurzname", r => r.ShortName, (r, v) => r.ShortName = v.Trim(), 90)
                .TextColumn("PLZ", r => r.PostalCode, (r, v) => r.PostalCode = v.Trim(), 55)
                .TextColumn("Ort", r => r.City, (r, v) => r.City = v.Trim(), 100)
                .TextColumn("Bundesland", r => r.State, (r, v) => r.State = v.Trim(), 90)
                .ChoiceColumn("Verband", federations, r => r.Federation, (r, v) => r.Federation = v.Trim(), 70)
                .TextColumn("E-Mail", r => r.Email, (r, v) => r.Email = v.Trim(), 150)
                .TextColumn("Ansprechpartner", r => r.ContactName, (r, v) => r.ContactName = v.Trim(), 110)
                .ChoiceColumn("Versandart", new[] { "E-Mail", "PDF", "Post" }, r => r.PreferredDispatch, (r, v) => r.PreferredDispatch = v, 70)
                .CheckColumn("Aktiv", r => r.Active, (r, v) => r.Active = v);
            // Any grid edit marks the record as user-defined and the form as unsaved.
            grid.RecordEdited += delegate(ClubDirectoryRecord record) { record.UserDefined = true; MarkDirty(); };
            grid.SelectionChanged += delegate { ShowLogo(); };

            TableLayoutPanel side = new TableLayoutPanel { Dock = DockStyle.Right, Width = 250, ColumnCount = 1, RowCount = 5, Padding = new Padding(8) };
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            side.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            logo = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            Button chooseLogo = new Button { Text = W500Localization.ProgramText("Logo auswählen"), Dock = DockStyle.Fill, Enabled = !readOnly };
            Button removeLogo = new Button { Text = W500Localization.ProgramText("Logo entfernen"), Dock = DockStyle.Fill, Enabled = !readOnly };
            chooseLogo.Click += delegate { ChooseLogo(); };
            removeLogo.Click += delegate { RemoveLogo(); };
            side.Controls.Add(new Label { Text = W500Localization.ProgramText("Vereinslogo"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            side.Controls.Add(logo, 0, 1);
            side.Controls.Add(chooseLogo, 0, 2);
            side.Controls.Add(removeLogo, 0, 3);

            // RightToLeft flow puts the first added control at the right edge. Zurück ends up
            // rightmost, followed leftward by Speichern, Verein löschen, Neuer Verein and the
            // status label.
            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            Button back = new Button { Text = "← " + W500Localization.ProgramText("Zurück"), Width = 170, Height = 40 };
            Button saveButton = new Button { Text = W500Localization.ProgramText("Speichern"), Width = 170, Height = 40, Enabled = !readOnly };
            Button add = new Button { Text = W500Localization.ProgramText("Neuer Verein"), Width = 170, Height = 40, Enabled = !readOnly };
            Button delete = new Button { Text = W500Localization.ProgramText("Verein löschen"), Width = 170, Height = 40, Enabled = !readOnly };
            status = new Label { AutoSize = false, Width = 360, Height = 40, TextAlign = ContentAlignment.MiddleLeft };
            back.Click += delegate { Close(); };
            saveButton.Click += delegate { Save(); };
            add.Click += delegate { AddRecord(); };
            delete.Click += delegate { DeleteRecord(); };
            bottom.Controls.Add(back);
            bottom.Controls.Add(saveButton);
            bottom.Controls.Add(delete);
            bottom.Controls.Add(add);
            bottom.Controls.Add(status);

            Controls.Add(grid);
            Controls.Add(side);
            Controls.Add(top);
            Controls.Add(bottom);
            FormClosing += OnFormClosing;
            // The logo image is a detached bitmap owned by this form, so it is released when the
            // form closes.
            FormClosed += delegate { if (logo.Image != null) logo.Image.Dispose(); };
            RefreshGrid();
        }

        private void RefreshGrid()
        {
            // Rows are refilled sorted by name, and a null name sorts as "". The filter and logo
            // are applied again because refilling replaces the rows.
            grid.Fill(data.ClubDirectory.OrderBy(x => x.Name ?? "", StringComparer.CurrentCultureIgnoreCase));
            ApplyFilter();
            ShowLogo();
        }

        private void ApplyFilter()
        {
            string key = W31ClubDirectoryTools.SearchKey(search.Text);
            foreach (DataGridViewRow row in grid.Rows)
            {
                ClubDirectoryRecord record = row.Tag as ClubDirectoryRecord;
                if (record == null) continue;
                // A row matches when the search key occurs anywhere in the joined key of name,
                // short name, city, federation and e-mail. Because both sides go through
                // SearchKey, "gilde kol" matches a club named "Schützen-Gilde" in "Köln". An empty
                // search shows every row.
                bool visible = key.Length == 0 || W31ClubDirectoryTools.SearchKey(record.Name + " " + record.ShortName + " " + record.City + " " + record.Federation + " " + record.Email).Contains(key);
                // The current row cannot be hidden, so the current cell is released first.
                if (!visible && grid.CurrentRow == row) grid.CurrentCell = null;
                row.Visible = visible;
            }
        }

        private void ShowLogo()
        {
            // The old image is taken out of the PictureBox before it is disposed, so the control
            // never holds a disposed image. ImageFromRecord then returns a new bitmap, or null
            // when there is no selection or no readable logo.
            if (logo.Image != null) { Image old = logo.Image; logo.Image = null; old.Dispose(); }
            logo.Image = W31ClubDirectoryTools.ImageFromRecord(grid.SelectedRecord);
        }

        private void AddRecord()
        {
            if (readOnly) return;
            ClubDirectoryRecord record = new ClubDirectoryRecord
            {
                Name = W500Localization.ProgramText("Neuer Verein"),
                Federation = "DSB",
                UserDefined = true,
                DataSource = W31ClubDirectoryTools.UserSource,
                CreatedAt = DateTime.Now,
                ModifiedAt = DateTime.Now,
                Revision = 1
            };
            data.ClubDirectory.Add(record);
            // Gives the new record an Id and the remaining defaults. LogoPath needs the Id to
            // store a logo for the record.
            W31ClubDirectoryTools.EnsureDefaults(data);
            // Clearing the search keeps the new row from being hidden by the current filter before
            // it is selected.
            search.Text = "";
            RefreshGrid();
            grid.SelectRecord(record);
            // Entering the record in Changed lets Save stamp it. Its Revision of 1 becomes 2 on
            // the first save.
            grid.Changed.Add(record);
            MarkDirty();
        }

        private void DeleteRecord()
        {
            ClubDirectoryRecord record = grid.SelectedRecord;
            if (readOnly || record == null) return;
            // Invitations keep their own copy of the club name and address, so the only
            // dependent data is the logo file.
            bool hasLogo = !string.IsNullOrEmpty(W31ClubDirectoryTools.LogoPath(record)) && System.IO.File.Exists(W31ClubDirectoryTools.LogoPath(record));
            // The confirmation lists the club and whether a logo file exists. Cancelling leaves
            // everything untouched.
            if (!W343DeletionSafety.Confirm(this, "Verein aus dem Verzeichnis endgültig löschen", "Verein: " + record.Name + (string.IsNullOrWhiteSpace(record.City) ? "" : ", " + record.City), "Abhängiges Vereinslogo: " + (hasLogo ? "1" : "0"))) return;
            data.ClubDirectory.Remove(record);
            grid.Changed.Remove(record);
            // The logo file is deleted at once, before any save. If deleting fails, a warning is
            // shown, but the record stays removed from the list.
            try { W31ClubDirectoryTools.RemoveLogo(record); } catch (Exception ex) { W500Localization.ShowMessage(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            RefreshGrid();
            MarkDirty();
        }

        private void ChooseLogo()
        {
            ClubDirectoryRecord record = grid.SelectedRecord;
            if (readOnly || record == null) return;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = W500Localization.ProgramText("Vereinslogo auswählen");
                dialog.Filter = W1102LeftLogo.T("Filter");
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // StoreLogo processes the chosen picture and overwrites the file named after
                    // the record Id. An error leaves the record unmarked and shows the failure
                    // message.
                    W31ClubDirectoryTools.StoreLogo(record, dialog.FileName);
                    record.ModifiedAt = DateTime.Now;
                    grid.Changed.Add(record);
                    MarkDirty();
                }
                catch (Exception ex)
                {
                    W500Localization.ShowMessage(W1102LeftLogo.T("Failed") + "\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            // Runs on every path, including cancel and error, so the panel shows whatever logo
            // file now exists.
            ShowLogo();
        }

        private void RemoveLogo()
        {
            ClubDirectoryRecord record = grid.SelectedRecord;
            if (readOnly || record == null) return;
            try
            {
                // The form becomes unsaved only when a file was actually deleted. A record without
                // a logo changes nothing.
                if (W31ClubDirectoryTools.RemoveLogo(record)) { grid.Changed.Add(record); MarkDirty(); }
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            ShowLogo();
        }

        private void MarkDirty()
        {
            dirty = true;
            status.Text = W500Localization.ProgramText("Ungespeicherte Änderungen");
        }

        /// <summary>
        /// Stamps edited records and runs the save action. Returns false when saving failed; the
        /// edits stay in the form so the user can retry or close without saving.
        /// </summary>
        private bool Save()
        {
            // Read-only mode reports success, so closing proceeds without a question.
            if (readOnly) return true;
            // Commits a cell still being edited, so its value reaches the record before the
            // stamping below.
            grid.EndEdit();
            foreach (ClubDirectoryRecord record in grid.Changed)
            {
                record.ModifiedAt = DateTime.Now;
                // A revision below 1 is lifted to 1 first. Revision 0 becomes 2, and 3 becomes 4.
                record.Revision = Math.Max(1, record.Revision) + 1;
            }
            try
            {
                if (saveAction != null) saveAction();
                // Runs only after the save action returns without an exception. After a failure,
                // Changed and dirty stay set, so the next attempt stamps the same records again.
                grid.Changed.Clear();
                dirty = false;
                savedState = W3DataTools.Snapshot(data.ClubDirectory);
                status.Text = W500Localization.ProgramText("Gespeichert");
                return true;
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(W500Localization.ProgramText("Das Vereinsverzeichnis konnte nicht gespeichert werden.") + "\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Commits a pending cell edit before the dirty check, so an edit in progress counts as
            // a change.
            grid.EndEdit();
            if (readOnly || !dirty) return;
            DialogResult answer = W500Localization.ShowMessage(W500Localization.ProgramText("Die Änderungen am Vereinsverzeichnis speichern?"), Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel keeps the form open. Yes keeps it open when saving fails, so the edits are
            // not lost.
            if (answer == DialogResult.Cancel) e.Cancel = true;
            else if (answer == DialogResult.Yes) { if (!Save()) e.Cancel = true; }
            // Discarded edits must not stay in the caller's data. Logo files were already
            // replaced when chosen and stay as they are.
            else W3DataTools.Restore(data.ClubDirectory, savedState);
        }
    }
}
