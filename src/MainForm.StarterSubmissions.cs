/*
 * Implements the starter-exchange workflow on the main form: choosing a stored invitation, writing
 * a submission file of selected active members for it, importing submission files into the
 * competition's start registrations, and importing catalog additions of disciplines and
 * organizations. Both imports run in the same order: load and validate the package, show a text
 * preview with a decision per record, ask for confirmation, create a safety backup, take an
 * in-memory snapshot of the shared data, apply the changes, then call SaveData. If applying or
 * saving throws, RecoverFailedDataMutation receives the snapshot and the error is rethrown, so the
 * outer handler reports the file as rejected. The exchange store in dataDirectory is reloaded
 * before each audit write rather than kept in memory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace ZenneRia
{
    public partial class MainForm
    {
        /// <summary>
        /// Shows a modal picker over the invitation packages in the exchange store and returns the
        /// chosen package. It returns null when there are none or when the dialog is not confirmed
        /// with OK.
        /// </summary>
        private W1800StarterPackage SelectW1800Invitation()
        {
            // Only packages typed "Invitation" are offered, newest CreatedAt first, so the
            // preselected index 0 is the most recent one. Null entries in the store are dropped
            // before sorting.
            List<W1800StarterPackage> choices = W1800Storage.LoadExchangeStore(dataDirectory).Invitations.Where(x => x != null && x.PackageType == "Invitation").OrderByDescending(x => x.CreatedAt).ToList();
            if (choices.Count == 0) { W500Localization.ShowMessage("Es wurde noch kein Einladungspaket eingelesen."); return null; }
            using (Form form = new Form())
            {
                form.Text = W1800Text.T("Einladung auswählen"); form.StartPosition = FormStartPosition.CenterParent; form.ClientSize = new Size(780, 190); form.FormBorderStyle = FormBorderStyle.FixedDialog;
                ComboBox box = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Height = 34 };
                // Each package is wrapped in W1800PackageChoice for display in the combo box. The
                // wrapper's Package property is read back after the dialog closes.
                foreach (W1800StarterPackage item in choices) box.Items.Add(new W1800PackageChoice(item)); box.SelectedIndex = 0;
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft };
                // The DialogResult values on the buttons close the dialog and supply the result
                // that is compared with OK below.
                Button ok = MakeButton(W1800Text.T("Übernehmen"), null, true); Button cancel = MakeButton(W1800Text.T("Abbrechen"), null, false); ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel; buttons.Controls.Add(cancel); buttons.Controls.Add(ok); form.Controls.Add(box); form.Controls.Add(buttons); form.AcceptButton = ok; form.CancelButton = cancel;
                if (W400ThemeManager.ShowDialogPrepared(form, this) == DialogResult.OK) return (box.SelectedItem as W1800PackageChoice)?.Package;
            }
            return null;
        }
        /// <summary>
        /// Lets the user tick active members for the chosen invitation and pick a discipline, class
        /// and start for each. It writes the result as a submission package file and records an
        /// audit entry in the exchange store.
        /// </summary>
        private void CreateW1800SubmissionPackage()
        {
            W1800StarterPackage invitation = SelectW1800Invitation(); if (invitation == null) return;
            // A DateTime.MinValue deadline means none is set. Otherwise the warning appears only
            // once today is strictly after the deadline's date, and any answer but Yes aborts; No
            // is the default button.
            if (invitation.Deadline != DateTime.MinValue && DateTime.Today > invitation.Deadline.Date && W500Localization.ShowMessage("Die Meldefrist ist abgelaufen. Trotzdem eine Meldung erstellen?", "Meldefrist", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Inactive and demo members are never offered. Sorting by last name, then first name,
            // fixes the row order of the grid.
            List<MemberRecord> members = data.Members.Where(x => x != null && x.Active && !x.IsDemo).OrderBy(x => x.LastName).ThenBy(x => x.FirstName).ToList();
            if (members.Count == 0) { W500Localization.ShowMessage("Es sind keine aktiven Mitglieder vorhanden."); return; }
            using (Form form = new Form())
            {
                form.Text = W1800Text.T("Schützen melden") + " - " + invitation.CompetitionName; form.StartPosition = FormStartPosition.CenterParent; form.Size = new Size(1180, 760); form.MinimumSize = new Size(900, 600);
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
                DataGridViewCheckBoxColumn pick = new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = W1800Text.T("Melden"), FillWeight = 45 }; grid.Columns.Add(pick);
                grid.Columns.Add("Name", W1800Text.T("Schütze")); grid.Columns.Add("Club", W1800Text.T("Verein"));
                DataGridViewComboBoxColumn disciplines = new DataGridViewComboBoxColumn { Name = "Discipline", HeaderText = W1800Text.T("Disziplin"), FlatStyle = FlatStyle.Flat };
                // The three combo box columns accept only the values listed by the invitation, so
                // the entries written later stay within its allowed disciplines, classes and
                // starts.
                foreach (string item in invitation.AllowedDisciplines) disciplines.Items.Add(item); grid.Columns.Add(disciplines);
                DataGridViewComboBoxColumn classes = new DataGridViewComboBoxColumn { Name = "Class", HeaderText = W1800Text.T("Klasse"), FlatStyle = FlatStyle.Flat };
                foreach (string item in invitation.AllowedClasses) classes.Items.Add(item); grid.Columns.Add(classes);
                DataGridViewComboBoxColumn starts = new DataGridViewComboBoxColumn { Name = "Start", HeaderText = W1800Text.T("Start"), FlatStyle = FlatStyle.Flat };
                foreach (string item in invitation.AllowedStarts) starts.Items.Add(item); grid.Columns.Add(starts);
                grid.Columns.Add("Team", W1800Text.T("")); grid.Columns.Add("Status", W1800Text.T("Meldestatus"));
                foreach (MemberRecord member in members)
                {
                    // Cell values follow the order in which the columns were added. Each row
                    // starts unticked, with the first allowed value of each list (or an empty
                    // string when the invitation lists none) and status "neu".
                    int rowIndex = grid.Rows.Add(false, member.FullName, member.Club, invitation.AllowedDisciplines.FirstOrDefault() ?? "", invitation.AllowedClasses.FirstOrDefault() ?? "", invitation.AllowedStarts.FirstOrDefault() ?? "", "", "neu");
                    // The member record is kept in the row's Tag, so the OK handler can recover
                    // the member's IDs without matching by displayed name.
                    grid.Rows[rowIndex].Tag = member;
                }
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft };
                // The OK handler does the work itself and closes the form only after a successful
                // save. An empty selection or a cancelled save dialog leaves the grid open for
                // another attempt.
                Button ok = MakeButton(W1800Text.T("Meldedatei erstellen"), null, true); Button cancel = MakeButton(W1800Text.T("Abbrechen"), null, false); cancel.Click += delegate { form.Close(); }; ok.Click += delegate
                {
                    List<W1800StarterEntry> entries = new List<W1800StarterEntry>();
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        // Checkbox cells hold null until they are touched, so the pattern match
                        // treats both null and false as not selected.
                        if (!(row.Cells["Selected"].Value is bool selected && selected)) continue;
                        MemberRecord member = row.Tag as MemberRecord;
                        // Each entry gets a fresh record id. The import side prefixes it with
                        // "wsx-" to key its start registration, so exporting the same choice again
                        // produces new registrations on import rather than updates. Cell values go
                        // through AsText, and the team cell holds whatever the user typed.
                        entries.Add(new W1800StarterEntry { RecordId = Guid.NewGuid().ToString("N"), MemberId = member?.Id ?? "", ExternalMemberId = member?.ExternalId ?? "", FirstName = member?.FirstName ?? "", LastName = member?.LastName ?? "", Member
 = member == null ? "" : member.FullName, ClubName = AsText(row.Cells["Club"].Value), Discipline = AsText(row.Cells["Discipline"].Value), ClassName = AsText(row.Cells["Class"].Value), StartLabel = AsText(row.Cells["Start"].Value), Team = AsText(row.Cells["Team"].Value), Status = "neu" });
                    }
                    if (entries.Count == 0) { W500Localization.ShowMessage("Es wurde kein Schütze gemeldet."); return; }
                    // The suggested file name is built from the competition name through
                    // SanitizeW1800FileName.
                    using (SaveFileDialog save = new SaveFileDialog { Filter = "MILELOR-Starteraustausch (*.wsx)|*.wsx", FileName = "Startermeldung-" + SanitizeW1800FileName(invitation.CompetitionName) + ".wsx" })
                    {
                        if (save.ShowDialog(this) != DialogResult.OK) return;
                        // The submission copies the invitation's competition and club fields and
                        // links back to it through ParentPackageId. The package file is written
                        // before the store is reloaded for the audit entry, so if saving the file
                        // throws, no audit record is written. The audit's NewRecords is the number
                        // of ticked rows.
                        W1800ExchangeStoreData store = W1800Storage.LoadExchangeStore(dataDirectory); var submission = new W1800StarterPackage { PackageType = "Submission", ParentPackageId = invitation.PackageId, CompetitionId = invitation.CompetitionId, CompetitionName = invitation.CompetitionName, CompetitionFrom = invitation.CompetitionFrom, CompetitionTo = invitation.CompetitionTo, Location = invitation.Location, Organizer = invitation.Organizer, SenderName = invitation.Organizer, ClubId = invitation.ClubId, ClubName = invitation.ClubName, GuestClubId = invitation.GuestClubId, GuestClubName = invitation.GuestClubName, Federation = invitation.Federation, Discipline = invitation.Discipline, ClassName = invitation.ClassName, Entries = entries }; W1800Storage.SaveStarterPackage(save.FileName, submission); store.Audit.Add(new W1800ExchangeAuditRecord { Action = "Startermeldung erstellt", PackageId = submission.PackageId, CompetitionId = submission.CompetitionId, ClubName = submission.GuestClubName, NewRecords = entries.Count, Details = invitation.PackageId }); W1800Storage.SaveExchangeStore(dataDirectory, store); W500Localization.ShowMessage("Die Startermeldung wurde erstellt:\n" + save.FileName, "Startermeldung erstellt", MessageBoxButtons.OK, MessageBoxIcon.Information); form.Close();
                    }
                }; buttons.Controls.Add(cancel); buttons.Controls.Add(ok); form.Controls.Add(grid); form.Controls.Add(buttons); W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
        /// <summary>
        /// Imports one or more submission files into the start registrations and finishes by
        /// showing totals across all files. Each file is handled on its own, with its own preview,
        /// confirmation, backup, snapshot and audit entry.
        /// </summary>
        private void ImportW1800SubmissionPackages()
        {
            using (OpenFileDialog open = new OpenFileDialog { Filter = "MILELOR-Starteraustausch (*.wsx)|*.wsx", Multiselect = true, Title = W1800Text.T("Starterliste einlesen") })
            {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                // These totals add up over all chosen files. skipped counts ignored entries, every
                // entry of a package the user declined, and each rejected file as one.
                int newRecords = 0; int updated = 0; int removed = 0; int skipped = 0;
                foreach (string file in open.FileNames)
                {
                    try
                    {
                        W1800StarterPackage package = W1800Storage.LoadStarterPackage(file);
                        // Any validation error thrown here lands in the per-file catch. That catch
                        // audits the file as rejected and moves on to the next file.
                        if (package.PackageType != "Submission") throw new InvalidDataException("Die Datei ist keine Startermeldung.");
                        // The package must name a competition already present in data, so entries
                        // are never imported into an unknown competition.
                        CompetitionRecord competition = data.Competitions.FirstOrDefault(x => x != null && x.Id == package.CompetitionId);
                        if (competition == null) throw new InvalidDataException("Die Wettkampfkennung ist in diesem MILELOR-Datenbestand unbekannt.");
                        StringBuilder preview = new StringBuilder(); int pending = 0, changed = 0, cancelled = 0, ignored = 0;
                        foreach (W1800StarterEntry entry in package.Entries)
                        {
                            // This key must match the one built in ApplyW1800StarterEntry,
                            // otherwise the preview's decision and the applied change would
                            // differ.
                            string recordId = "wsx-" + entry.RecordId;
                            StartRegistration existing = data.StartRegistrations.FirstOrDefault(x => x != null && x.Id == recordId);
                            string decision;
                            // The branch order mirrors ApplyW1800StarterEntry: revision first,
                            // then withdrawal, then new or change. Example: with an existing
                            // registration at revision 2, an entry at revision 2 is skipped, while
                            // one at revision 3 becomes a change, or a removal if its status is
                            // "abgemeldet".
                            if (existing != null && existing.Revision >= entry.Revision) { decision = W500Localization.ProgramText("ÜBERSPRINGEN - gleiche/ältere Revision"); ignored++; }
                            else if (entry.Status == "abgemeldet") { decision = existing == null ? W500Localization.ProgramText("ÜBERSPRINGEN - keine vorhandene Meldung") : W500Localization.ProgramText("ABMELDEN"); if (existing == null) ignored++; else cancelled++; }
                            else if (existing == null) { decision = W500Localization.ProgramText("NEU"); pending++; }
                            else { decision = W500Localization.ProgramText("ÄNDERN"); changed++; }
                            // Member matching uses the same rule as the apply step: the same
                            // member id, or the same non-blank external id. The note also appears
                            // on entries that will be skipped.
                            if (!data.Members.Any(x => x != null && (x.Id == entry.MemberId || (!string.IsNullOrWhiteSpace(entry.ExternalMemberId) && x.ExternalId == entry.ExternalMemberId)))) decision += " | " + W500Localization.ProgramText("unbekannter Schütze - wird nach Bestätigung angelegt");
                            // Conflict notes only inform the user, and an entry outside the
                            // package's allowed lists is still applied. An empty list turns that
                            // check off.
                            if (package.AllowedDisciplines.Count > 0 && !package.AllowedDisciplines.Contains(entry.Discipline)) decision += " | " + W500Localization.ProgramText("KONFLIKT Disziplin");
                            if (package.AllowedClasses.Count > 0 && !package.AllowedClasses.Contains(entry.ClassName)) decision += " | " + W500Localization.ProgramText("KONFLIKT Klasse");
                            if (package.AllowedStarts.Count > 0 && !package.AllowedStarts.Contains(entry.StartLabel)) decision += " | " + W500Localization.ProgramText("KONFLIKT Start");
                            preview.AppendLine(entry.FirstName + " " + entry.LastName + " | " + entry.Discipline + " | " + entry.ClassName + " | " + entry.StartLabel + " | " + decision);
                        }
                        ShowTextPreview(W500Localization.ProgramText("Importvorschau") + " - " + package.CompetitionName, W500Localization.ProgramText("Datei: ") + file + "\r\n" + W500Localization.ProgramText("Wettkampfkennung: ") + package.CompetitionId + "\r\n" + W500Localization.ProgramText("Vereinskennung: ") + package.GuestClubId + "\r\n" + W500Localization.ProgramText("Revision: ") + package.Revision + "\r\n\r\n" + preview);
                        // Declining counts every entry of the package as skipped and moves on to
                        // the next file without touching data or the exchange store.
                        if (W500Localization.ShowMessage("Die Startermeldung enthält:\nNeu: " + pending + "\nGeändert: " + changed + "\nAbgemeldet: " + cancelled + "\nÜbersprungen: " + ignored + "\n\nJetzt mit Sicherung und Transaktion übernehmen?", "Import bestätigen", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { skipped += package.Entries.Count; continue; }
                        // The backup is taken before the in-memory snapshot and before any change.
                        // Its returned reference is stored in the audit details below.
                        string safety = CreateW1703ImportSafetyBackup();
                        // RecoverFailedDataMutation restores from this deep copy if any entry, the
                        // follow-up update or SaveData throws.
                        AppData rollbackSnapshot = CloneW1800AppData(data);
                        try
                        {
                            foreach (W1800StarterEntry entry in package.Entries) ApplyW1800StarterEntry(package, competition, entry);
                            UpdateW2007FromSubmission(package);
                            SaveData();
                        }
                        catch (Exception ex)
                        {
                            string rollbackStatus = RecoverFailedDataMutation(rollbackSnapshot, ex, "Starterimport");
                            // The original exception is kept as the inner exception, and the
                            // recovery status is appended to the message. The outer catch then
                            // shows and audits that message.
                            throw new InvalidOperationException(ex.Message + rollbackStatus, ex);
                        }
                        // The package is recorded as a submission in the exchange store only after
                        // SaveData has succeeded, with the preview counts as its audit figures.
                        W1800ExchangeStoreData importedStore = W1800Storage.LoadExchangeStore(dataDirectory); importedStore.Submissions.Add(package); importedStore.Audit.Add(new W1800ExchangeAuditRecord { Action = "Startermeldung übernommen", PackageId = package.PackageId, ParentPackageId = package.ParentPackageId, CompetitionId = package.CompetitionId, ClubName = package.GuestClubName, Revision = package.Revision, NewRecords = pending, UpdatedRecords = changed, RemovedRecords = cancelled, SkippedRecords = ignored, SourceFile = file, Details = "Sicherung: " + safety }); W1800Storage.SaveExchangeStore(dataDirectory, importedStore);
                        newRecords += pending; updated += changed; removed += cancelled; skipped += ignored;
                    }
                    catch (Exception exception) { skipped++; W1800ExchangeStoreData rejected = W1800Storage.LoadExchangeStore(dataDirectory); rejected.Audit.Add(new W1800ExchangeAuditRecord { Action = "Startermeldung abgelehnt", SourceFile = file, SkippedRecords = 1, Details = exception.Message }); W1800Storage.SaveExchangeStore(dataDirectory, rejected); W500Localization.ShowMessage("Datei abgelehnt:\n" + file + "\n\n" + exception.Message, "Starterimport fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }
                W500Localization.ShowMessage("Starterlistenimport abgeschlossen.\nNeu: " + newRecords + "\nGeändert: " + updated + "\nAbgemeldet: " + removed + "\nÜbersprungen/abgelehnt: " + skipped, "Starterlistenimport", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Applies one submission entry to data. It skips stale revisions, removes withdrawn
        /// registrations, creates unknown members, then creates or updates the start registration
        /// keyed by "wsx-" plus the entry's record id.
        /// </summary>
        private void ApplyW1800StarterEntry(W1800StarterPackage package, CompetitionRecord competition, W1800StarterEntry entry)
        {
            // A blank record id would give every such entry the same key "wsx-", so it is
            // rejected. The exception aborts the whole package and triggers the rollback in the
            // caller.
            if (entry == null || string.IsNullOrWhiteSpace(entry.RecordId)) throw new InvalidDataException("Eine Startermeldung besitzt keine Datensatzkennung.");
            string recordId = "wsx-" + entry.RecordId;
            StartRegistration existing = data.StartRegistrations.FirstOrDefault(x => x != null && x.Id == recordId);
            // Revisions only move forward: an equal or lower revision never overwrites an existing
            // registration.
            if (existing != null && existing.Revision >= entry.Revision) return;
            // A withdrawal with no existing registration does nothing. Withdrawals never reach the
            // member lookup below.
            if (entry.Status == "abgemeldet") { if (existing != null) data.StartRegistrations.Remove(existing); return; }
            MemberRecord member = data.Members.FirstOrDefault(x => x != null && (x.Id == entry.MemberId || (!string.IsNullOrWhiteSpace(entry.ExternalMemberId) && x.ExternalId == entry.ExternalMemberId)));
            if (member == null)
            {
                // A new member keeps the sender's member id when one is given, otherwise it gets a
                // fresh GUID. Its revision is at least 1, so an entry revision of 0 becomes 1.
                member = new MemberRecord { Id = string.IsNullOrWhiteSpace(entry.MemberId) ? Guid.NewGuid().ToString("N") : entry.MemberId, ExternalId = entry.ExternalMemberId, FirstName = entry.FirstName, LastName = entry.LastName, Club = entry.ClubName, SourceSystem = "MILELOR-MILELOR", Revision = Math.Max(1, entry.Revision), RecordStatus = "aktiv" };
                // The member's club is passed to AddClub so it appears among the known clubs.
                data.Members.Add(member); AddClub(member.Club);
            }
            // An existing registration is updated in place, so every field listed here is
            // overwritten from the entry. ClassName goes to Execution and StartLabel to Sight,
            // while the competition name and date come from local data, not the package.
            StartRegistration registration = existing ?? new StartRegistration(); registration.Id = recordId; registration.MemberId = member.Id; registration.CompetitionId = competition.Id; registration.CompetitionName = competition.Name; registration.CompetitionDate = competition.Date; registration.GuestClub = entry.ClubName; registration.DisciplineCode = entry.Discipline; registration.Execution = entry.ClassName; registration.Sight = entry.StartLabel; registration.Team = entry.Team; registration.Note = "MILELOR-MILELOR Starteraustausch | Paket " + package.PackageId + " | Status " + entry.Status; registration.ImportedAt = DateTime.Now;
            registration.OrganizationIdSnapshot = entry.ClubId; registration.OrganizationNameSnapshot = entry.ClubName; registration.MemberNumberSnapshot = member.MemberNumber; registration.ModifiedAt = DateTime.Now; registration.Revision = Math.Max(1, entry.Revision); registration.SourceSystem = "MILELOR-MILELOR"; registration.RecordStatus = "aktiv";
            // Only new registrations are added, since an existing one is already in the list.
            if (existing == null) data.StartRegistrations.Add(registration);
        }
        /// <summary>
        /// Makes a deep copy by serializing to XML in memory and reading it back, so the copy
        /// shares no objects with source. Only state that XmlSerializer writes, meaning public
        /// read/write members, survives the round trip.
        /// </summary>
        private AppData CloneW1800AppData(AppData source)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(AppData));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.Serialize(stream, source);
                // Rewinding is needed because Deserialize reads from the current position, which
                // is at the end after writing.
                stream.Position = 0;
                return (AppData)serializer.Deserialize(stream);
            }
        }
        /// <summary>
        /// Imports discipline and organization additions from a catalog file, adding only entries
        /// not already present and never altering existing records. The import is refused while
        /// readOnlyMode is set.
        /// </summary>
        private void ImportW1800CatalogContribution()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            using (OpenFileDialog open = new OpenFileDialog { Filter = "MILELOR/BM-Katalogergänzung (*.wcat)|*.wcat|XML-Dateien (*.xml)|*.xml" })
            {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    W1800CatalogPackage package = W1800Storage.LoadCatalogPackage(open.FileName);
                    int newDisciplines = 0, duplicateDisciplines = 0, newOrganizations = 0, duplicateOrganizations = 0;
                    StringBuilder preview = new StringBuilder(); preview.AppendLine(W500Localization.ProgramText("KATALOGERGÄNZUNG - PRÜFVORSCHAU")); preview.AppendLine(W500Localization.ProgramText("Absender: ") + package.SenderName); preview.AppendLine(W500Localization.ProgramText("Paket: ") + package.PackageId); preview.AppendLine();
                    foreach (W1800CatalogDiscipline item in package.Disciplines)
                    {
                        // A discipline counts as a duplicate only when both code and name match,
                        // ignoring case under the current culture. The same code with a different
                        // name is treated as new.
                        bool duplicate = data.CustomDisciplines.Any(x => x != null && string.Equals(x.Code, item.Code, StringComparison.CurrentCultureIgnoreCase) && string.Equals(x.Name, item.Name, StringComparison.CurrentCultureIgnoreCase)); if (duplicate) duplicateDisciplines++; else newDisciplines++;
                        preview.AppendLine((duplicate ? W500Localization.ProgramText("DUBLETTE") : W500Localization.ProgramText("NEU")) + " " + W500Localization.ProgramText("Disziplin: ") + item.Federation + " " + item.Code + " - " + W500Localization.ProfileNameText(item.Name) + " | " + W500Localization.RuleStatusText(item.RuleVersion));
                    }
                    foreach (W1800CatalogOrganization item in package.Organizations)
                    {
                        // An organization is a duplicate if its non-blank code matches ignoring
                        // case, or if its name matches. A blank code leaves only the name
                        // comparison.
                        bool duplicate = data.Organizations.Any(x => x != null && ((!string.IsNullOrWhiteSpace(item.OrganizationCode) && string.Equals(x.OrganizationCode, item.OrganizationCode, StringComparison.OrdinalIgnoreCase)) || string.Equals(x.Name, item.Name, StringComparison.CurrentCultureIgnoreCase))); if (duplicate) duplicateOrganizations++; else newOrganizations++;
                        preview.AppendLine((duplicate ? W500Localization.ProgramText("DUBLETTE") : W500Localization.ProgramText("NEU")) + " " + W500Localization.ProgramText("Organisation: ") + item.OrganizationCode + " - " + item.Name + " | " + item.Federation);
                    }
                    ShowTextPreview(W500Localization.ProgramText("Katalogergänzung"), preview.ToString());
                    // The counts shown here come from comparing against data before any change.
                    if (W500Localization.ShowMessage("Neue Disziplinen: " + newDisciplines + "\nDubletten Disziplinen: " + duplicateDisciplines + "\nNeue Organisationen: " + newOrganizations + "\nDubletten Organisationen: " + duplicateOrganizations + "\n\nNur neue, geprüfte Datensätze übernehmen?", "Katalogergänzung bestätigen", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    string safety = CreateW1703ImportSafetyBackup();
                    AppData rollbackSnapshot = CloneW1800AppData(data);
                    try
                    {
                        foreach (W1800CatalogDiscipline item in package.Disciplines)
                        {
                            // Each item is checked again against current data, which by now
                            // includes items added earlier in this loop. A discipline repeated
                            // within the package is therefore added only once.
                            if (data.CustomDisciplines.Any(x => x != null && string.Equals(x.Code, item.Code, StringComparison.CurrentCultureIgnoreCase) && string.Equals(x.Name, item.Name, StringComparison.CurrentCultureIgnoreCase))) continue;
                            // Sender ids are kept when present, and unusable numbers get defaults.
                            // Series count and shots per series are at least 1, so SeriesCount 0
                            // becomes 1, and a max per shot of 0 or below becomes 10.
                            data.CustomDisciplines.Add(new CustomDisciplineRecord { Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id, Code = item.Code, Name = item.Name, WeaponType = item.WeaponType, Distance = item.Distance, SeriesCount = Math.Max(1, item.SeriesCount), ShotsPerSeries = Math.Max(1, item.ShotsPerSeries), MaxPerShot = item.MaxPerShot <= 0 ? 10m : item.MaxPerShot, TimeText = item.TimeText, Position = item.Position, Target = item.Target, RuleVersion = item.RuleVersion, Note = "Geprüfte Entwickler-Ergänzung aus " + package.SourceSystem + ". " + item.SourceNote, SourceSystem = "CATALOG-IMPORT", Revision = 1, RecordStatus = "aktiv" });
                        }
                        foreach (W1800CatalogOrganization item in package.Organizations)
                        {
                            if (data.Organizations.Any(x => x != null && ((!string.IsNullOrWhiteSpace(item.OrganizationCode) && string.Equals(x.OrganizationCode, item.OrganizationCode, StringComparison.OrdinalIgnoreCase)) || string.Equals(x.Name, item.Name, StringComparison.CurrentCultureIgnoreCase)))) continue;
                            data.Organizations.Add(new OrganizationRecord { Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id, OrganizationCode = item.OrganizationCode, Name = item.Name, ShortName = item.ShortName, OrganizationType = item.OrganizationType, Federation = item.Federation, Region = item.Region, SourceSystem = "CATALOG-IMPORT", Revision = 1, RecordStatus = "aktiv" });
                            // Each new organization's name is also registered through AddClub.
                            AddClub(item.Name);
                        }
                        // The log entry uses the preview counts and is written by the same
                        // SaveData as the new records. If that save throws, recovery uses the
                        // snapshot taken before either was added.
                        data.ImportLogs.Add(new ImportLogRecord { SourceSystem = package.SourceSystem, SourceFile = open.FileName, ImportType = "Katalogergänzung 1.0", NewRecords = newDisciplines + newOrganizations, UpdatedRecords = 0, SkippedRecords = duplicateDisciplines + duplicateOrganizations, Details = "Paket " + package.PackageId + "; Sicherung " + safety }); SaveData();
                    }
                    catch (Exception ex)
                    {
                        string rollbackStatus = RecoverFailedDataMutation(rollbackSnapshot, ex, "Katalogimport");
                        throw new InvalidOperationException(ex.Message + rollbackStatus, ex);
                    }
                    W500Localization.ShowMessage("Die geprüften Katalogergänzungen wurden ohne Überschreiben vorhandener Daten übernommen.\n\nSicherung: " + safety, "Katalog aktualisiert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception exception) { W500Localization.ShowMessage("Katalogpaket abgelehnt.\n\n" + exception.Message, "Katalogimport fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
        /// <summary>
        /// Builds a file name part from text. Blank text becomes "Wettkampf", and every character
        /// invalid in file names and every space becomes a hyphen, so "Kreis Cup: Final" becomes
        /// "Kreis-Cup--Final".
        /// </summary>
        private string SanitizeW1800FileName(string text) { string value = string.IsNullOrWhiteSpace(text) ? "Wettkampf" : text.Trim(); foreach (char ch in Path.GetInvalidFileNameChars()) value = value.Replace(ch, '-'); return value.Replace(' ', '-'); }
    }
}
