/*
 * Builds and runs the modal settings dialog for range distances, optional features and certificate
 * placement style, and writes the choices into data.Settings only when the save handler passes its
 * host check; it then persists and refreshes the main window. Alongside it, license and
 * network-role state is applied to the main form: inputs are paused or restored first, then
 * client-mode locks are set, then the banner and status text. The remaining methods open the
 * master-data, dual-stand, history and data-management dialogs, and most edit dialogs are refused
 * while readOnlyMode is set. A master-data save is rejected once the live AppData instance has
 * been replaced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Cancelling or closing the dialog leaves data.Settings untouched, because every setting
        /// is written inside the save handler only.
        /// </summary>
        private void ShowStandSettings()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // The using block disposes the form and all its child controls after the dialog
            // returns, so the save and cancel delegates that capture these locals can only run
            // while the dialog is shown.
            using (Form standForm = new Form())
            {
                standForm.Text = W500Localization.ProgramText("MILELOR-09-02-00 Darstellung und Einstellungen");
                standForm.StartPosition = FormStartPosition.CenterParent;
                standForm.Size = new Size(940, 690);
                standForm.MinimumSize = new Size(820, 600); standForm.MinimizeBox = false; standForm.MaximizeBox = true;
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(10) };
                // The tab control takes all remaining height and the button row keeps a fixed 52
                // pixels.
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

                TabControl tabs = new TabControl { Dock = DockStyle.Fill };

                TabPage standTab = new TabPage("MILELOR-09-02-10 Schießstände / Entfernungen");
                TableLayoutPanel standLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(10) };
                standLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                standLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                // Two equal rows hold the home and away lists, and the fixed third row holds the
                // checkbox that spans both columns.
                standLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 48));
                standLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 48));
                standLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

                // Item1 is the group box placed in the grid and Item2 is the checked list that is
                // read back on save. A stored distance that is not among the offered strings is
                // never shown, so it is dropped when the settings are saved.
                var homeHand = MakeDistanceList("MILELOR-09-02-11 Vereinsheim – Bogen", new[] { "10 m", "18 m", "25 m", "30 m", "50 m", "60 m", "70 m" }, data.Settings.HomeHandgunDistances);
                var homeLong = MakeDistanceList("MILELOR-09-02-12 Vereinsheim – Armbrust", new[] { "10 m", "18 m", "25 m", "30 m", "35 m", "50 m", "65 m" }, data.Settings.HomeLonggunDistances);
                var awayHand = MakeDistanceList("MILELOR-09-02-13 Auswärts – Bogen", new[] { "5 m", "10 m", "18 m", "25 m", "30 m", "50 m", "60 m", "70 m", "90 m" }, data.Settings.AwayHandgunDistances);
                var awayLong = MakeDistanceList("MILELOR-09-02-14 Auswärts – Armbrust", new[] { "10 m", "18 m", "25 m", "30 m", "35 m", "50 m", "65 m" }, data.Settings.AwayLonggunDistances);
                standLayout.Controls.Add(homeHand.Item1, 0, 0); standLayout.Controls.Add(homeLong.Item1, 1, 0);
                standLayout.Controls.Add(awayHand.Item1, 0, 1); standLayout.Controls.Add(awayLong.Item1, 1, 1);
                CheckBox chk50 = new CheckBox { Text = "MILELOR-09-02-15 Vereinsheim – Bogen: 50 m auf dem Armbrüstestand zusätzlich anzeigen", AutoSize = true, Checked = data.Settings.ShowHomeHandgun50RifleRange, Margin = new Padding(10, 8, 20, 0) };
                standLayout.Controls.Add(chk50, 0, 2); standLayout.SetColumnSpan(chk50, 2);
                standTab.Controls.Add(standLayout);

                TabPage modulTab = new TabPage("MILELOR-09-02-20 Zusatzfunktionen / Vereine");
                TableLayoutPanel modulLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 8, Padding = new Padding(18) };
                modulLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320)); modulLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // Row 0 is 64 pixels high for the hint text and rows 1 to 7 are 48 pixels each.
                for (int index = 0; index < 8; index++) modulLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, index == 0 ? 64 : 48));
                Label modulHint = new Label { Dock = DockStyle.Fill, Text = "Optionale Funktionen werden hier zentral ein- oder ausgeschaltet. Deaktivierte Funktionen verschwinden aus der Hauptmaske.", AutoSize = false, ForeColor = Color.FromArgb(51, 65, 85) };
                modulLayout.Controls.Add(modulHint, 0, 0); modulLayout.SetColumnSpan(modulHint, 2);
                CheckBox chkMulti = new CheckBox { Text = "Vergleichsschießen mit mehreren Gastvereinen", AutoSize = true, Checked = data.Settings.EnableMultipleClubs, Margin = new Padding(3, 10, 3, 3) };
                modulLayout.Controls.Add(chkMulti, 0, 1); modulLayout.SetColumnSpan(chkMulti, 2);
                modulLayout.Controls.Add(new Label { Text = "Anzahl zusätzlicher Gastvereine", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 10, 0) }, 0, 2);
                // The stored count is clamped to 1..8 before it is assigned, because NumericUpDown
                // rejects a Value outside Minimum and Maximum. Minimum and Maximum are set first
                // in the initializer for the same reason. For example, a stored 0 becomes 1 and a
                // stored 12 becomes 8.
                NumericUpDown numGuests = new NumericUpDown { Minimum = 1, Maximum = 8, Value = Math.Max(1, Math.Min(8, data.Settings.AdditionalGuestClubCount)), Width = 100, Anchor = AnchorStyles.Left, TextAlign = HorizontalAlignment.Right };
                modulLayout.Controls.Add(numGuests, 1, 2);
                modulLayout.Controls.Add(new Label { Text = HostClubEditable ? "Standard-Gastgeber" : "Fest hinterlegter Gastgeber", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 10, 0) }, 0, 3);
                // When the host is not editable, the box only displays FixedHostClub, and the save
                // handler ignores its contents.
                TextBox txtDefaultHost = NewText(); txtDefaultHost.Text = HostClubEditable ? data.Settings.DefaultHostClub : FixedHostClub; txtDefaultHost.Enabled = HostClubEditable;
                modulLayout.Controls.Add(txtDefaultHost, 1, 3);
                Label hostHint = new Label { Dock = DockStyle.Fill, Text = HostClubEditable ? "Der Gastgeber wird bei neuen Wettkämpfen vorbelegt und bleibt in der Hauptmaske editierbar." : "Diese Version ist fest auf " + FixedHostClub + " personalisiert. Der Gastgeber ist nicht änderbar.", ForeColor = Color.FromArgb(51, 65, 85) };
                modulLayout.Controls.Add(hostHint, 0, 4); modulLayout.SetColumnSpan(hostHint, 2);
                Label singleHint = new Label { Dock = DockStyle.Fill, Text = "Bei deaktivierter Mehrvereinsfunktion steht in der Hauptmaske nur ein einzelnes Feld 'Gastverein' zur Verfügung.", ForeColor = Color.FromArgb(51, 65, 85) };
                modulLayout.Controls.Add(singleHint, 0, 5); modulLayout.SetColumnSpan(singleHint, 2);
                CheckBox chkDualStand = new CheckBox { Text = "Zweifachansicht für zwei parallele Erfassungsstände aktivieren", AutoSize = true, Checked = data.Settings.EnableDualStandView, Margin = new Padding(3, 10, 3, 3) };
                modulLayout.Controls.Add(chkDualStand, 0, 6); modulLayout.SetColumnSpan(chkDualStand, 2);
                // The box is checked unless PrintMode equals "Direct" ignoring case, so null,
                // empty or any other value shows the printer dialog as enabled. On save only
                // "Dialog" or "Direct" is written back.
                CheckBox chkPrinterDialog = new CheckBox { Text = W500Localization.ProgramText("Vor jedem Druck die Windows-Druckerauswahl anzeigen (empfohlen; enthält auch PDF-Drucker)"), AutoSize = true, Checked = !string.Equals(data.Settings.PrintMode, "Direct", StringComparison.OrdinalIgnoreCase), Margin = new Padding(3, 10, 3, 3) };
                modulLayout.Controls.Add(chkPrinterDialog, 0, 7); modulLayout.SetColumnSpan(chkPrinterDialog, 2);
                // The handler is attached after the initial Checked value was set, so it never ran
                // for that value; the next line sets the starting enabled state directly.
                chkMulti.CheckedChanged += delegate { numGuests.Enabled = chkMulti.Checked; };
                numGuests.Enabled = chkMulti.Checked;
                modulTab.Controls.Add(modulLayout);

                TabPage urkundeTab = new TabPage("MILELOR-09-02-30 Urkundendruck");
                TableLayoutPanel urkundeLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(22) };
                urkundeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290)); urkundeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // Rows 0 and 2 are 72 pixels, row 1 is 48 pixels, and row 3 takes the remaining
                // height.
                for (int index = 0; index < 4; index++) urkundeLayout.RowStyles.Add(index == 3 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, index == 0 ? 72 : index == 1 ? 48 : 72));
                Label urkundeHint = new Label { Dock = DockStyle.Fill, Text = "Darstellung der Platzierung auf Urkunden und Siegerurkunden. Die Eingabe im Creator bleibt eine einfache Zahl, z. B. 1, 2 oder 3.", ForeColor = Color.FromArgb(51, 65, 85), AutoSize = false };
                urkundeLayout.Controls.Add(urkundeHint, 0, 0); urkundeLayout.SetColumnSpan(urkundeHint, 2);
                urkundeLayout.Controls.Add(new Label { Text = "Platzierungsdarstellung", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 12, 0) }, 0, 1);
                // A stored style that matches none of the three items leaves SelectedIndex at -1,
                // so it falls back to the first item, "Platz: 1".
                ComboBox cmbPlacementStyle = NewCombo(); cmbPlacementStyle.Items.AddRange(new object[] { "Platz: 1", "1. Platz", "Erster Platz" }); cmbPlacementStyle.Text = data.Settings.CertificatePlacementStyle; if (cmbPlacementStyle.SelectedIndex < 0) cmbPlacementStyle.SelectedIndex = 0;
                urkundeLayout.Controls.Add(cmbPlacementStyle, 1, 1);
                Label urkundeExamples = new Label { Dock = DockStyle.Fill, Text = "Beispiele: Platz: 1  ·  1. Platz  ·  Erster Platz. Bei ausgeschriebener Schreibweise werden die Plätze 1 bis 20 automatisch als Wörter ausgegeben; höhere Plätze erscheinen als Zahl.", ForeColor = Color.FromArgb(30, 64, 175), AutoSize = false };
                urkundeLayout.Controls.Add(urkundeExamples, 0, 2); urkundeLayout.SetColumnSpan(urkundeExamples, 2);
                urkundeTab.Controls.Add(urkundeLayout);

                tabs.TabPages.Add(standTab); tabs.TabPages.Add(modulTab);
                // The certificate tab is only shown when the creator is enabled. The combo is
                // still read on save, so a hidden tab rewrites the style with the loaded value or
                // its "Platz: 1" fallback.
                if (CertificateCreatorEnabled) tabs.TabPages.Add(urkundeTab);
                root.Controls.Add(tabs, 0, 0);
                // With right-to-left flow, the first button added (save) ends up rightmost and
                // cancel sits to its left.
                FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                Button ok = MakeButton("Speichern", null, true), cancel = MakeButton("Abbrechen", null, false);
                cancel.Click += delegate { standForm.DialogResult = DialogResult.Cancel; standForm.Close(); };
                ok.Click += delegate
                {
                    // The host is checked before any setting is touched, so an empty host keeps
                    // the dialog open with data.Settings unchanged.
                    string newHost = HostClubEditable ? txtDefaultHost.Text.Trim() : FixedHostClub;
                    if (string.IsNullOrWhiteSpace(newHost)) { W500Localization.ShowMessage("Bitte einen Standard-Gastgeber eintragen.", "Gastgeber fehlt", MessageBoxButtons.OK, MessageBoxIcon.Information); txtDefaultHost.Focus(); return; }
                    // Each list takes the checked entries in their offered order; unchecking
                    // everything stores an empty list.
                    data.Settings.HomeHandgunDistances = CheckedValues(homeHand.Item2);
                    data.Settings.HomeLonggunDistances = CheckedValues(homeLong.Item2);
                    data.Settings.AwayHandgunDistances = CheckedValues(awayHand.Item2);
                    data.Settings.AwayLonggunDistances = CheckedValues(awayLong.Item2);
                    data.Settings.ShowHomeHandgun50RifleRange = chk50.Checked;
                    data.Settings.EnableMultipleClubs = chkMulti.Checked;
                    data.Settings.EnableDualStandView = chkDualStand.Checked;
                    data.Settings.PrintMode = chkPrinterDialog.Checked ? "Dialog" : "Direct";
                    data.Settings.AdditionalGuestClubCount = (int)numGuests.Value;
                    data.Settings.DefaultHostClub = newHost;
                    data.Settings.CertificatePlacementStyle = cmbPlacementStyle.Text;
                    // All values are assigned before the schema version is stamped and Normalize
                    // runs, so Normalize sees the complete new state.
                    data.Settings.SchemaVersion = StandSettings.CurrentSchemaVersion;
                    data.Settings.Normalize();
                    // DefaultHostClub is reassigned after Normalize so that a fixed host stays
                    // FixedHostClub whatever Normalize does to the value.
                    if (!HostClubEditable) data.Settings.DefaultHostClub = FixedHostClub;
                    // With no open competition, only the settings change. The open competition
                    // gets the fixed host, and in multi-club mode its guest list is resized to the
                    // new count. For example, a count of 3 turns ["A"] into ["A", "", ""] and
                    // keeps only the first three of five entries. With multi-club mode off, the
                    // list is left as it is.
                    if (current != null)
                    {
                        if (!HostClubEditable) current.HostClub = FixedHostClub;
                        if (data.Settings.EnableMultipleClubs)
                        {
                            if (current.GuestClubs == null) current.GuestClubs = new List<string>();
                            while (current.GuestClubs.Count < data.Settings.AdditionalGuestClubCount) current.GuestClubs.Add("");
                            if (current.GuestClubs.Count > data.Settings.AdditionalGuestClubCount) current.GuestClubs = current.GuestClubs.Take(data.Settings.AdditionalGuestClubCount).ToList();
                        }
                    }
                    // Data is persisted first, then the distance choices, stand availability,
                    // guest-club layout and club combos are rebuilt from the new settings.
                    SaveData(); RefreshDistanceChoices(); CheckStandAvailability(); UpdateGuestClubModeUi(); RefreshClubCombos();
                    standForm.DialogResult = DialogResult.OK; standForm.Close();
                };
                buttonPanel.Controls.Add(ok); buttonPanel.Controls.Add(cancel);
                root.Controls.Add(buttonPanel, 0, 1);
                standForm.Controls.Add(root);
                W5210ControlNumbering.Attach(standForm);
                W400ThemeManager.ShowDialogPrepared(standForm, this);
            }
        }

        /// <summary>
        /// An offered distance starts checked when the stored list contains the exact same string.
        /// CheckOnClick toggles an item on a single click.
        /// </summary>
        private Tuple<GroupBox, CheckedListBox> MakeDistanceList(string title, string[] available, List<string> selected)
        {
            GroupBox box = MakeGroup(title); CheckedListBox list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
            foreach (string item in available) list.Items.Add(item, selected.Contains(item));
            box.Controls.Add(list);
            return Tuple.Create(box, list);
        }
        /// <summary>
        /// Returns the checked items as strings in list order, not in the order they were clicked.
        /// </summary>
        private List<string> CheckedValues(CheckedListBox list) { return list.CheckedItems.Cast<object>().Select(x => Convert.ToString(x)).ToList(); }
        /// <summary>
        /// Runs the input pause and the network-role locks before the banner logic. The
        /// unrestricted branch (not read-only, and either no time limit or a full version) returns
        /// early, so the host, director, correction and championship updates below run only in the
        /// time-limited or read-only cases.
        /// </summary>
        private void ApplyLicenseStateToUi()
        {
            UpdateW1101InputPause();
            ApplyNetworkRoleToUi();
            if (!readOnlyMode && (!HasTimeLimit || W6320Activation.IsFullVersion))
            {
                lblDemoBanner.Visible = false;
                UpdateStatus("Vollversion - dauerhaft freigeschaltet");
                return;
            }
            else
            {
                lblDemoBanner.Visible = true;
                if (readOnlyMode)
                {
                    // Banner text priority: a deactivated license first, then an edition that
                    // requires the client role, then the expired-trial text.
                    lblDemoBanner.Text = W1101LicenseMove.IsDeactivated ? W1101LicenseWords.Inactive : (W1703EditionConfig.RequiresClientRole ? W500Localization.ProgramText(W6100MultiUser.StatusMessage) : W500Localization.ProgramText("TESTZEIT ABGELAUFEN – Nur-Lesen. Vorhandene Daten bleiben erhalten. Upgrade auf die Vollversion möglich."));
                    lblDemoBanner.BackColor = Color.FromArgb(127, 29, 29); lblDemoBanner.ForeColor = Color.White;
                    // Read-only disables every edit control and the main action buttons, but the
                    // history combo stays enabled so stored competitions can still be selected.
                    foreach (Control control in editControls) control.Enabled = false;
                    btnNew.Enabled = false; btnSave.Enabled = false; btnRestore.Enabled = false; btnParameters.Enabled = false; cmbHistory.Enabled = true;
                    if (chkDeleteCompetition != null) chkDeleteCompetition.Enabled = false; if (btnDeleteCompetition != null) btnDeleteCompetition.Visible = false;
                    UpdateStatus(lblDemoBanner.Text);
                }
                else
                {
                    // In the active trial, the banner and the status line both show
                    // licenseState.DaysRemaining.
                    lblDemoBanner.Text = W500Localization.ProgramText(DemoDays + "-Tage-Laufzeitversion für ") + LicenseClub + W500Localization.ProgramText(" · noch ") + licenseState.DaysRemaining + W500Localization.ProgramText(" Tag(e) · danach Nur-Lesen");
                    UpdateStatus("Bearbeitungszeit aktiv · " + licenseState.DaysRemaining + " Tag(e) verbleibend");
                }
            }
            // Each field is enabled only when it is editable and not read-only; non-editable
            // fields are also overwritten with their fixed values.
            if (cmbHostClub != null) { cmbHostClub.Enabled = HostClubEditable && !readOnlyMode; if (!HostClubEditable) cmbHostClub.Text = FixedHostClub; }
            if (txtDirector != null) { txtDirector.Enabled = DirectorEditable && !readOnlyMode; if (!DirectorEditable) txtDirector.Text = FixedDirector; }
            UpdateTotalCorrectionUi();
            UpdateChampionshipVisibility();
        }

        /// <summary>
        /// On a result workstation (client mode), competition, profile and participant fields are
        /// locked, and so are the header menus of server tasks. Read-only mode locks the fields
        /// too, so a field is editable only when neither applies.
        /// </summary>
        private void ApplyNetworkRoleToUi()
        {
            bool clientMode = W6100MultiUser.ClientModeSelected;
            foreach (Control control in new Control[] {
                cmbVenueMode, txtCompetitionName, dtCompetition, cmbHostClub, cmbGuestClub, txtGuestClubSummary,
                btnEditGuestClubs, txtLocation, txtDirector, cmbFederation, cmbType, cmbChampionship,
                cmbWeaponType, cmbDiscipline, cmbDistance, numSeriesCount, numShotsPerSeries, numMaxPerShot,
                txtProfileSummary, txtStartNumber, txtFirstName, txtLastName, cmbParticipantClub
            })
            {
                // Null entries are skipped because some of these controls may not have been
                // created.
                if (control != null) control.Enabled = !clientMode && !readOnlyMode;
            }
            if (btnNew != null) btnNew.Enabled = !clientMode && !readOnlyMode;
            if (btnSave != null) btnSave.Enabled = !clientMode && !readOnlyMode;
            if (btnRestore != null) btnRestore.Enabled = !clientMode && !readOnlyMode;
            if (btnParameters != null) btnParameters.Enabled = !clientMode && !readOnlyMode;
            if (btnAddParticipant != null) btnAddParticipant.Enabled = !clientMode && !readOnlyMode;
            if (btnDeleteParticipant != null) btnDeleteParticipant.Enabled = !clientMode && !readOnlyMode;
            if (btnParticipantDetails != null) btnParticipantDetails.Enabled = !clientMode && !readOnlyMode;
            // In client mode the server header buttons are disabled; outside client mode this
            // method leaves their state as it is.
            if (clientMode) foreach (Button button in serverHeaderButtons) if (button != null) button.Enabled = false;
            if (clientMode && lblStatus != null) W500Localization.SetToolTip(fieldToolTip, lblStatus, "Ergebnis-Arbeitsplatz: Nur Serien, Korrektur, Stechwert, Priorität und Ergebnisnotiz sind änderbar.");
        }


        /// <summary>
        /// Acts only when readOnlyMode differs from the recorded pause state, so repeated calls do
        /// nothing. Pausing saves each control's Enabled value in w1101PausedControls, and resuming
        /// writes those values back, so a control that was already disabled stays disabled.
        /// </summary>
        private void UpdateW1101InputPause()
        {
            bool shouldPause = readOnlyMode;
            if (shouldPause == w1101InputsPaused) return;
            if (shouldPause)
            {
                // Remember the previous enabled state instead of
                // blindly re-enabling controls that were disabled before.
                w1101PausedControls.Clear();
                // Distinct prevents a control that is in both collections from being recorded
                // twice. A second pass would record false, because the first pass had already
                // disabled it.
                foreach (Control control in editControls.Concat(seriesValueInputs.Cast<Control>()).Distinct())
                {
                    if (control == null || control.IsDisposed) continue;
                    w1101PausedControls[control] = control.Enabled;
                    control.Enabled = false;
                }
            }
            else
            {
                foreach (var entry in w1101PausedControls)
                {
                    // Controls disposed while paused are skipped, since setting Enabled on them
                    // would fail.
                    if (!entry.Key.IsDisposed) entry.Key.Enabled = entry.Value;
                }
                w1101PausedControls.Clear();
            }
            w1101InputsPaused = shouldPause;
            // After any transition, the series inputs are set directly to the new state, so on
            // resume they end up enabled regardless of what was recorded for them.
            foreach (TextBox input in seriesValueInputs)
                input.Enabled = !shouldPause;
            UpdateTotalCorrectionUi();
        }
        private void ShowW3MasterData()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            var editorData = this.data;
            // The form receives the current data instance, and its save callback passes that same
            // instance back for the identity check below.
            using (W3MasterDataForm form = new W3MasterDataForm(editorData, delegate { SaveDataEditorState(editorData); })) W400ThemeManager.ShowDialogPrepared(form, this);
        }

        private void SaveDataEditorState(AppData editorData)
        {
            // If this.data was replaced while the editor was open, saving would write the old
            // instance over the newly loaded one. The exception stops the save before SaveData
            // runs.
            if (!object.ReferenceEquals(this.data, editorData))
                throw new InvalidOperationException("Der autoritative Serverstand wurde inzwischen neu geladen. Diese Stammdatenmaske arbeitet noch mit dem alten Stand und darf nicht erneut speichern. Bitte die Maske schließen und neu öffnen.");
            SaveData();
        }

        private void ShowDualStandView()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // The checks run in order: read-only, client mode, feature disabled, write blocked,
            // then the participant-draft confirmation. Any failed check returns before the clones
            // are made.
            if (W6100MultiUser.ClientModeSelected) { MessageBox.Show(this, BW0300KrhText.T("clientReadOnly"), BW0300KrhText.T("title")); return; }
            if (data.Settings != null && !data.Settings.EnableDualStandView) { W500Localization.ShowMessage("Die Zweifachansicht ist in den Parametern deaktiviert.", "Zweifachansicht", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (dataWriteBlocked) { MessageBox.Show(this, BW0300KrhText.T("readOnly")); return; }
            if (!W1805ConfirmParticipantDraft("Zweifachansicht")) return;
            AppData authoritativeData = data;
            AppData editorData = KrhClone(data);
            // The editor works on a clone, and the baseline holds a per-competition clone keyed by
            // Id, taken before the dialog opens. Ids are compared ordinally and case-sensitively;
            // a duplicate or null Id makes ToDictionary throw. The save delegate gets the editor
            // copy, the baseline and a ref to the authoritative instance captured here.
            Dictionary<string, CompetitionRecord> baseline = data.Competitions.Where(x => x != null).ToDictionary(x => x.Id, x => KrhClone(x), StringComparer.Ordinal);
            using (W3DualStandForm form = new W3DualStandForm(editorData, delegate { KrhSaveDualStand(editorData, baseline, ref authoritativeData); }))
                W400ThemeManager.ShowDialogPrepared(form, this);
            // History and participant views are refreshed after the dialog closes, whether or not
            // anything was saved.
            RefreshHistory(); RefreshParticipantViews();
        }

        private void ShowProgramHistory()
        {
            // Only shows the history dialog; nothing here depends on read-only mode.
            using (W3ProgramHistoryForm form = new W3ProgramHistoryForm()) W400ThemeManager.ShowDialogPrepared(form, this);
        }

        private void ShowDataManagement()
        {
            // The dialog gets callbacks into this form, so backup, restore, demo data, reset and
            // uninstall all run on the main form's methods against dataDirectory.
            using (W3DataManagementForm form = new W3DataManagementForm(
                delegate { BackupData(); },
                delegate { RestoreData(); },
                delegate { CreateK2DemoData(); },
                delegate { DeleteK2DemoData(); },
                delegate { ResetAllData(); },
                delegate { StartUninstall(); },
                dataDirectory))
                W400ThemeManager.ShowDialogPrepared(form, this);
        }
    }
}
