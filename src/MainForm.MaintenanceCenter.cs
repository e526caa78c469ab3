/*
 * Partial MainForm code that builds several modal dialogs (Excel registration hub, quality audit,
 * glossary, maintenance center, network assistant) and the file helpers behind first-start data
 * migration and verified backup copies. Each dialog is built in code from layout panels, wired
 * with anonymous delegates, and shown through W400ThemeManager.ShowDialogPrepared inside a using
 * block, so the form is disposed once it closes. The maintenance center and network assistant
 * share one pattern: a refresh delegate rebuilds a read-only report box once before the dialog
 * opens and again after most button actions. Migration copies legacy data through a staging folder
 * that is moved into place as a whole, and the backup copy passes through a scratch file that must
 * load and match the source's SHA-256 before it reaches the destination.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Opens a small fixed-size modal dialog offering two Excel actions; each button runs its
        /// handler while the dialog stays open, and only the close button ends it.
        /// </summary>
        private void ShowExcelRegistrationHub()
        {
            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("Excel-Meldungen – MILELOR-2.0.0.0");
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ClientSize = new Size(660, 250);

                // Three rows: a 70-pixel heading, a row that takes all remaining height for the
                // two action buttons, and a 52-pixel row for the close button; both columns share
                // the width evenly.
                TableLayoutPanel layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 3,
                    Padding = new Padding(18)
                };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));

                Label intro = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                    Text = "Excel-Teilnehmermeldungen für Gastvereine"
                };
                layout.Controls.Add(intro, 0, 0);
                // The heading and the close button span both columns so they sit centred over the
                // two action buttons.
                layout.SetColumnSpan(intro, 2);

                Button createTemplate = MakeButton("Excel-Meldevorlage erstellen", null, true);
                Button importTemplate = MakeButton("Excel-Datei importieren", null, false);
                createTemplate.Dock = DockStyle.Fill;
                importTemplate.Dock = DockStyle.Fill;
                createTemplate.Margin = new Padding(8);
                importTemplate.Margin = new Padding(8);
                createTemplate.Click += delegate { CreateExcelRegistrationTemplate(); };
                importTemplate.Click += delegate { ImportExcelRegistration(); };
                layout.Controls.Add(createTemplate, 0, 1);
                layout.Controls.Add(importTemplate, 1, 1);

                Button close = MakeButton("Schließen", null, false);
                close.Dock = DockStyle.Fill;
                close.Margin = new Padding(8, 4, 8, 4);
                close.Click += delegate { form.Close(); };
                layout.Controls.Add(close, 0, 2);
                layout.SetColumnSpan(close, 2);

                form.Controls.Add(layout);
                // The theme is applied to the finished control tree before the dialog is shown, so
                // the buttons added above are themed too.
                W400ThemeManager.ApplyNow(form);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Copies legacy data into the active data folder once, on first start; the source is never
        /// changed, and any failure surfaces as one InvalidOperationException that wraps the cause.
        /// </summary>
        private static void MigrateW343DataToW400(string root, string sourceSubfolder, string targetSubfolder)
        {
            try
            {
                // Profile identifiers and both subfolder names are checked through
                // W1703DataSeparation before any path is built, so no folder is touched when one
                // of them is rejected.
                W1703DataSeparation.ValidateActiveProfileIdentifiers();
                string safeSourceSubfolder = W1703DataSeparation.RequireRegisteredLegacyDataSubfolder(sourceSubfolder);
                string targetDataFolder = W1703DataSeparation.DataRoot(W1703DataSeparation.RequireActiveDataSubfolder(targetSubfolder));

                // A target that already holds a file anywhere below it counts as migrated, so
                // repeated starts never overwrite existing data; a target with only empty
                // subfolders still migrates.
                if (ContainsAnyFile(targetDataFolder)) return;

                // This marker value for the source subfolder means no migration is wanted: the
                // target is created empty and nothing is copied.
                if (string.Equals(safeSourceSubfolder, "__KEINE_MIGRATION__", StringComparison.Ordinal))
                {
                    System.IO.Directory.CreateDirectory(targetDataFolder);
                    return;
                }

                string legacyRoot = W1703DataSeparation.DirectChildPath(root, safeSourceSubfolder, "LegacyDataSubfolder");

                // The list holds a single candidate, the "Daten" folder under the legacy root; the
                // loop takes the first candidate that exists and holds at least one file.
                var candidates = new List<string>();
                candidates.Add(System.IO.Path.Combine(legacyRoot, "Daten"));

                string sourceDataFolder = null;
                foreach (string candidate in candidates)
                {
                    if (!string.IsNullOrWhiteSpace(candidate) && System.IO.Directory.Exists(candidate) && ContainsAnyFile(candidate))
                    {
                        sourceDataFolder = candidate;
                        break;
                    }
                }

                if (string.IsNullOrWhiteSpace(sourceDataFolder))
                {
                    System.IO.Directory.CreateDirectory(targetDataFolder);
                    // Keine alten Daten gefunden: lokalen Startzustand sauber anlegen.
                    return;
                }

                // The source is only read. Files are copied into a staging folder beside the new
                // folder, which is moved into place only once complete, and the legacy
                // installation is left as it was, as the note below tells the user.
                string stagingFolder = targetDataFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + ".kopie.tmp";
                // A staging folder left behind by an earlier failed run is removed first, so the
                // copy starts from an empty folder.
                if (System.IO.Directory.Exists(stagingFolder)) System.IO.Directory.Delete(stagingFolder, true);
                // The note file is written into the staging folder after the copy so that it moves
                // into the target together with the data.
                CopyDirectoryRecursive(sourceDataFolder, stagingFolder);
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(stagingFolder, "DATENKOPIE-IN-STABILEN-MILELOR-DATENORDNER.txt"),
                    "Beim ersten Start von MILELOR-2.4.0.0 wurden vorhandene MILELOR-Daten ausschließlich als Kopie in den dauerhaft gleichbleibenden Datenordner übernommen." + Environment.NewLine +
                    "Die vorhandene Installation und ihr Datenordner bleiben unverändert." + Environment.NewLine +
                    "Quelle: " + sourceDataFolder + Environment.NewLine +
                    "Ziel: " + targetDataFolder + Environment.NewLine +
                    "Zeit: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
                // The target holds no file at this point, so removing its empty folders loses nothing.
                if (System.IO.Directory.Exists(targetDataFolder)) System.IO.Directory.Delete(targetDataFolder, true);
                // Directory.Move needs the destination to be absent, which is why the empty target
                // is deleted just before; if the move fails, the staging folder stays and is
                // cleared on the next run.
                System.IO.Directory.Move(stagingFolder, targetDataFolder);
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception and its message is
                // appended for the user.
                throw new InvalidOperationException("Die Datenkopie in den stabilen MILELOR-Datenordner konnte nicht vollständig erstellt werden. Der bisherige MILELOR-Datenordner bleibt unverändert. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Copies depth-first: files of the current folder first, then each subfolder recursively;
        /// the target is created up front, so empty source folders are reproduced as well.
        /// </summary>
        private static void CopyDirectoryRecursive(string source, string target)
        {
            System.IO.Directory.CreateDirectory(target);
            foreach (string filePath in System.IO.Directory.GetFiles(source))
            {
                string name = System.IO.Path.GetFileName(filePath);
                // Overwrite is allowed, so a file already present at the target path is replaced
                // without an error.
                System.IO.File.Copy(filePath, System.IO.Path.Combine(target, name), true);
            }
            foreach (string directoryPath in System.IO.Directory.GetDirectories(source))
            {
                string name = System.IO.Path.GetFileName(directoryPath);
                CopyDirectoryRecursive(directoryPath, System.IO.Path.Combine(target, name));
            }
        }

        /// <summary>
        /// Returns false for a blank path or a missing folder; otherwise it searches all subfolders
        /// and stops at the first file found, so a large tree is not fully enumerated.
        /// </summary>
        private static bool ContainsAnyFile(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder)) return false;
            foreach (string filePath in System.IO.Directory.EnumerateFiles(folder, "*", System.IO.SearchOption.AllDirectories))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Read-only view of the dashboardRouteHostMode field; it has no setter.
        /// </summary>
        internal bool IsDashboardRouteHostForThemeWatcher
        {
            get { return dashboardRouteHostMode; }
        }

        /// <summary>
        /// Makes a backup whose content is proven equal to the source and returns its lowercase
        /// SHA-256 hex string; a missing source or a destination with no resolvable folder is
        /// rejected before any file is written.
        /// </summary>
        private string CreateVerifiedBackupCopy(string source, string destination)
        {
            if (string.IsNullOrWhiteSpace(source) || !System.IO.File.Exists(source)) throw new System.IO.FileNotFoundException("Die aktuelle MILELOR-Datenbank wurde nicht gefunden.", source);
            if (string.IsNullOrWhiteSpace(destination)) throw new ArgumentException("Kein Sicherungsziel angegeben.", "destination");
            string destinationFolder = System.IO.Path.GetDirectoryName(destination);
            if (string.IsNullOrWhiteSpace(destinationFolder)) throw new System.IO.DirectoryNotFoundException("Der Sicherungsordner konnte nicht ermittelt werden.");
            System.IO.Directory.CreateDirectory(destinationFolder);
            // The scratch file lives beside the destination, so an existing destination is
            // replaced only after the copy has passed the checks below.
            string scratch = destination + ".pruefung.tmp";
            try
            {
                if (System.IO.File.Exists(scratch)) System.IO.File.Delete(scratch);
                System.IO.File.Copy(source, scratch, true);
                AppData verified;
                string failureReason;
                // The scratch copy must load as AppData through TryLoadAppData; an unreadable copy
                // stops the backup before the destination is touched.
                if (!TryLoadAppData(scratch, out verified, out failureReason)) throw new System.IO.InvalidDataException("Die erzeugte Sicherung ist nicht lesbar: " + failureReason);
                // The source is hashed after it has been copied, so a source changed between the
                // copy and the hash produces a mismatch and an exception instead of a silent bad
                // backup.
                string expectedHash = ComputeSha256(source);
                string scratchHash = ComputeSha256(scratch);
                if (!string.Equals(expectedHash, scratchHash, StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("Die SHA-256-Prüfsumme der Sicherung stimmt nicht mit der Datenbank überein.");
                System.IO.File.Copy(scratch, destination, true);
                // The destination is hashed again after the final copy, which catches a write that
                // differs from the verified scratch file.
                string destinationHash = ComputeSha256(destination);
                if (!string.Equals(expectedHash, destinationHash, StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("Die abschließende Prüfung der Sicherungsdatei ist fehlgeschlagen.");
                // The side file holds one line "hash, two spaces, file name" in ASCII, the layout
                // read by common sha256sum-style checkers.
                System.IO.File.WriteAllText(destination + ".sha256.txt", destinationHash + "  " + System.IO.Path.GetFileName(destination) + Environment.NewLine, System.Text.Encoding.ASCII);
                return destinationHash;
            }
            finally
            {
                // Cleanup errors are swallowed so that they never replace the exception that
                // caused the try block to exit.
                try { if (System.IO.File.Exists(scratch)) System.IO.File.Delete(scratch); } catch { }
            }
        }

        /// <summary>
        /// Hashes the file as a stream and formats it as lowercase hex: 32 hash bytes give 64
        /// characters, and "x2" pads each byte, so 0x0A becomes "0a".
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = System.IO.File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                var builder = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte b in hash) builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }

        private void ShowQualityAudit()
        {
            // The report is built before any file access, so the dialog can show it even when
            // saving fails.
            string report = W5223QualityHardening.BuildAuditReport(this);
            try
            {
                // The report is saved with a UTF-8 byte order mark; any error here is ignored and
                // does not prevent the dialog from showing.
                System.IO.Directory.CreateDirectory(dataDirectory);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dataDirectory, "QUALITAETSPRUEFUNG-MILELOR-2.0.0.0.txt"), report, new System.Text.UTF8Encoding(true));
            }
            catch { }

            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("Qualitätsprüfung / Prüfbericht - MILELOR-2.0.0.0");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(860, 680);
                form.MinimumSize = new Size(720, 520);
                TextBox box = new TextBox();
                box.Dock = DockStyle.Fill;
                box.Multiline = true;
                box.ReadOnly = true;
                box.ScrollBars = ScrollBars.Vertical;
                box.Font = new Font("Consolas", 10F);
                box.Text = report;
                form.Controls.Add(box);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        internal void ShowW1130LicenseCenter() { ShowW1101LicenseCenter(); }

        /// <summary>
        /// Shows the glossary text in a resizable modal dialog; all visible texts are looked up
        /// through W6400Text.T.
        /// </summary>
        private void ShowW6400Glossary()
        {
            using (Form form = new Form())
            {
                form.Text = W6400Text.T("GlossaryForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(980, 740);
                form.MinimumSize = new Size(800, 600);
                form.AutoScaleMode = AutoScaleMode.Dpi;

                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18), Tag = "W5209-NoAutoScroll" };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));

                Label title = new Label { Dock = DockStyle.Fill, Text = W6400Text.T("GlossaryHeader") + Environment.NewLine + W6400Text.T("GlossaryIntro"), Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = Color.FromArgb(11, 78, 162), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 10.5F), BackColor = Color.White, Text = BuildW6400GlossaryText(), Tag = "NO_LOCALIZE" };
                // DialogResult.OK closes the modal dialog on click without a handler, and as
                // AcceptButton the button also responds to Enter.
                Button close = new Button { Dock = DockStyle.Right, Width = 150, Text = W6400Text.T("Back"), DialogResult = DialogResult.OK, Tag = "NO_LOCALIZE" };

                layout.Controls.Add(title, 0, 0);
                layout.Controls.Add(text, 0, 1);
                layout.Controls.Add(close, 0, 2);
                form.Controls.Add(layout);
                form.AcceptButton = close;
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Builds the glossary from sixteen term and definition key pairs in fixed order; TrimEnd
        /// removes trailing whitespace from the assembled text.
        /// </summary>
        private static string BuildW6400GlossaryText()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            AppendW6400GlossaryItem(text, "TermWdu", "DefWdu");
            AppendW6400GlossaryItem(text, "TermWfd", "DefWfd");
            AppendW6400GlossaryItem(text, "TermBackup", "DefBackup");
            AppendW6400GlossaryItem(text, "TermUpdate", "DefUpdate");
            AppendW6400GlossaryItem(text, "TermRepair", "DefRepair");
            AppendW6400GlossaryItem(text, "TermCustomerId", "DefCustomerId");
            AppendW6400GlossaryItem(text, "TermDisciplineId", "DefDisciplineId");
            AppendW6400GlossaryItem(text, "TermPool", "DefPool");
            AppendW6400GlossaryItem(text, "TermServer", "DefServer");
            AppendW6400GlossaryItem(text, "TermMaintenance", "DefMaintenance");
            AppendW6400GlossaryItem(text, "TermDiagnostic", "DefDiagnostic");
            AppendW6400GlossaryItem(text, "TermNetworkAssistant", "DefNetworkAssistant");
            AppendW6400GlossaryItem(text, "TermLastBackup", "DefLastBackup");
            AppendW6400GlossaryItem(text, "TermInstalledStatus", "DefInstalledStatus");
            AppendW6400GlossaryItem(text, "TermOwnAll", "DefOwnAll");
            AppendW6400GlossaryItem(text, "TermHideShare", "DefHideShare");
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Entries after the first are preceded by two line breaks: the first ends the previous
        /// definition's line and the second leaves a blank line, e.g. "Term A\nDef A\n\nTerm B\nDef
        /// B".
        /// </summary>
        private static void AppendW6400GlossaryItem(System.Text.StringBuilder text, string termKey, string definitionKey)
        {
            if (text.Length > 0) text.AppendLine().AppendLine();
            text.AppendLine(W6400Text.T(termKey));
            text.Append(W6400Text.T(definitionKey));
        }

        /// <summary>
        /// When EnsureInstalled reports success, nothing more happens; otherwise its warning is
        /// appended with a timestamp to Fehlerprotokoll.txt in the data folder, and a failure to
        /// log is ignored so startup continues.
        /// </summary>
        private void InitializeW6400Operations()
        {
            string warning;
            if (W6400OperationStore.EnsureInstalled(dataDirectory, out warning)) return;
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(dataDirectory, "Fehlerprotokoll.txt"), DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " – " + W6400Text.T("LabelOperationalStatus") + ": " + warning + Environment.NewLine, new System.Text.UTF8Encoding(true));
            }
            catch { }
        }

        /// <summary>
        /// Maintenance dialog: a status summary fills the middle row and eight action buttons sit
        /// in a 4×2 grid below it; most actions rebuild the summary when they return.
        /// </summary>
        private void ShowW6400MaintenanceCenter()
        {
            using (Form form = new Form())
            {
                form.Text = W6400Text.T("MaintenanceForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1040, 720);
                form.MinimumSize = new Size(880, 620);
                form.AutoScaleMode = AutoScaleMode.Dpi;

                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18), Tag = "W5209-NoAutoScroll" };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                // The 214-pixel bottom row holds both button rows, about 107 pixels each at the
                // 50/50 split.
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 214F));

                Label title = new Label { Dock = DockStyle.Fill, Text = W6400Text.T("MaintenanceHeader"), Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = Color.FromArgb(11, 78, 162), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                TextBox status = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10F), BackColor = Color.White, Tag = "NO_LOCALIZE" };

                TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Padding = new Padding(0, 8, 0, 0) };
                for (int i = 0; i < 4; i++) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
                buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
                buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

                Button diagnostic = W6400ActionButton(W6400Text.T("SaveDiagnostic"), true);
                Button network = W6400ActionButton(W6400Text.T("NetworkAssistant"), false);
                Button backup = W6400ActionButton(W6400Text.T("BackupNow"), false);
                Button installed = W6400ActionButton(W6400Text.T("StatusProof"), false);
                Button documentUpdate = W6400ActionButton(W6400Text.T("DocumentUpdate"), false);
                Button disciplines = W6400ActionButton(W6400Text.T("ExchangeDisciplines"), false);
                Button updateRepair = W6400ActionButton(W6400Text.T("UpdateRepair"), false);
                Button back = W6400ActionButton(W6400Text.T("Back"), false);

                SetW6400Help(status, "TipMaintenanceStatus");
                SetW6400Help(diagnostic, "TipDiagnostic");
                SetW6400Help(network, "TipNetwork");
                SetW6400Help(backup, "TipBackupNow");
                SetW6400Help(installed, "TipStatusProof");
                SetW6400Help(documentUpdate, "TipDocumentUpdate");
                SetW6400Help(disciplines, "TipDisciplines");
                SetW6400Help(updateRepair, "TipUpdateRepair");

                Button[] all = new[] { diagnostic, network, backup, installed, documentUpdate, disciplines, updateRepair, back };
                // The button index sets the grid cell as column i % 4 and row i / 4; for example
                // index 5 (disciplines) lands in column 1, row 1, so the array order is the
                // on-screen order.
                for (int i = 0; i < all.Length; i++) buttons.Controls.Add(all[i], i % 4, i / 4);

                layout.Controls.Add(title, 0, 0);
                layout.Controls.Add(status, 0, 1);
                layout.Controls.Add(buttons, 0, 2);
                form.Controls.Add(layout);

                // The delegate reads dataDirectory, dataFile, sharedDataFile and data each time it
                // runs, so a summary built after an action reflects whatever that action changed.
                Action refresh = delegate { status.Text = W6400ReportBuilder.BuildMaintenanceSummary(dataDirectory, dataFile, sharedDataFile, data); };
                diagnostic.Click += delegate { SaveW6400Diagnostic(form); refresh(); };
                network.Click += delegate { ShowW6400NetworkAssistant(); refresh(); };
                backup.Click += delegate { BackupData(); refresh(); };
                installed.Click += delegate { ShowW6400InstalledStatus(); refresh(); };
                documentUpdate.Click += delegate { ImportW6400DocumentUpdate(form); refresh(); };
                disciplines.Click += delegate { ShowW6400DisciplineExchange(); refresh(); };
                // Repair guidance is the one action not followed by a refresh of the summary.
                updateRepair.Click += delegate { ShowW6400RepairGuidance(form); };
                back.Click += delegate { form.Close(); };
                form.AcceptButton = back;
                // The summary is filled once before the dialog opens, so the box is never shown
                // empty.
                refresh();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Primary buttons get a blue background with white text; all others are white with dark
        /// text.
        /// </summary>
        private static Button W6400ActionButton(string text, bool primary)
        {
            return new Button { Text = text, Dock = DockStyle.Fill, Margin = new Padding(6), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Cursor = Cursors.Hand, BackColor = primary ? Color.FromArgb(11, 78, 162) : Color.White, ForeColor = primary ? Color.White : Color.FromArgb(17, 24, 39), FlatStyle = FlatStyle.Flat, Tag = "NO_LOCALIZE" };
        }

        /// <summary>
        /// A null control or a blank key is ignored; the same looked-up text becomes both the
        /// accessibility description and the tooltip.
        /// </summary>
        private void SetW6400Help(Control control, string textKey)
        {
            if (control == null || string.IsNullOrWhiteSpace(textKey)) return;
            string text = W6400Text.T(textKey);
            control.AccessibleDescription = text;
            fieldToolTip.SetToolTip(control, text);
        }

        private void SaveW6400Diagnostic(IWin32Window owner)
        {
            using (SaveFileDialog save = new SaveFileDialog())
            {
                save.Title = W6400Text.T("DiagnosticDialog");
                save.Filter = W6400Text.T("TextFileFilter");
                save.FileName = "MILELOR-DIAGNOSE-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".txt";
                save.RestoreDirectory = true;
                save.OverwritePrompt = true;
                // Cancelling the save dialog returns without building or writing anything.
                if (save.ShowDialog(owner) != DialogResult.OK) return;
                try
                {
                    string content = W6400ReportBuilder.BuildDiagnostic(dataDirectory, dataFile, sharedDataFile, data);
                    // The hash returned for the written file is shown to the user below the file
                    // path.
                    string hash = W6400ReportBuilder.WriteVerifiedTextFile(save.FileName, content, true);
                    string warning;
                    // A failed history entry does not undo the saved diagnostic; it only changes
                    // the message icon to a warning and adds the text from W6400HistoryWarning to
                    // the message.
                    bool recorded = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventDiagnostics"), W6400Text.F("EventDiagnosticCreated", System.IO.Path.GetFileName(save.FileName)), out warning);
                    W500Localization.ShowMessage(owner, W6400Text.T("DiagnosticSaved") + "\r\n\r\n" + save.FileName + "\r\n\r\nSHA-256: " + hash + W6400HistoryWarning(recorded, warning), W6400Text.T("DiagnosticTitle"), MessageBoxButtons.OK, recorded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
                catch (Exception ex)
                {
                    // Any failure while building, writing or recording is shown as an error
                    // message and is not rethrown, so the maintenance dialog stays open.
                    W500Localization.ShowMessage(owner, W6400Text.T("DiagnosticFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("DiagnosticTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Network dialog: a read-only report of BuildW6400NetworkCheck with buttons to change the
        /// network role, set up firewall rules, or check again.
        /// </summary>
        private void ShowW6400NetworkAssistant()
        {
            using (Form form = new Form())
            {
                form.Text = W6400Text.T("NetworkForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(860, 590);
                form.MinimumSize = new Size(760, 520);
                form.AutoScaleMode = AutoScaleMode.Dpi;

                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18) };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));

                Label title = new Label { Dock = DockStyle.Fill, Text = W6400Text.T("NetworkHeader"), Font = new Font("Segoe UI", 14F, FontStyle.Bold), ForeColor = Color.FromArgb(11, 78, 162), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                TextBox report = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10F), BackColor = Color.White, Tag = "NO_LOCALIZE" };
                // With right-to-left flow, the first button added (back) sits at the far right and
                // the others line up to its left in the order they are added.
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
                Button back = new Button { Text = W6400Text.T("Back"), Width = 130, Height = 46, DialogResult = DialogResult.OK, Tag = "NO_LOCALIZE" };
                Button firewall = new Button { Text = W6400Text.T("FirewallRules"), Width = 150, Height = 46, Tag = "NO_LOCALIZE" };
                Button refreshButton = new Button { Text = W6400Text.T("CheckAgain"), Width = 140, Height = 46, Tag = "NO_LOCALIZE" };
                Button configureMode = new Button { Text = W6400Text.T("ConfigureMode"), Width = 190, Height = 46, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Tag = "NO_LOCALIZE" };

                SetW6400Help(report, "TipNetworkReport");
                SetW6400Help(firewall, "TipFirewall");
                SetW6400Help(refreshButton, "TipNetworkRefresh");
                SetW6400Help(configureMode, "TipNetworkRole");

                buttons.Controls.Add(back);
                buttons.Controls.Add(firewall);
                buttons.Controls.Add(refreshButton);
                buttons.Controls.Add(configureMode);
                layout.Controls.Add(title, 0, 0);
                layout.Controls.Add(report, 0, 1);
                layout.Controls.Add(buttons, 0, 2);
                form.Controls.Add(layout);

                // The check runs once before the dialog opens and again after the role dialog, the
                // firewall setup, or a manual re-check.
                Action refresh = delegate { report.Text = BuildW6400NetworkCheck(); };
                configureMode.Click += delegate { W400DashboardForm.ShowNetworkRoleDialog(form); refresh(); };
                refreshButton.Click += delegate { refresh(); };
                firewall.Click += delegate { ConfigureW6400Firewall(form); refresh(); };
                refresh();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
