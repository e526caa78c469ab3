/*
 * Builds the modal dialogs and the flow behind a personal performance statistics view and the
 * license center. The statistics dialog rebuilds a summary grid and a detail grid from one shared
 * refresh routine whenever a filter changes, and it can print or export either grid. The license
 * center refreshes the license state before it reads any status, then offers the activation
 * wizard, license import, the license move and the client role setup. The move dialog only allows
 * deactivation after a verified backup made in the same dialog session. The client setup holds
 * exclusive maintenance while it backs up the data and stores the new role.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Each filter control calls the single refresh lambda, which clears and refills both
        /// grids. The dialog and its controls are disposed when the using block ends after the
        /// modal show returns.
        /// </summary>
        private void ShowW1101PersonalDevelopment()
        {
            using (Form dialog = new Form
            {
                Text = W1101Text.T("Route.development"), Size = new Size(1160, 760),
                MinimumSize = new Size(850, 580), StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.Dpi
            })
            {
                TableLayoutPanel layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7,
                    Padding = new Padding(12), Tag = "NO_LOCALIZE"
                };
                // The first four rows have fixed heights for the hint, the filters, the period
                // controls and the checkbox. The two grids then share the remaining height 40/60,
                // and the last row keeps 104 pixels for the action buttons.
                foreach (float h in new[] { 72F, 44F, 70F, 44F })
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));
                layout.Controls.Add(new Label { Text = W1101Text.T("PerformanceHint"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" }, 0, 0);

                ComboBox shooter = W1101ShooterCombo(false);
                ComboBox category = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList, Width = 240, Tag = "NO_LOCALIZE"
                };
                // The item order must match the positional type array in refresh, because the
                // selected index is used directly as an index into that array.
                foreach (string key in new[] { "AllTypes", "Training", "Competition", "Championship" })
                    category.Items.Add(W1101Text.T(key));
                category.SelectedIndex = 0;
                FlowLayoutPanel filters = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill, AutoScroll = true, Tag = "NO_LOCALIZE"
                };
                filters.Controls.AddRange(new Control[]
                {
                    W1101FilterLabel("Shooter"), shooter, W1101FilterLabel("Type"), category
                });
                layout.Controls.Add(filters, 0, 1);

                W1101PeriodControls period = W1101CreatePeriodControls();
                layout.Controls.Add(period.Panel, 0, 2);

                CheckBox include = new CheckBox
                {
                    Text = W1101Text.T("ExternalInclude"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE"
                };
                layout.Controls.Add(include, 0, 3);

                DataGridView summary = W1101NewGrid(new[]
                {
                    "Discipline", "RuleVersion", "Source", "Count", "AverageResult",
                    "Unit", "Average", "Change"
                });
                // With single selection, the SelectionChanged handler only needs to read the first
                // selected row to find the rule key it highlights.
                summary.MultiSelect = false;
                layout.Controls.Add(summary, 0, 4);
                DataGridView samples = W1101NewGrid(new[]
                {
                    "Date", "Type", "Discipline", "RuleVersion", "Result",
                    "Maximum", "%", "Source"
                });
                layout.Controls.Add(samples, 0, 5);

                // Right-to-left flow puts Close at the far right, followed by Print, CSV and the
                // report selector to its left.
                FlowLayoutPanel actions = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                    Tag = "NO_LOCALIZE"
                };
                Button close = W1101UiSettings.NewButton("Close");
                Button print = W1101UiSettings.NewButton("PrintPdf");
                Button csv = W1101UiSettings.NewButton("ExportCsv");
                ComboBox report = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList, Width = 235,
                    Tag = "NO_LOCALIZE", Margin = new Padding(4, 11, 4, 4)
                };
                // Print and CSV export use index 0 to mean the summary grid and any other index to
                // mean the individual results grid.
                report.Items.AddRange(new object[] { W1101Text.T("Summary"), W1101Text.T("IndividualResults") });
                report.SelectedIndex = 0;
                actions.Controls.AddRange(new Control[] { close, print, csv, report });
                layout.Controls.Add(actions, 0, 6);

                // While refresh assigns the checkbox state, this flag makes the CheckedChanged
                // handler ignore the change. Without it, every refresh would write the flag back
                // to the member and trigger another refresh.
                bool changing = false;
                Action refresh = () =>
                {
                    MemberRecord member = W1101CurrentMember(shooter);
                    changing = true;
                    // Editing needs a selected member, a writable session and a session that is
                    // not in multi-user client mode.
                    include.Enabled = member != null && !readOnlyMode && !W6100MultiUser.ClientModeSelected;
                    include.Checked = member != null && member.ExternalResultsInOverallStatistics == true;
                    changing = false;
                    summary.Rows.Clear(); samples.Rows.Clear();
                    // No rows are shown when no member is selected or when the range is inverted.
                    // Only the dates are compared, so From and To on the same day still produce
                    // results whatever their times are.
                    if (member == null || period.From.Value.Date > period.To.Value.Date)
                        return;
                    // Math.Max turns a SelectedIndex of -1 (nothing selected) into the first
                    // entry, so the lookup never indexes out of range.
                    string type = new[] { "", "training", "wettkampf", "meisterschaft" }[Math.Max(0, category.SelectedIndex)];
                    List<W1101PerformanceSample> built = W1101Performance.Build(
                        data, member.Id, period.From.Value, period.To.Value, type);
                    // Each RuleKey produces one summary row. Its Tag keeps the key so that
                    // selecting the row can highlight the matching detail rows.
                    foreach (IGrouping<string, W1101PerformanceSample> group in built.GroupBy(x => x.RuleKey))
                    {
                        // Average and change only use samples that have a percentage. Sorting them
                        // by date makes change the last value minus the first. For example, 80
                        // followed by 85 gives "+5", a drop of 2.5 shows as "-2.5", and no change
                        // shows as "0".
                        List<W1101PerformanceSample> ordered = group
                            .Where(x => x.Percent.HasValue)
                            .OrderBy(x => x.Date)
                            .ToList();
                        // The displayed discipline, rule version, source and unit come from the
                        // group's first sample in build order, not in date order.
                        W1101PerformanceSample first = group.First();
                        string average = ordered.Count == 0 ? "—" :
                            ordered.Average(x => x.Percent.Value).ToString("0.##");
                        string change = ordered.Count < 2 ? "—" :
                            (ordered.Last().Percent.Value - ordered.First().Percent.Value)
                            .ToString("+0.##;-0.##;0");
                        // The average result uses Total only from samples that have derived
                        // metrics and a non-blank unit. The count column counts every sample in
                        // the group, so it can be larger than the number of samples behind either
                        // average.
                        List<W1101PerformanceSample> metricSamples = group
                            .Where(x => x.DerivedMetricsAvailable && !string.IsNullOrWhiteSpace(x.ScoreUnit))
                            .ToList();
                        string metricAverage = metricSamples.Count == 0 ? "—" :
                            metricSamples.Average(x => x.Total).ToString("0.##");
                        int row = summary.Rows.Add(
                            first.Discipline,
                            string.IsNullOrWhiteSpace(first.RuleVersion) ? W1101Text.T("Unknown") : first.RuleVersion,
                            first.Source,
                            group.Count(),
                            metricAverage,
                            W500Localization.ProgramText(first.ScoreUnit), average, change);
                        summary.Rows[row].Tag = group.Key;
                    }
                    // Detail rows are listed newest first. A maximum of zero or less, or a missing
                    // percentage, is shown as a dash.
                    foreach (W1101PerformanceSample sample in built.OrderByDescending(x => x.Date))
                    {
                        int row = samples.Rows.Add(
                            sample.Date.ToShortDateString(), W1101Text.SessionType(sample.Type), sample.Discipline,
                            sample.RuleVersion,
                            sample.Total.ToString("0.##"),
                            sample.Maximum > 0 ? sample.Maximum.ToString("0.##") : "—",
                            sample.Percent.HasValue ? sample.Percent.Value.ToString("0.##") : "—",
                            sample.Source);
                        // The row keeps the sample object so the summary selection handler can
                        // compare its RuleKey.
                        samples.Rows[row].Tag = sample;
                    }
                };
                shooter.SelectedIndexChanged += delegate { refresh(); };
                category.SelectedIndexChanged += delegate { refresh(); };
                period.Period.SelectedIndexChanged += delegate { refresh(); };
                period.From.ValueChanged += delegate { refresh(); };
                period.To.ValueChanged += delegate { refresh(); };
                // Saves the member's flag right away. If saving throws, an error is shown, but
                // refresh still runs and reloads the checkbox from the member record, so the box
                // shows whatever value the record now holds.
                include.CheckedChanged += delegate
                {
                    if (changing) return;
                    MemberRecord member = W1101CurrentMember(shooter);
                    if (member == null) return;
                    try { W1101SetExternalStatistics(member, include.Checked); }
                    catch (Exception ex)
                    {
                        MessageBox.Show(dialog, W1101Text.T("SaveFailed") + Environment.NewLine + ex.Message,
                            dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    refresh();
                };
                // With nothing selected, the key is null. Every detail row whose sample has an
                // equal RuleKey is selected, so a whole rule group lights up at once.
                summary.SelectionChanged += delegate
                {
                    string key = summary.SelectedRows.Count == 0 ?
                        null : summary.SelectedRows[0].Tag as string;
                    samples.ClearSelection();
                    foreach (DataGridViewRow row in samples.Rows)
                    {
                        W1101PerformanceSample sample = row.Tag as W1101PerformanceSample;
                        if (sample != null && sample.RuleKey == key) row.Selected = true;
                    }
                };
                print.Click += delegate
                {
                    MemberRecord member = W1101CurrentMember(shooter);
                    // The print title joins the dialog caption, the member's full name (left empty
                    // when no member is selected) and the chosen period's start and end dates.
                    string title = dialog.Text + " · " + (member == null ? "" : member.FullName) +
                        " · " + period.From.Value.ToShortDateString() + " – " + period.To.Value.ToShortDateString();
                    W1101PrintGrid(report.SelectedIndex == 0 ? summary : samples, title);
                };
                csv.Click += delegate
                {
                    W1101ExportGridCsv(report.SelectedIndex == 0 ? summary : samples);
                };
                close.Click += delegate { dialog.Close(); };
                // Escape closes the dialog through the Close button.
                dialog.CancelButton = close;
                dialog.Controls.Add(layout);
                // The grids are filled once before the dialog is shown, so they are not empty when
                // it opens.
                refresh();
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }

        /// <summary>
        /// Status text and button states are computed only once, when the dialog is built. Only the
        /// handlers below update parts of them after an action.
        /// </summary>
        private void ShowW1101LicenseCenter()
        {
            // The license sources are refreshed and evaluated first, so the status text and the
            // enable conditions read the current state.
            W6320ProLicense.Refresh();
            W6320Activation.Refresh();
            EvaluateLicense();
            using (Form dialog = new Form
            {
                Text = W1101LicenseWords.Title, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(820, 470), MinimumSize = new Size(720, 430),
                AutoScaleMode = AutoScaleMode.Dpi
            })
            {
                FlowLayoutPanel panel = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                    WrapContents = false, AutoScroll = true, Padding = new Padding(18)
                };
                Label status = new Label
                {
                    AutoSize = true, MaximumSize = new Size(740, 0),
                    Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                    Text = W1130ActivationGuide.LicenseCenterStatusText()
                };
                panel.Controls.Add(status);
                // The wizard is only available in the W1 installed role and only while no role
                // change is pending.
                Button wizard = new Button
                {
                    Text = W2000ActivationUi.Title, AutoSize = true,
                    Enabled = W1703InstalledRole.IsW1 && !W1101RoleSetup.RoleChangePending
                };
                // After the wizard returns, the license is evaluated again, the main form is
                // updated and the status label is rewritten. The other buttons keep the enabled
                // state they had when the dialog was built.
                wizard.Click += delegate
                {
                    W2000ActivationUi.Show(dialog);
                    EvaluateLicense(); ApplyLicenseStateToUi();
                    status.Text = W1130ActivationGuide.LicenseCenterStatusText();
                };
                panel.Controls.Add(wizard);
                panel.Controls.Add(new Label
                {
                    Text = W1101LicenseWords.Identity + " (" + W1703InstalledRole.FolderName + ")", AutoSize = true,
                    Margin = new Padding(0, 20, 0, 6)
                });
                TextBox id = new TextBox
                {
                    ReadOnly = true, Text = W6320ProLicense.InstallationId,
                    Width = 650, Font = new Font("Consolas", 13F)
                };
                panel.Controls.Add(id);
                Button copy = new Button { Text = W1101LicenseWords.Copy, AutoSize = true };
                // The copy is skipped when the text is empty, because Clipboard.SetText throws for
                // a null or empty string.
                copy.Click += delegate { if (!String.IsNullOrEmpty(id.Text)) Clipboard.SetText(id.Text); };
                panel.Controls.Add(copy);
                panel.Controls.Add(new Label
                {
                    Text = W1101LicenseWords.UpdateHint, AutoSize = true,
                    MaximumSize = new Size(740, 0), Margin = new Padding(0, 14, 0, 14)
                });
                // Import is blocked after a deactivation and while a role change is pending. The
                // move handler recomputes this same condition after the move dialog closes.
                Button activate = new Button
                {
                    Text = W1101LicenseWords.Import, AutoSize = true,
                    Enabled = W1703InstalledRole.IsW1 && !W1101LicenseMove.IsDeactivated && !W1101RoleSetup.RoleChangePending
                };
                activate.Click += delegate
                {
                    using (OpenFileDialog open = new OpenFileDialog
                    {
                        Filter = "BW (*.bwliz)|*.bwliz", CheckFileExists = true,
                        Multiselect = false
                    })
                    {
                        // Cancelling the file picker leaves everything unchanged.
                        if (open.ShowDialog(dialog) != DialogResult.OK) return;
                        W6320ActivationImportResult result;
                        try
                        {
                            result = W2000ActivationUi.ImportLicense(dialog, open.FileName);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(dialog, ex.Message, W1101LicenseWords.Title,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        // An exception from the import is shown as a warning and ends the handler.
                        // A null result ends it silently.
                        if (result == null) return;
                        W500Localization.ShowMessage(dialog, result.Message, W1101LicenseWords.Title, MessageBoxButtons.OK,
                            result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                        // Only a successful import updates the main form and the club combos and
                        // closes the center. After a failure, the dialog stays open so the user
                        // can try another file.
                        if (result.Success)
                        {
                            EvaluateLicense();
                            ApplyLicenseStateToUi();
                            RefreshClubCombos();
                            dialog.Close();
                        }
                    }
                };
                panel.Controls.Add(activate);
                // The move button stays enabled after a deactivation, so the move dialog can be
                // reopened to show the stored proof again.
                Button backup = new Button
                {
                    Text = W1101LicenseWords.Move, AutoSize = true,
                    Enabled = W1703InstalledRole.IsW1 && (W6320Activation.IsFullVersion || W1101LicenseMove.IsDeactivated)
                };
                // The move dialog may have deactivated the license, so the status text and the
                // import button are recomputed when it closes.
                backup.Click += delegate
                {
                    ShowW1101LicenseMove(dialog);
                    status.Text = W1130ActivationGuide.LicenseCenterStatusText();
                    activate.Enabled = W1703InstalledRole.IsW1 && !W1101LicenseMove.IsDeactivated && !W1101RoleSetup.RoleChangePending;
                };
                panel.Controls.Add(backup);
                // The client setup button is shown only to a W1 installation without a full
                // version that has not been deactivated, which matches the checks inside
                // ShowW1101ClientSetup.
                Button client = new Button
                {
                    Text = W1101RoleSetupWords.Title, AutoSize = true,
                    Visible = W1703InstalledRole.IsW1 && !W6320Activation.IsFullVersion && !W1101LicenseMove.IsDeactivated
                };
                // Once the setup has left a role change pending, the center closes instead of
                // showing actions that no longer apply.
                client.Click += delegate { ShowW1101ClientSetup(); if (W1101RoleSetup.RoleChangePending) dialog.Close(); };
                panel.Controls.Add(client);
                // The pending notice is added only when the dialog is built. A change made while
                // the dialog is open closes the dialog through the client button handler instead.
                if (W1101RoleSetup.RoleChangePending)
                    panel.Controls.Add(new Label
                    {
                        Text = W1101RoleSetupWords.PendingMessage, AutoSize = true,
                        MaximumSize = new Size(740, 0)
                    });
                // A button with DialogResult.Cancel closes the modal dialog without needing its
                // own handler.
                Button close = new Button
                {
                    Text = W500Localization.ProgramText("Schließen"), AutoSize = true,
                    DialogResult = DialogResult.Cancel
                };
                panel.Controls.Add(close);
                dialog.CancelButton = close;
                dialog.Controls.Add(panel);
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }

        /// <summary>
        /// The two numbered steps enforce order: deactivation only becomes possible after a
        /// verified full backup has succeeded in this dialog. The proof box starts with any proof
        /// that has already been stored.
        /// </summary>
        private void ShowW1101LicenseMove(IWin32Window owner)
        {
            using (Form dialog = new Form
            {
                Text = W1101LicenseWords.Move, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(830, 610), MinimumSize = new Size(730, 500),
                AutoScaleMode = AutoScaleMode.Dpi
            })
            {
                TableLayoutPanel panel = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1,
                    Padding = new Padding(16)
                };
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.Controls.Add(new Label
                {
                    Text = W1101LicenseWords.MoveHint, Dock = DockStyle.Fill,
                    AutoSize = true, MaximumSize = new Size(760, 0), Padding = new Padding(4)
                }, 0, 0);
                // backupPath stays null until a backup succeeds. The deactivate handler refuses to
                // run while it is null.
                string backupPath = null;
                Button backup = new Button
                {
                    Text = "1. " + W1101LicenseWords.Backup, AutoSize = true,
                    Enabled = !W1101LicenseMove.IsDeactivated
                };
                // Deactivate starts disabled and is enabled only by a successful backup in this
                // session.
                Button deactivate = new Button
                {
                    Text = "2. " + W1101LicenseWords.Deactivate, AutoSize = true,
                    Enabled = false, Margin = new Padding(3, 12, 3, 12)
                };
                TextBox proof = new TextBox
                {
                    Multiline = true, ReadOnly = true, WordWrap = true,
                    ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                    Text = W1101LicenseMove.DeactivationProof,
                    Font = new Font("Consolas", 10F)
                };
                backup.Click += delegate
                {
                    using (SaveFileDialog save = new SaveFileDialog
                    {
                        Title = W1101LicenseWords.Backup, Filter = "BW (*.xml)|*.xml",
                        FileName = "BW-Lizenzumzug-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".xml",
                        OverwritePrompt = true
                    })
                    {
                        if (save.ShowDialog(dialog) != DialogResult.OK) return;
                        try
                        {
                            // SaveData runs before the backup is written. If either call throws,
                            // the catch block below runs, so deactivation stays locked.
                            SaveData();
                            W6100DataSafety.SaveVerifiedFullBackup(data, save.FileName);
                            backupPath = save.FileName;
                            deactivate.Enabled = true;
                            backup.Text = "✓ " + W1101LicenseWords.Backup + Environment.NewLine + backupPath;
                        }
                        catch (Exception ex)
                        {
                            // A failed attempt also clears any earlier successful backup, so
                            // deactivation always depends on the most recent attempt having
                            // succeeded.
                            backupPath = null; deactivate.Enabled = false;
                            W500Localization.ShowMessage(dialog, ex.Message, W1101LicenseWords.Backup,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                };
                deactivate.Click += delegate
                {
                    // Deactivation needs a backup and an explicit Yes. The default button is No,
                    // so pressing Enter by accident cancels.
                    if (backupPath == null || MessageBox.Show(
                        dialog, W1101LicenseWords.MoveHint, W1101LicenseWords.Deactivate,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    try
                    {
                        // The license's first-start time is passed along with the backup path, and
                        // the returned proof is shown. Both step buttons are then disabled, so
                        // deactivation cannot be repeated from this dialog.
                        proof.Text = W1101LicenseMove.Deactivate(
                            backupPath, W1703LicenseManager.Evaluate(licenseFile).FirstStartUtc);
                        backup.Enabled = false; deactivate.Enabled = false;
                        EvaluateLicense(); ApplyLicenseStateToUi();
                    }
                    catch (Exception ex)
                    {
                        W500Localization.ShowMessage(dialog, ex.Message, W1101LicenseWords.Move,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                };
                panel.Controls.Add(backup, 0, 1);
                panel.Controls.Add(deactivate, 0, 2);
                panel.Controls.Add(proof, 0, 3);
                FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
                Button copy = new Button { Text = W1101LicenseWords.Copy, AutoSize = true };
                // The same empty-text guard as the installation id copy, because SetText rejects
                // empty text.
                copy.Click += delegate { if (!String.IsNullOrEmpty(proof.Text)) Clipboard.SetText(proof.Text); };
                Button file = new Button { Text = W1101LicenseWords.Proof + " → TXT", AutoSize = true };
                file.Click += delegate
                {
                    // Nothing is written while there is no proof. The file is written as UTF-8
                    // without a byte order mark.
                    if (String.IsNullOrEmpty(proof.Text)) return;
                    using (SaveFileDialog save = new SaveFileDialog
                    { Filter = "TXT (*.txt)|*.txt", FileName = "BW-Deaktivierungscode.txt", OverwritePrompt = true })
                        if (save.ShowDialog(dialog) == DialogResult.OK)
                            File.WriteAllText(save.FileName, proof.Text, new UTF8Encoding(false));
                };
                Button close = new Button { Text = W500Localization.ProgramText("Schließen"), AutoSize = true, DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(copy); buttons.Controls.Add(file); buttons.Controls.Add(close);
                panel.Controls.Add(buttons, 0, 4);
                dialog.CancelButton = close;
                dialog.Controls.Add(panel);
                W400ThemeManager.ShowDialogPrepared(dialog, owner);
            }
        }


        /// <summary>
        /// The steps run in a fixed order: pending and eligibility checks, a first confirmation,
        /// exclusive maintenance, a verified backup, a second confirmation, and finally storing the
        /// client role.
        /// </summary>
        internal void ShowW1101ClientSetup()
        {
            // The active form is used as owner, so the messages appear above the license center
            // when it calls this method.
            IWin32Window owner = Form.ActiveForm ?? this;
            if (W1101RoleSetup.RoleChangePending)
            {
                MessageBox.Show(owner, W1101RoleSetupWords.PendingMessage,
                    W1101RoleSetupWords.Title);
                return;
            }
            // These are the same conditions that hide the client button in the license center,
            // checked again here because the method is internal and has other callers.
            if (!W1703InstalledRole.IsW1 || W6320Activation.IsFullVersion ||
                W1101LicenseMove.IsDeactivated)
            {
                MessageBox.Show(owner, W1101RoleSetupWords.Blocked,
                    W1101RoleSetupWords.Title, MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(owner, W1101RoleSetupWords.Hint,
                W1101RoleSetupWords.Title, MessageBoxButtons.YesNo,
                MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) !=
                DialogResult.Yes) return;
            string maintenanceMessage;
            // When maintenance cannot be acquired, the method returns before the try block, so the
            // finally below only releases maintenance that was actually started.
            if (!W6100MultiUser.TryBeginExclusiveMaintenance(
                W1101RoleSetupWords.ConfirmTitle, out maintenanceMessage))
            {
                W500Localization.ShowMessage(owner, maintenanceMessage, W1101RoleSetupWords.Title,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Every exit inside this block, including the early returns after a cancelled dialog,
            // goes through the finally block that ends maintenance.
            try
            {
            using (SaveFileDialog backup = new SaveFileDialog
            {
                Title = W1101LicenseWords.Backup, Filter = "BW (*.xml)|*.xml",
                FileName = "BW-vor-BW2-Einrichtung-" + DateTime.Now
                    .ToString("yyyyMMdd-HHmmss") + ".xml",
                OverwritePrompt = true
            })
            {
                if (backup.ShowDialog(owner) != DialogResult.OK) return;
                string stopMessage;
                // The setup aborts when the dashboard cannot be shut down, when there are unsaved
                // changes or when a participant draft exists. If no stop message was produced, the
                // generic backup-failed text is shown through the catch block instead.
                if (!TryPrepareDashboardShutdown(out stopMessage) ||
                    hasUnsavedChanges || W1805HasParticipantDraft())
                    throw new InvalidOperationException(
                        String.IsNullOrEmpty(stopMessage) ? W1101RoleSetupWords.BackupFailed
                            : stopMessage);
                if (dataWriteBlocked)
                    throw new InvalidDataException(W1101RoleSetupWords.BackupFailed);
                // In read-only mode nothing is saved, and the backup is taken from the data
                // already loaded in memory.
                if (!readOnlyMode) SaveData();
                // The hash returned by the verified backup is stored together with the backup
                // path, so the pending role change refers to exactly this backup file.
                string hash = W6100DataSafety.SaveVerifiedFullBackup(data, backup.FileName);
                // Declining here keeps the backup file that was just written but stores no role.
                if (MessageBox.Show(owner, W1101RoleSetupWords.Confirm + "\r\n\r\n" +
                    backup.FileName, W1101RoleSetupWords.ConfirmTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                // After the role is stored, RoleChangePending is expected to be set, which is what
                // makes the license center close after this method returns.
                W1101RoleSetup.StoreClientRole(W1101Installation.ProductRoot,
                    backup.FileName, hash);
                MessageBox.Show(owner, W1101RoleSetupWords.PendingMessage,
                    W1101RoleSetupWords.Title, MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(owner, ex.Message,
                    W1101RoleSetupWords.Title, MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Exclusive maintenance ends whether the role was stored, cancelled or failed.
                W6100MultiUser.CancelExclusiveMaintenance();
            }
        }
    }
}
