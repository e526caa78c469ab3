/*
 * Shows a preview grid of incoming SMX exchange records, takes an explicit decision per record,
 * then maps each applied record to a local discipline profile and, for championship sessions, to
 * an external competition id. It can also ask whether external results count in the sender's
 * statistics. The preview method reads the shared data and disciplines collections and leaves its
 * results on the preview items (Apply, LocalDisciplineKey, ExternalCompetitionId). It returns
 * false when a dialog is cancelled. The file also writes a verified return package to disk and
 * changes a member's external-statistics flag with a backup and rollback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;




namespace ZenneRia
{
public partial class MainForm : Form
{
    /// <summary>
    /// Returns true only when every dialog is confirmed; a cancel returns false, and ownership or
    /// mapping failures throw InvalidDataException. externalStatisticsChoice stays null unless an
    /// applied championship record exists and the member has no stored preference.
    /// </summary>
    private bool W1101ConfirmExchangePreview(SmxJsonNode package, List<W1101ExchangePreview> items, out bool? externalStatisticsChoice)
    {
        externalStatisticsChoice = null;
        var sender = package.Get("Sender");
        var senderId = SmxString(sender, "Id");
        var senderCode = SmxString(sender, "UserCode");
        var senderExternal = SmxString(sender, "ExternalId");
        // The sender is resolved by Id first, then by UserCode, then by ExternalId, all
        // case-insensitive; each later lookup runs only while no member has been found.
        var resolvedMember = data.Members.FirstOrDefault(x => x != null && string.Equals(x.Id, senderId, StringComparison.OrdinalIgnoreCase));
        if (resolvedMember == null && !string.IsNullOrEmpty(senderCode)) resolvedMember = data.Members.FirstOrDefault(x => x != null && string.Equals(x.UserCode, senderCode, StringComparison.OrdinalIgnoreCase));
        if (resolvedMember == null && !string.IsNullOrEmpty(senderExternal)) resolvedMember = data.Members.FirstOrDefault(x => x != null && string.Equals(x.ExternalId, senderExternal, StringComparison.OrdinalIgnoreCase));
        // An existing record owned by a member other than the resolved sender aborts the whole
        // import before the dialog opens; if no sender was resolved, any owned existing record
        // aborts.
        if (items.Any(x => x.Existing != null && !string.IsNullOrEmpty(x.Existing.MemberId) && (resolvedMember == null || !string.Equals(x.Existing.MemberId, resolvedMember.Id, StringComparison.OrdinalIgnoreCase)))) throw new InvalidDataException("Eine Datensatzkennung gehört bereits zu einem anderen Schützen. Der Import wurde abgebrochen.");
        using (var dialog = new Form { Text = W500Localization.ProgramText("SMX-Importvorschau"), Size = new Size(1040, 650), MinimumSize = new Size(760, 470), StartPosition = FormStartPosition.CenterParent })
        {
            var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Tag = "NO_LOCALIZE" };
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", HeaderText = W1101Text.T("Record"), ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = W1101Text.T("Date"), ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = W1101Text.T("Type"), ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = W1101Text.T("Preview"), ReadOnly = true });
            var decision = new DataGridViewComboBoxColumn { Name = "Decision", HeaderText = W1101Text.T("Decision"), DisplayMember = "Value", ValueMember = "Key" };
            // These fixed keys are what the confirm handler compares against; only the displayed
            // values are localized.
            decision.DataSource = new[] { new KeyValuePair<string, string>("BM-Stand", W1101Text.T("MVersion")), new KeyValuePair<string, string>("BW-Stand", W1101Text.T("WVersion")), new KeyValuePair<string, string>("Überspringen", W1101Text.T("Skip")) };
            grid.Columns.Add(decision);
            foreach (var item in items)
            {
                // Conflicts start with no decision so the user must pick one; other rows are
                // preselected from item.Apply.
                var rowIndex = grid.Rows.Add(SmxString(item.Incoming, "Id"), SmxString(item.Incoming, "Date"), SmxMobileTypeText(SmxString(item.Incoming, "Type")), W500Localization.ProgramText(item.Status), item.Conflict ? null : item.Apply ? "BM-Stand" : "Überspringen");
                grid.Rows[rowIndex].Tag = item;
                grid.Rows[rowIndex].Cells["Status"].ToolTipText = W500Localization.ProgramText(item.Reason ?? "");
                if (item.Conflict) grid.Rows[rowIndex].DefaultCellStyle.BackColor = Color.MistyRose;
            }
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = W500Localization.ProgramText("Abbrechen"), DialogResult = DialogResult.Cancel, AutoSize = true };
            var confirm = new Button { Text = W500Localization.ProgramText("Vorschau bestätigen"), AutoSize = true };
            confirm.Click += (a, b) =>
            {
                // EndEdit commits a combo box still in edit mode so its value is read below.
                grid.EndEdit();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    var value = Convert.ToString(row.Cells["Decision"].Value, CultureInfo.InvariantCulture);
                    // One undecided row stops the loop and keeps the dialog open; rows already
                    // visited have had Apply updated, but the dialog does not close.
                    if (value != "BM-Stand" && value != "BW-Stand" && value != "Überspringen") { W500Localization.ShowMessage("Bitte jeden Konflikt ausdrücklich entscheiden: BM-Stand, BW-Stand oder Überspringen."); return; }
                    var item = (W1101ExchangePreview)row.Tag;
                    // Only the BM choice applies, and never for unchanged statuses; BW and skip
                    // both leave Apply false, which keeps the existing record.
                    item.Apply = value == "BM-Stand" && item.Status != "unverändert" && item.Status != "unverändert/älter";
                }
                dialog.DialogResult = DialogResult.OK;
            };
            buttons.Controls.Add(cancel); buttons.Controls.Add(confirm);
            var note = new Label { Dock = DockStyle.Top, Height = 72, Padding = new Padding(12), Text = W500Localization.ProgramText("Neu, geändert, unverändert, zurückgezogen/gelöscht und Konflikte werden einzeln angezeigt. BM-Stand übernimmt den eingehenden Datensatz; BW-Stand erhält den vorhandenen. Eine Sicherung erfolgt vor jeder Übernahme."), AutoEllipsis = false };
            dialog.Controls.Add(grid); dialog.Controls.Add(note); dialog.Controls.Add(buttons); dialog.CancelButton = cancel;
            // A cancel returns false before any mapping below runs.
            if (W400ThemeManager.ShowDialogPrepared(dialog, this) != DialogResult.OK) return false;
        }
        var shooter = SmxString(package.Get("Sender"), "Id");
        // Maps a fingerprint (disciplineId plus semantic rule checksum) to a local discipline key
        // learned from earlier sessions; an empty value marks a fingerprint seen with different
        // keys and forces a prompt.
        var decisions = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var prior in data.MobileSessions.Where(x => x != null && !string.IsNullOrWhiteSpace(x.LocalDisciplineKey) && !string.IsNullOrWhiteSpace(x.SessionSnapshotJson)))
        {
            try
            {
                var priorSnapshot = SmxJsonParser.Parse(prior.SessionSnapshotJson);
                // A prior session counts only when its discipline still exists, its bow mapping
                // still matches and its stored rule checksum equals the hash of the canonical rule
                // snapshot.
                if (!disciplines.ContainsKey(prior.LocalDisciplineKey) || !W1101BowMappingMatches(priorSnapshot, disciplines[prior.LocalDisciplineKey]) || W1101Exchange.Hash(W1101Exchange.Canonical(priorSnapshot.Get("ruleSnapshot"))) != prior.ConfirmedRuleChecksum) continue;
                var fingerprint = SmxString(priorSnapshot, "disciplineId") + ":" + W1101Exchange.SemanticRuleChecksum(priorSnapshot);
                string oldDecision;
                // Example: if sessions A and B share fingerprint "d1:x" and A used key K1 while B
                // used K2, the entry becomes empty; if both used K1, it stays K1.
                if (decisions.TryGetValue(fingerprint, out oldDecision) && oldDecision != prior.LocalDisciplineKey) decisions[fingerprint] = "";
                else if (!decisions.ContainsKey(fingerprint)) decisions[fingerprint] = prior.LocalDisciplineKey;
            }
            catch (InvalidDataException) { continue; }
        }
        var externalEvents = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in items.Where(x => x.Apply))
        {
            // The package check gives the same result for every item, so for a package that is not
            // extended no item is mapped.
            if (!W1101Exchange.IsExtended(package)) continue;
            var snapshot = item.Incoming.Get("SessionSnapshot");
            // A preassigned key that no longer exists or no longer matches is cleared so it is
            // mapped again.
            if (!string.IsNullOrEmpty(item.LocalDisciplineKey) && (!disciplines.ContainsKey(item.LocalDisciplineKey) || !W1101BowMappingMatches(snapshot, disciplines[item.LocalDisciplineKey]))) item.LocalDisciplineKey = "";
            var fingerprint = SmxString(snapshot, "disciplineId") + ":" + W1101Exchange.SemanticRuleChecksum(snapshot);
            if (string.IsNullOrWhiteSpace(item.LocalDisciplineKey))
            {
                string remembered;
                // The prompt appears only when no unambiguous remembered key exists; the answer is
                // stored so later items with the same fingerprint reuse it.
                if (!decisions.TryGetValue(fingerprint, out remembered) || string.IsNullOrWhiteSpace(remembered))
                {
                    remembered = W1101ConfirmDisciplineMapping(snapshot);
                    // An empty result means the mapping dialog was cancelled.
                    if (string.IsNullOrEmpty(remembered)) return false;
                    decisions[fingerprint] = remembered;
                }
            }
            // Whenever the key was blank, the branch above has already put a non-empty key into
            // decisions.
            if (string.IsNullOrWhiteSpace(item.LocalDisciplineKey)) item.LocalDisciplineKey = decisions[fingerprint];
            if (SmxString(snapshot, "type") == "meisterschaft")
            {
                // Events are keyed by trimmed, upper-cased name, date, location and organizer.
                var key = W1101ExternalEventKey(SmxString(snapshot,"eventName"), SmxString(snapshot,"date"), SmxString(snapshot,"eventLocation"), SmxString(snapshot,"eventOrganizer"));
                string mapped;
                if (!externalEvents.TryGetValue(key, out mapped))
                {
                    // Only the first existing championship with the same key and an external id is
                    // offered for merging: Yes reuses its id, No creates a new one, Cancel aborts.
                    var existingEvent = data.MobileSessions.FirstOrDefault(x => x!=null && x.Type=="meisterschaft" && !string.IsNullOrEmpty(x.ExternalCompetitionId) && W1101ExternalEventKey(x.EventName,x.Date,x.EventLocation,x.EventOrganizer)==key);
                    if (existingEvent!=null) { var answer= W500Localization.ShowMessage(W1101Text.F("MergeEventPrompt", existingEvent.EventName,existingEvent.Date,existingEvent.EventLocation,existingEvent.EventOrganizer),W1101Text.T("Route.external"),MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2); if(answer==DialogResult.Cancel) return false; mapped=answer==DialogResult.Yes?existingEvent.ExternalCompetitionId:Guid.NewGuid().ToString("N"); }
                    else mapped=Guid.NewGuid().ToString("N");
                    // Caching the choice means each distinct event is asked about at most once per
                    // import.
                    externalEvents[key]=mapped;
                }
                // An existing record keeps its own external competition id in place of the mapped
                // one.
                item.ExternalCompetitionId=item.Existing!=null&&!string.IsNullOrEmpty(item.Existing.ExternalCompetitionId)?item.Existing.ExternalCompetitionId:mapped;
            }
        }
        if (items.Any(x => x.Apply && SmxString(x.Incoming.Get("SessionSnapshot"), "type") == "meisterschaft"))
        {
            var userCode = SmxString(package.Get("Sender"), "UserCode");
            // The member is matched by the sender Id or a non-empty UserCode, compared
            // case-sensitively here.
            var member = data.Members.FirstOrDefault(x => x.Id == shooter || (!string.IsNullOrEmpty(userCode) && x.UserCode == userCode));
            // The question is asked only when no member is found or the member has no stored
            // preference.
            if (member==null || !member.ExternalResultsInOverallStatistics.HasValue)
            {
                var answer = W500Localization.ShowMessage(
                    "Sollen die externen Wettkampfergebnisse dieses Schützen in seine vollständige Leistungsstatistik einbezogen werden?\n\nJa: einbeziehen.\nNein: getrennt anzeigen.\nDie Auswahl bleibt im Bereich Wettkämpfe außerhalb änderbar.",
                    "Persönliche Leistungsstatistik", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (answer== DialogResult.Cancel)
                {
                    return false;
                }
                externalStatisticsChoice= answer==DialogResult.Yes;
            }
        }
        return true;
    }
    /// <summary>
    /// Example: (" Cup ", "x", null, "Club") gives "CUP|X||CLUB".
    /// </summary>
    private static string W1101ExternalEventKey(string name,string date,string location,string organizer)
    { return string.Join("|", new[] { name, date, location, organizer }.Select(x=>(x??"").Trim().ToUpperInvariant()).ToArray()); }

    /// <summary>
    /// A profile matches only if it is non-null, selectable, available on the competition date and
    /// equal to the competition in federation, weapon type, code, bow rule key, version and
    /// valid-from, series count, shots per series, maximum per shot and distance.
    /// </summary>
    private static bool W1101BowMappingMatches(SmxJsonNode snapshot, DisciplineProfile profile)
    {
        var competition = W1101Exchange.BowCompetitionForSnapshot(snapshot);
        return profile!=null && profile.Selectable && BW0300ProfileAvailable(profile,competition.Date)
            && profile.Federation==competition.Federation && profile.WeaponType==competition.WeaponType
            &&profile.Code==competition.DisciplineCode&&profile.BowRuleKey==competition.BowRuleKey&&profile.BowRuleVersion==competition.BowRuleVersion&&profile.BowValidFrom==competition.BowValidFrom&&profile.SeriesCount==competition.SeriesCount&&profile.ShotsPerSeries==competition.ShotsPerSeries&&profile.MaxPerShot==competition.MaxPerShot&&profile.Distance==competition.Distance;
    }
    /// <summary>
    /// Returns the chosen discipline key, or an empty string when cancelled; if no catalog profile
    /// matches, it throws InvalidDataException before the dialog is shown.
    /// </summary>
    private string W1101ConfirmDisciplineMapping(SmxJsonNode snapshot)
    {
        using (var dialog = new Form { Text = W500Localization.ProgramText("Disziplin ausdrücklich zuordnen"), Size = new Size(820, 470), MinimumSize = new Size(640, 400), StartPosition = FormStartPosition.CenterParent })
        {
            TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,Tag="NO_LOCALIZE" };
            text.Text = "BM: " + SmxString(snapshot, "disciplineCodeSnapshot") + " – " + SmxString(snapshot, "disciplineNameSnapshot") + "\r\n" + W1101Exchange.Canonical(snapshot.Get("ruleSnapshot")) + "\r\n\r\n" + W1101Text.T("MapHint");
            var catalog = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Value", ValueMember = "Key", Height = 36 };
            var matches = disciplines.Where(x => W1101BowMappingMatches(snapshot, x.Value)).OrderBy(x => x.Value.Federation).ThenBy(x => x.Value.Code).Select(x => new KeyValuePair<string, string>(x.Key, x.Value.Federation + " · " + x.Value.SelectionText)).ToList();
            if (matches.Count == 0) throw new InvalidDataException("Kein passendes freigegebenes BW-Katalogprofil gefunden. Keine automatische Umdeutung; Disziplin fachlich klären.");
            // SelectedIndex -1 forces an explicit choice; confirm does nothing until an entry is
            // selected.
            catalog.DataSource = matches; catalog.SelectedIndex = -1;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = W500Localization.ProgramText("Abbrechen"), AutoSize = true, DialogResult = DialogResult.Cancel };
            var confirm = new Button { Text = W500Localization.ProgramText("Zuordnung bestätigen"), AutoSize = true };
            confirm.Click += (a,b) => { if(catalog.SelectedIndex>=0) dialog.DialogResult=DialogResult.OK; };
            buttons.Controls.Add(cancel);buttons.Controls.Add(confirm);
            dialog.Controls.Add(text);dialog.Controls.Add(catalog);dialog.Controls.Add(buttons);dialog.CancelButton=cancel;
            if (W400ThemeManager.ShowDialogPrepared(dialog,this)!=DialogResult.OK) return "";
            var selected = (KeyValuePair<string, string>)catalog.SelectedItem;
            return selected.Key;
        }
    }

    /// <summary>
    /// Builds a return package from the selection, asks for confirmation, then writes it through a
    /// temporary file that is read back and checksum-checked before it replaces the target. Any
    /// exception is shown as an error message.
    /// </summary>
    private void W1101ExportMobileSelection(IEnumerable<MobileSessionRecord> selection)
    {
        try
        {
            var list = selection == null ? new List<MobileSessionRecord>() : selection.ToList();
            var package = W1101Exchange.CreateReturn(list, Guid.NewGuid().ToString("N"), DateTime.UtcNow);
            // The prompt takes the sender name and shooter id from the first record.
            if (W500Localization.ShowMessage(W1101Text.F("ReturnPrompt", list.Count, list[0].SenderName, list[0].ExchangeShooterId), W1101Text.T("ReturnPackage"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            using (var save = new SaveFileDialog { Filter = "SMX (*.smx)|*.smx", FileName = "BW-BM-Rueckpaket-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".smx", OverwritePrompt = true })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                // A unique temporary name next to the target keeps a failed write from touching an
                // existing file.
                var temp = save.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // The encoding writes no byte order mark and makes the read-back throw on
                    // invalid bytes.
                    File.WriteAllText(temp, package.ToCompactJson(false), new UTF8Encoding(false, true));
                    var verify = SmxJsonParser.Parse(File.ReadAllText(temp, new UTF8Encoding(false, true)));
                    // The stored Checksum must equal the hash of the re-parsed package's compact
                    // JSON with the true flag; a mismatch throws, and the finally block deletes
                    // the temporary file.
                    if (W1101Exchange.Hash(verify.ToCompactJson(true)) != SmxString(verify, "Checksum")) throw new IOException("Prüfsumme der geschriebenen Datei stimmt nicht.");
                    // File.Replace needs an existing destination, so File.Move is used when there
                    // is none.
                    if (File.Exists(save.FileName)) File.Replace(temp, save.FileName, null); else File.Move(temp, save.FileName);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                W500Localization.ShowMessage("Das persönliche SMX-Rückpaket wurde mit SHA-256-Prüfsumme gespeichert. Die gemeinsame BM/BW-Praxisfreigabe bleibt erforderlich.");
            }
        }
        catch (Exception error) { W500Localization.ShowMessage(error.Message, "SMX-Rückpaket", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Changes a member's external-statistics flag after a backup; does nothing in read-only or
    /// client mode or for a null member.
    /// </summary>
    private void W1101SetExternalStatistics(MemberRecord member,bool include)
    {
        if (readOnlyMode) { ShowExpiredNotice(); return; }
        if (W6100MultiUser.ClientModeSelected || member == null) return;
        AppData snapshot=null;
        try
        {
            // The backup and the data clone are made before the change, so a failed save can be
            // rolled back from snapshot.
            var backup=CreateW1703ImportSafetyBackup(); snapshot=CloneW1800AppData(data);
            member.ExternalResultsInOverallStatistics=include;
            data.ImportLogs.Add(new ImportLogRecord { SourceSystem="BW", ImportType="Externe Leistungsstatistik", Details="Schütze="+member.Id+"; Einbeziehen="+include+"; Sicherung="+backup });
            // A failure here or in an earlier step is reported together with the rollback result.
            SaveData();
        }
        catch(Exception error) { W500Localization.ShowMessage(error.Message + W1101RecoverExchange(snapshot, error, "Externe Leistungsstatistik")); }
    }

    /// <summary>
    /// Rolls back to snapshot and returns text to append to the error message; a null snapshot
    /// means the failure happened before the caller changed anything, so an empty string is
    /// returned.
    /// </summary>
    private string W1101RecoverExchange(AppData snapshot, Exception error, string operation)
    {
        if (snapshot == null) return "";
        // If the rollback itself throws, further writes are blocked and the reason is kept in
        // dataLoadFailure.
        try { return RecoverFailedDataMutation(snapshot, error, operation); }
        catch (Exception recoveryError) { dataWriteBlocked = true; dataLoadFailure = operation + ": " + recoveryError.Message; return "\n\nW wurde schreibgesperrt, weil die Rücksetzung nicht sicher abgeschlossen werden konnte. " + recoveryError.Message; }
    }
}
}
