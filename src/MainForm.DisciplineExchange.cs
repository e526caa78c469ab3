/*
 * Gathers several network and exchange tools of the main form. A diagnostics text describes the
 * multi-user role and whether the TCP and discovery ports are taken locally. A confirmed step adds
 * firewall rules through elevated netsh. A discipline dialog exports checked custom disciplines to
 * an exchange file, or imports one after a verified backup, saving through a cloned list with
 * rollback if the save fails. A status dialog writes a report as HTML to print or save. Firewall,
 * export, import and status actions are logged to the operation history, and written files can be
 * handed on by mail, or by hand through the clipboard and Explorer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenneRia
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Builds a plain-text snapshot of the local network situation: the time, the machine,
        /// whether Windows reports any network, the license and workstation count, the configured
        /// and active multi-user roles, the status message and the connected client count. Each
        /// line is a localized label, then ": ", then a value, in a fixed order. Numbers are
        /// formatted in the current culture.
        /// </summary>
        private string BuildW6400NetworkCheck() {
            var sb = new StringBuilder();
            sb.AppendLine(W6400Text.T("LabelTime") + ": " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            sb.AppendLine(W6400Text.T("LabelComputer") + ": " + Environment.MachineName);
            sb.AppendLine(W6400Text.T("WindowsNetworkAvailable") + ": " + (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? W6400Text.T("Yes") : W6400Text.T("No")));
            sb.AppendLine(W6400Text.T("LabelLicense") + ": " + W6320ProLicense.StatusText);
            sb.AppendLine(W6400Text.T("AllowedWorkstations") + ": " + W6320ProLicense.TotalWorkstations.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine(W6400Text.T("ConfiguredRole") + ": " + W6400Text.NetworkRoleText(W6100MultiUser.ConfiguredRole));
            sb.AppendLine(W6400Text.T("ActiveRole") + ": " + W6400Text.NetworkRoleText(W6100MultiUser.ActiveRole));
            sb.AppendLine(W6400Text.T("StatusLabel") + ": " + W6100MultiUser.StatusMessage);
            sb.AppendLine(W6400Text.T("ConnectedWorkstations") + ": " + W6100MultiUser.ConnectedClientCount.ToString(CultureInfo.CurrentCulture));
            // Only a running server shows its pairing code, so the report of a client never
            // contains one.
            if (W6100MultiUser.IsServer) {
                sb.AppendLine(W6400Text.T("PairingCode") + ": " + W6100MultiUser.ServerPairingCodeDisplay + " " + W6400Text.T("PairingCodeNotice"));
            }
            sb.AppendLine();
            // Port inspection can fail on restricted systems. The catch turns that into a single
            // report line so the rest of the report is kept.
            try {
                var listeners = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                var udp = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners();
                // A port counts as busy when any active listener on any local address uses it. On
                // a server that is expected and is reported as its own listener. On any other role
                // a busy port means another program holds it. For example, with the machine as a
                // client and the TCP port taken, the line shows the port number followed by the
                // already-in-use text.
                bool tcpBusy = listeners.Any(x => x.Port == W6100MultiUser.TcpPort);
                bool udpBusy = udp.Any(x => x.Port == W6100MultiUser.DiscoveryPort);
                sb.AppendLine("TCP " + W6100MultiUser.TcpPort + ": " + (tcpBusy ? (W6100MultiUser.IsServer ? W6400Text.T("ServerListening") : W6400Text.T("AlreadyInUse")) : W6400Text.T("LocallyFree")));
                sb.AppendLine("UDP " + W6100MultiUser.DiscoveryPort + ": " + (udpBusy ? (W6100MultiUser.IsServer ? W6400Text.T("SearchListening") : W6400Text.T("AlreadyInUse")) : W6400Text.T("LocallyFree")));
            } catch (Exception ex) {
                sb.AppendLine(W6400Text.T("PortCheckFailed") + ": " + ex.Message);
            }
            // The offline notice is appended last, whether or not the port check succeeded.
            sb.AppendLine();
            sb.AppendLine(W6400Text.T("NetworkOfflineNotice"));
            return sb.ToString();
        }
        /// <summary>
        /// Asks for confirmation with No as the default button. It then adds two inbound allow
        /// rules for the private profile through elevated netsh and records the event in the
        /// operation history. Any failure from either netsh run ends in one error message. If the
        /// first rule fails, the second is not attempted.
        /// </summary>
        private void ConfigureW6400Firewall(IWin32Window owner) {
            if (W500Localization.ShowMessage(owner,
                W6400Text.T("FirewallPrompt"),
                W6400Text.T("FirewallTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try {
                RunElevatedNetsh("advfirewall firewall add rule name=\"MILELOR Bogensport-Manager TCP 52200,52201\" dir=in action=allow protocol=TCP localport=52200,52201 profile=private");
                RunElevatedNetsh("advfirewall firewall add rule name=\"MILELOR Bogensport-Manager UDP 52201\" dir=in action=allow protocol=UDP localport=52201 profile=private");
                string historyError;
                // The history write reports failure through its return value and out parameter
                // instead of throwing. A failed record therefore only turns the success message
                // into a warning with the error appended.
                bool historyTracked = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventNetwork"), W6400Text.T("EventFirewallRequested"), out historyError);
                W500Localization.ShowMessage(owner,
                    W6400Text.T("FirewallDone") + W6400HistoryWarning(historyTracked, historyError), W6400Text.T("FirewallTitle"), MessageBoxButtons.OK, historyTracked ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            } catch (Exception ex) {
                W500Localization.ShowMessage(owner,
                    W6400Text.T("FirewallFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("FirewallTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Runs netsh with the runas verb, which requires UseShellExecute, so Windows shows its
        /// elevation prompt. The call blocks until netsh exits. A missing process handle or any
        /// nonzero exit code becomes an InvalidOperationException, and a declined elevation prompt
        /// surfaces as an exception from Process.Start. All of these propagate to the caller.
        /// </summary>
        private static void RunElevatedNetsh(string arguments) {
            var psi = new ProcessStartInfo("netsh.exe", arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using (var process = Process.Start(psi)) {
                if (process == null) throw new InvalidOperationException(W6400Text.T("NetshStartFailed"));
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(W6400Text.F("NetshExitCode", process.ExitCode));
            }
        }
        /// <summary>
        /// Opens a modal dialog for exchanging custom disciplines. In read-only mode it shows the
        /// expiry notice and opens nothing. The refresh closure rebuilds the list whenever the
        /// scope or hidden filter changes and after an import. The share buttons start disabled and
        /// are enabled only after a successful export, which stores the file path in lastExport for
        /// them.
        /// </summary>
        private void ShowW6400DisciplineExchange() {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            using (var form = new Form()) {
                form.Text = W6400Text.T("DisciplineForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(940, 670);
                form.MinimumSize = new Size(800, 560);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                // Lays out four rows: a fixed header, a fixed filter bar, the list taking all
                // remaining height, and a fixed button bar.
                var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18) };
                page.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
                page.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                page.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
                var header = new Label { Dock = DockStyle.Fill, Text = W6400Text.T("DisciplineHeader"), Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = Color.FromArgb(11, 78, 162), TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                var controls = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                var view = new ComboBox { Width = 260, Height = 34, DropDownStyle = ComboBoxStyle.DropDownList, Tag = "NO_LOCALIZE" };
                view.Items.AddRange(new object[] { W6400Text.T("OnlyMine"), W6400Text.T("AllCustom") });
                view.SelectedIndex = 0;
                var showHidden = new CheckBox { Width = 245, Height = 34, Text = W6400Text.T("ShowHidden"), Padding = new Padding(8,4,0,0), Tag = "NO_LOCALIZE" };
                var checkHint = new Label { AutoSize = true, Padding = new Padding(8,7,0,0), Text = W6400Text.T("CheckHint"), Tag = "NO_LOCALIZE" };
                controls.Controls.Add(view); controls.Controls.Add(showHidden); controls.Controls.Add(checkHint);
                var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, Font = new Font("Segoe UI", 10), IntegralHeight = false, Tag = "NO_LOCALIZE" };
                // Right-to-left flow places the first added button, Back, at the far right.
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoScroll = true, Padding = new Padding(0,12,0,0) };
                var back = new Button { Text = W6400Text.T("Back"), Width = 120, Height = 46, DialogResult = DialogResult.OK, Tag = "NO_LOCALIZE" };
                var email = new Button { Text = W6400Text.T("OpenEmail"), Width = 130, Height = 46, Enabled = false, Tag = "NO_LOCALIZE" };
                var whatsapp = new Button { Text = W6400Text.T("PrepareWhatsApp"), Width = 170, Height = 46, Enabled = false, Tag = "NO_LOCALIZE" };
                var exportButton = new Button { Text = W6400Text.T("ExportSelection"), Width = 175, Height = 46, Font = new Font("Segoe UI", 9, FontStyle.Bold), Tag = "NO_LOCALIZE" };
                var importButton = new Button { Text = W6400Text.T("ImportFile"), Width = 155, Height = 46, Tag = "NO_LOCALIZE" };
                SetW6400Help(view, "TipDisciplineScope");
                SetW6400Help(showHidden, "TipShowHidden");
                SetW6400Help(list, "TipDisciplineList");
                SetW6400Help(exportButton, "TipDisciplineExport");
                SetW6400Help(importButton, "TipDisciplineImport");
                SetW6400Help(whatsapp, "TipManualShare");
                SetW6400Help(email, "TipManualShare");
                buttons.Controls.Add(back); buttons.Controls.Add(email); buttons.Controls.Add(whatsapp); buttons.Controls.Add(exportButton); buttons.Controls.Add(importButton);
                page.Controls.Add(header, 0, 0); page.Controls.Add(controls, 0, 1); page.Controls.Add(list, 0, 2); page.Controls.Add(buttons, 0, 3);
                form.Controls.Add(page);
                // Shared by the export, WhatsApp and e-mail handlers. It stays empty until an
                // export succeeds.
                string lastExport = "";
                // Skips null entries in the discipline list. Scope index 0 keeps only records
                // submitted by the current customer, and index 1 keeps all of them. Hidden records
                // appear only when the box is checked. Sorting is by code, then name,
                // case-insensitive in the current culture. Every item starts unchecked, so a
                // refresh drops earlier check marks.
                Action refresh = () => {
                    list.Items.Clear();
                    IEnumerable<CustomDisciplineRecord> rows = data.CustomDisciplines.Where(x => x != null);
                    if (view.SelectedIndex == 0) rows = rows.Where(W6400FreeDisciplineService.IsSubmittedByCurrentCustomer);
                    if (!showHidden.Checked) rows = rows.Where(x => !x.Hidden);
                    foreach (var item in rows.OrderBy(x => x.Code, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)) list.Items.Add(item, false);
                    // The items are the records themselves, and DisplayMember makes the list show
                    // their SelectionText.
                    list.DisplayMember = "SelectionText";
                };
                exportButton.Click += delegate {
                    // Hidden records are dropped even if they were checked while hidden items were
                    // shown. Checking only hidden records therefore leads to the
                    // select-at-least-one message.
                    var selected = list.CheckedItems.OfType<CustomDisciplineRecord>().Where(x => !x.Hidden).ToList();
                    if (selected.Count == 0) { W500Localization.ShowMessage(form, W6400Text.T("SelectAtLeastOne")); return; }
                    using (var dialog = new SaveFileDialog()) {
                        dialog.Title = W6400Text.T("SaveExchange");
                        dialog.Filter = W6400Text.T("ExchangeFilter");
                        // The default name combines the customer id and the current time to the
                        // minute, with the exchange extension.
                        dialog.FileName = "MILELOR-FREIE-DISZIPLINEN-" + W1703EditionConfig.CustomerId + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".wfd";
                        dialog.RestoreDirectory = true;
                        dialog.OverwritePrompt = true;
                        if (dialog.ShowDialog(form) != DialogResult.OK) return;
                        try {
                            // The returned hash is shown as SHA-256 next to the written path.
                            string hash = W6400FreeDisciplineService.Export(dialog.FileName, selected);
                            // The share buttons unlock only after a successful write. A failed
                            // export leaves the previous lastExport and button state unchanged.
                            lastExport = dialog.FileName; whatsapp.Enabled = true; email.Enabled = true;
                            string historyError;
                            bool historyTracked = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventCustomDisciplines"), W6400Text.F("EventDisciplinesExported", selected.Count), out historyError);
                            W500Localization.ShowMessage(form,
                                W6400Text.T("DefWfd") + "\r\n\r\n" + lastExport + "\r\n\r\nSHA-256: " + hash + "\r\n\r\n" + W6400Text.T("ManualTransferNotice") + W6400HistoryWarning(historyTracked, historyError), W6400Text.T("ExportTitle"), MessageBoxButtons.OK, historyTracked ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                        } catch (Exception ex) {
                            W500Localization.ShowMessage(form,
                                W6400Text.T("ExportFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("ExportTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                };
                // Import flow: pick one existing file, then confirm with No as the default while
                // the prompt shows the current scope. A verified snapshot of the current data then
                // goes to the import backup folder before anything changes.
                importButton.Click += delegate {
                    using (var dialog = new OpenFileDialog()) {
                        dialog.Title = W6400Text.T("SelectExchange");
                        dialog.Filter = W6400Text.T("ExchangeFilter");
                        dialog.CheckFileExists = true;
                        dialog.Multiselect = false;
                        if (dialog.ShowDialog(form) != DialogResult.OK) return;
                        // The scope shown in the prompt comes from the same list selection that is
                        // passed to Import as its only-mine flag.
                        string scope = view.SelectedIndex == 0 ? W6400Text.T("OnlyMine") : W6400Text.T("AllCustom");
                        if (W500Localization.ShowMessage(form,
                            W6400Text.T("ImportPrompt") + "\r\n\r\n"
                            + W6400Text.T("ImportScope") + ": " + scope,
                            W6400Text.T("ImportTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                        try {
                            // The backup is taken first. If creating it throws, the import is not
                            // attempted and the error message appears. Recording the backup in the
                            // history can fail on its own, which only adds a note to the result.
                            string backupPath = W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Import-Sicherungen"), "VOR-FREIE-DISZIPLINEN-IMPORT");
                            string backupId;
                            bool backupTracked = W6400OperationStore.RecordBackup(dataDirectory, true, backupPath, out backupId);
                            // Makes two copies: a full clone of the app data for rollback if
                            // saving fails, and a working clone of the discipline list that Import
                            // receives. The live list in data stays untouched until Import returns
                            // without throwing.
                            AppData initialSnapshot = CloneW1800AppData(data);
                            var originalDisciplines = W6400FreeDisciplineService.CloneRecords(data.CustomDisciplines);
                            var imported = W6400FreeDisciplineService.Import(dialog.FileName, originalDisciplines, view.SelectedIndex == 0);
                            try {
                                // The working list replaces the live one only at this point. If
                                // saving throws, the earlier full snapshot is restored and any
                                // rollback failure text is added to the message, which is rethrown
                                // to the outer catch.
                                data.CustomDisciplines = originalDisciplines;
                                SaveData();
                            } catch (Exception saveEx) {
                                string recovery = RecoverW6400DisciplineMutation(initialSnapshot, saveEx, "WFD-Import");
                                throw new InvalidOperationException(saveEx.Message + recovery, saveEx);
                            }
                            // Discipline choices elsewhere in the form and this dialog's list are
                            // refreshed only after a successful save.
                            RefreshDisciplineChoices(true, false); refresh();
                            string historyError;
                            bool historyTracked = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventCustomDisciplines"), W6400Text.F("EventExchangeImported", Path.GetFileName(dialog.FileName)), out historyError);
                            // Bookkeeping failures are appended to the import result messages; for
                            // a failed backup record the message shows backupId. The icon becomes
                            // a warning on any conflict or any failed record.
                            if (!backupTracked) imported.Messages.Add(W6400Text.F("HistoryRecordFailed", backupId));
                            if (!historyTracked) imported.Messages.Add(W6400Text.F("HistoryRecordFailed", historyError));
                            W500Localization.ShowMessage(form,
                                imported.ToDisplayText(), W6400Text.T("ImportTitle"), MessageBoxButtons.OK, imported.Conflicts > 0 || !backupTracked || !historyTracked ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                        } catch (Exception ex) {
                            W500Localization.ShowMessage(form,
                                W6400Text.T("ImportFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("ImportTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                };
                // WhatsApp has no direct target here. The exported file is selected in Explorer
                // and its path is copied so it can be attached by hand.
                whatsapp.Click += delegate { PrepareW6400ManualShare(form, lastExport, "WhatsApp"); };
                // Subject and body are percent-escaped for the mailto URI. The body names only the
                // file, and the full path goes to the clipboard.
                email.Click += delegate {
                    OpenW6400ShareTarget(form,
                        "mailto:?subject=" + Uri.EscapeDataString(W6400Text.T("EmailSubject"))
                        + "&body=" + Uri.EscapeDataString(W6400Text.F("EmailBody", Path.GetFileName(lastExport))), lastExport, "E-Mail");
                };
                // Changing either filter rebuilds the list, which also clears check marks.
                view.SelectedIndexChanged += delegate { refresh(); };
                showHidden.CheckedChanged += delegate { refresh(); };
                // Fills the list once before the dialog is shown.
                refresh();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
        /// <summary>
        /// Warns and stops unless filePath names an existing file. Otherwise it opens target
        /// through the shell, which for a mailto URI starts the default mail handler, then copies
        /// the file path to the clipboard and tells the user. If starting the target fails, nothing
        /// is copied.
        /// </summary>
        private static void OpenW6400ShareTarget(IWin32Window owner, string target, string filePath, string name) {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) {
                W500Localization.ShowMessage(owner,
                    W6400Text.T("ExportFirst"), name, MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
            }
            try {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                Clipboard.SetText(filePath);
                W500Localization.ShowMessage(owner,
                    name + " " + W6400Text.T("ShareOpened") + "\r\n\r\n" + filePath, name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                W500Localization.ShowMessage(owner,
                    name + " " + W6400Text.T("ShareFailed") + "\r\n\r\n" + ex.Message,
                    name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Uses the same existence check as OpenW6400ShareTarget, but sets the clipboard before
        /// Explorer starts, so the path is copied even when Explorer cannot be launched. The
        /// /select switch opens the folder with the file highlighted.
        /// </summary>
        private static void PrepareW6400ManualShare(IWin32Window owner, string filePath, string name) {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) {
                W500Localization.ShowMessage(owner,
                    W6400Text.T("ExportFirst"), name, MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
            }
            try {
                Clipboard.SetText(filePath);
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + filePath + "\"") { UseShellExecute = true });
                W500Localization.ShowMessage(owner,
                    W6400Text.T("ManualWhatsApp") + "\r\n\r\n" + filePath, name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                W500Localization.ShowMessage(owner,
                    W6400Text.T("ExplorerFailed") + "\r\n\r\n" + ex.Message, name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Wraps RecoverFailedDataMutation so a rollback failure never replaces the save error. It
        /// returns an empty string when recovery succeeds, and otherwise a suffix starting with a
        /// blank line that callers append to the original message.
        /// </summary>
        private string RecoverW6400DisciplineMutation(AppData snapshot, Exception failure, string operation) {
            try {
                RecoverFailedDataMutation(snapshot, failure, operation);
                return string.Empty;
            } catch (Exception recoveryEx) {
                return "\r\n\r\n" + W6400Text.F("DisciplineRollbackFailed", recoveryEx.Message);
            }
        }

        /// <summary>
        /// Returns an empty string when the history record succeeded. Otherwise it returns a notice
        /// prefixed with a blank line, so it can be appended straight to another message. A null
        /// error is shown as empty text.
        /// </summary>
        private static string W6400HistoryWarning(bool tracked, string error) {
            return tracked ? string.Empty : "\r\n\r\n" + W6400Text.F("HistoryRecordFailed", error ?? string.Empty);
        }

        /// <summary>
        /// Builds the installed-status report once when the dialog opens and shows its complete
        /// text, read-only, in a monospaced box. Save and print both write the same report as HTML.
        /// The last file written successfully becomes lastStatusPath for the share buttons, which
        /// stay disabled until then.
        /// </summary>
        private void ShowW6400InstalledStatus() {
            var report = W6400ReportBuilder.BuildInstalledStatus(dataDirectory, data);
            using (var form = new Form()) {
                form.Text = W6400Text.T("StatusForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(960, 740);
                form.MinimumSize = new Size(820, 620);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                var preview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 10), Text = report.CompleteText, Tag = "NO_LOCALIZE" };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 72, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
                var back = new Button { Text = W6400Text.T("Back"), Width = 120, Height = 44, DialogResult = DialogResult.OK, Tag = "NO_LOCALIZE" };
                var print = new Button { Text = W6400Text.T("OpenPrint"), Width = 170, Height = 44, Tag = "NO_LOCALIZE" };
                var save = new Button { Text = W6400Text.T("SaveA4Html"), Width = 160, Height = 44, Font = new Font("Segoe UI", 9, FontStyle.Bold), Tag = "NO_LOCALIZE" };
                var email = new Button { Text = W6400Text.T("OpenEmail"), Width = 130, Height = 44, Enabled = false, Tag = "NO_LOCALIZE" };
                var whatsapp = new Button { Text = W6400Text.T("PrepareWhatsApp"), Width = 170, Height = 44, Enabled = false, Tag = "NO_LOCALIZE" };
                SetW6400Help(preview, "TipStatusPreview");
                SetW6400Help(save, "TipStatusSave");
                SetW6400Help(print, "TipStatusPrint");
                SetW6400Help(whatsapp, "TipManualShare");
                SetW6400Help(email, "TipManualShare");
                buttons.Controls.Add(back); buttons.Controls.Add(email); buttons.Controls.Add(whatsapp); buttons.Controls.Add(print); buttons.Controls.Add(save);
                form.Controls.Add(preview); form.Controls.Add(buttons);
                string lastStatusPath = "";
                // SaveW6400StatusHtml returns an empty string on cancel or failure, and remember
                // ignores it, so the last good path and the button state stay unchanged.
                Action<string> remember = path => {
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
                    lastStatusPath = path; whatsapp.Enabled = true; email.Enabled = true;
                };
                save.Click += delegate { remember(SaveW6400StatusHtml(form, report, false)); };
                print.Click += delegate { remember(SaveW6400StatusHtml(form, report, true)); };
                whatsapp.Click += delegate { PrepareW6400ManualShare(form, lastStatusPath, "WhatsApp"); };
                email.Click += delegate {
                    OpenW6400ShareTarget(form,
                        "mailto:?subject=" + Uri.EscapeDataString(W6400Text.T("StatusEmailSubject"))
                        + "&body=" + Uri.EscapeDataString(W6400Text.F("StatusEmailBody", Path.GetFileName(lastStatusPath))), lastStatusPath, "E-Mail");
                };
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
        /// <summary>
        /// Writes the report as printable HTML and records the event. With openAfterSave the file
        /// gets a fixed name in the Nachweise folder under the data directory, which is created if
        /// needed. Each print therefore writes to the same path. Otherwise the user picks the
        /// target, and cancelling returns an empty string. Returns the written path, or an empty
        /// string if writing failed.
        /// </summary>
        private string SaveW6400StatusHtml(IWin32Window owner, W6400StatusReport report, bool openAfterSave) {
            string target;
            if (openAfterSave) {
                string folder = Path.Combine(dataDirectory, "Nachweise");
                Directory.CreateDirectory(folder);
                target = Path.Combine(folder, "MILELOR-INSTALLATIONSSTATUS-DRUCKANSICHT.html");
            } else {
                using (var dialog = new SaveFileDialog()) {
                    dialog.Title = W6400Text.T("SaveStatusDialog"); dialog.Filter = W6400Text.T("HtmlFilter");
                    dialog.FileName = "MILELOR-KUNDEN-UND-INSTALLATIONSSTATUS-" + DateTime.Now.ToString("yyyy-MM-dd") + ".html";
                    dialog.RestoreDirectory = true; dialog.OverwritePrompt = true;
                    if (dialog.ShowDialog(owner) != DialogResult.OK) return string.Empty;
                    target = dialog.FileName;
                }
            }
            try {
                // The hash of the written file is shown in the saved message or in the
                // open-failure warning.
                string hash = W6400ReportBuilder.WriteVerifiedTextFile(target, W6400ReportBuilder.ToPrintableHtml(report), false);
                string historyError;
                bool historyTracked = W6400OperationStore.RecordEvent(dataDirectory, W6400Text.T("EventStatusRecord"), openAfterSave ? W6400Text.T("EventPrintViewCreated") : W6400Text.T("EventStatusSaved"), out historyError);
                // Print path: the HTML is opened with its associated program and no success
                // message appears. A failed history record still gets its own warning, trimmed of
                // its leading blank lines.
                if (openAfterSave) {
                    try {
                        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                        if (!historyTracked) W500Localization.ShowMessage(owner, W6400HistoryWarning(false, historyError).Trim(), W6400Text.T("StatusTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    } catch (Exception ex) {
                        // If the file cannot be opened, the user gets its path and hash instead.
                        // The target is still returned below because the file was written.
                        W500Localization.ShowMessage(owner,
                            W6400Text.F("StatusOpenFailed", target, ex.Message) + "\r\n\r\nSHA-256: " + hash + W6400HistoryWarning(historyTracked, historyError), W6400Text.T("StatusTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                } else W500Localization.ShowMessage(owner,
                    W6400Text.T("StatusSaved") + "\r\n\r\n" + target + "\r\n\r\nSHA-256: " + hash + W6400HistoryWarning(historyTracked, historyError), W6400Text.T("StatusTitle"), MessageBoxButtons.OK, historyTracked ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // Reached after a successful write even when opening failed, so the share buttons
                // can use the file.
                return target;
            } catch (Exception ex) {
                // Write failures show an error and return an empty string, so the caller does not
                // offer sharing.
                W500Localization.ShowMessage(owner,
                    W6400Text.T("StatusFailed") + "\r\n\r\n" + ex.Message, W6400Text.T("StatusTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return string.Empty;
            }
        }
    }
}
