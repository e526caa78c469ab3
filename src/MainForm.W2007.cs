/*
 * Handles the later stages of an invitation campaign: reminders, re-issuing one invitation,
 * recording incoming starter lists against recipients, and moving old campaigns into an archive.
 * The issuing methods first show a modal preview. They then write PDFs into the campaign's output
 * folder, or into an "Einladungen" folder under dataDirectory, and either stop at the PDF or open
 * a mail draft. Each records the outcome on the recipient and raises the campaign's ModifiedAt and
 * Revision. Archiving takes a verified snapshot and a clone of the data, then moves only folders
 * that lie strictly inside "Einladungen" into "Archivierte-Einladungen" and saves. On failure it
 * tries to move folders back and hands the clone to RecoverFailedDataMutation, blocking writes if
 * that recovery throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm
    {
        private void SendW2007Reminders(InvitationCampaignRecord campaign, IList<InvitationRecipientRecord> recipients)
        {
            // Nothing is shown or written for a null campaign or an empty recipient list, so the
            // caller gets no dialog in that case.
            if (campaign == null || recipients == null || recipients.Count == 0) return;

            // Index 0 means opening a mail draft and index 1 means PDF only; the branches after
            // the dialog test SelectedIndex against these positions.
            string[] outputModes = new string[] { W2007Text.T("Über mein normales E-Mail-Programm"), W2007Text.T("Nur PDF-Einladungen erstellen") };
            using (Form preview = new Form())
            {
                preview.Text = W2007Text.T("Erinnerung erstellen/senden");
                preview.StartPosition = FormStartPosition.CenterParent;
                preview.ClientSize = new Size(720, 330);
                ComboBox modeCombo = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
                modeCombo.Items.AddRange(outputModes);
                // Only an OutputMode of exactly "PDF" preselects the PDF-only entry; any other
                // value, including null, preselects the mail program.
                modeCombo.SelectedIndex = campaign.OutputMode == "PDF" ? 1 : 0;
                // The preview lists every recipient, with a placeholder text when no e-mail is
                // stored, so the user sees before confirming which clubs will fail in mail mode.
                TextBox preview2 = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Tag = "NO_LOCALIZE", Text = W2007Text.T("Wettkampf") + ": " + campaign.CompetitionName + "\r\n" + W2007Text.T("Meldeschluss") + ": " + campaign.Deadline.ToString("dd.MM.yyyy") + "\r\n" + W2007Text.T("Vereine") + ": " + recipients.Count + "\r\n\r\n" + string.Join("\r\n", recipients.Select(x => "- " + x.ClubName + " | " + (string.IsNullOrWhiteSpace(x.Email) ? W500Localization.ProgramText("keine E-Mail") : x.Email)).ToArray()) };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft };
                Button run = MakeButton("Nach dieser Vorschau ausführen", null, true);
                Button cancel = MakeButton("Abbrechen", null, false);
                run.DialogResult = DialogResult.OK;
                cancel.DialogResult = DialogResult.Cancel;
                // The flow runs right to left, so Cancel, added first, sits at the right edge and
                // the run button sits to its left.
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(run);
                // The Fill text box is added before the Top and Bottom controls so that, under
                // WinForms docking, those controls take their edges first and the text box fills
                // the space left between them.
                preview.Controls.Add(preview2);
                preview.Controls.Add(modeCombo);
                preview.Controls.Add(buttons);
                preview.AcceptButton = run;
                preview.CancelButton = cancel;
                // Any result other than OK, including closing the window, leaves all recipients
                // and the campaign unchanged.
                if (W400ThemeManager.ShowDialogPrepared(preview, this) != DialogResult.OK) return;

                // A blank OutputFolder falls back to dataDirectory\Einladungen, which is also the
                // only root that the archiving code later agrees to move.
                string folder = string.IsNullOrWhiteSpace(campaign.OutputFolder) ? Path.Combine(dataDirectory, "Einladungen") : campaign.OutputFolder;
                Directory.CreateDirectory(folder);
                // Host-club matching ignores case under the current culture and takes the first
                // match; host may be null when no directory entry has that name.
                ClubDirectoryRecord host = data.ClubDirectory.FirstOrDefault(x => x != null && string.Equals(x.Name, campaign.HostClub, StringComparison.CurrentCultureIgnoreCase));
                foreach (InvitationRecipientRecord recipient in recipients)
                {
                    string pdf = Path.Combine(folder, "Erinnerung-" + SanitizeW1800FileName(campaign.CompetitionName) + "-" + SanitizeW1800FileName(recipient.ClubName) + ".pdf");
                    // A fresh stamp image is created and disposed for each recipient, so no image
                    // stays open across loop iterations.
                    using (Image stamp = W31ClubDirectoryTools.ImageFromRecord(host))
                        W2007PdfWriter.WriteReminder(pdf, campaign, recipient, stamp);
                    // The reminder PDF has already been written at this point, so PDF-only mode
                    // only needs to record success and clear any earlier error.
                    if (modeCombo.SelectedIndex == 1)
                    {
                        recipient.ReminderStatus = "Erinnerung erstellt";
                        recipient.Error = "";
                    }
                    else if (!W2007IsValidEmail(recipient.Email))
                    {
                        recipient.ReminderStatus = "Erinnerung fehlgeschlagen";
                        recipient.Error = string.IsNullOrWhiteSpace(recipient.Email) ? "Keine E-Mail-Adresse hinterlegt." : "Die E-Mail-Adresse ist ungültig.";
                    }
                    else
                    {
                        // The body text carries the deadline formatted as dd.MM.yyyy, and the
                        // reminder PDF written above is the only attachment.
                        bool ok = W1800Mail.OpenDraft(recipient.Email, "Erinnerung – " + campaign.CompetitionName, "Zu unserer Einladung liegt uns noch keine Rückmeldung vor. Bitte beachten Sie den Meldeschluss " + campaign.Deadline.ToString("dd.MM.yyyy") + ".", new string[] { pdf });
                        recipient.ReminderStatus = ok ? "Erinnerungsentwurf geöffnet" : "Erinnerung fehlgeschlagen";
                        recipient.Error = ok ? "" : "E-Mailprogramm konnte nicht geöffnet werden.";
                    }
                    recipient.UpdatedAt = DateTime.Now;
                }
                // Revision rises once per confirmed run, however many recipients succeeded or
                // failed.
                campaign.ModifiedAt = DateTime.Now;
                campaign.Revision++;
            }
        }

        private void ResendW2007Invitation(InvitationCampaignRecord campaign, InvitationRecipientRecord recipient)
        {
            // Unlike the reminder flow, this works on one recipient and reuses an existing
            // invitation PDF where one is still on disk.
            if (campaign == null || recipient == null) return;
            string[] outputModes = new string[] { W2007Text.T("Über mein normales E-Mail-Programm"), W2007Text.T("Nur PDF-Einladungen erstellen") };
            using (Form confirm = new Form())
            {
                confirm.Text = "Einladung erneut ausgeben";
                confirm.StartPosition = FormStartPosition.CenterParent;
                confirm.ClientSize = new Size(680, 260);
                ComboBox modeCombo = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
                modeCombo.Items.AddRange(outputModes);
                modeCombo.SelectedIndex = campaign.OutputMode == "PDF" ? 1 : 0;
                // The current DispatchStatus is shown so the user can see what the earlier attempt
                // produced before confirming a repeat.
                TextBox preview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, Tag = "NO_LOCALIZE", Text = W500Localization.ProgramText("Verein: ") + recipient.ClubName + W500Localization.ProgramText("\r\nE-Mail: ") + (string.IsNullOrWhiteSpace(recipient.Email) ? W500Localization.ProgramText("nicht hinterlegt") : recipient.Email) + W500Localization.ProgramText("\r\nBisheriger Status: ") + W500Localization.ProgramText(recipient.DispatchStatus) + W500Localization.ProgramText("\r\n\r\nDie Ausgabe wird erst nach Ihrer Bestätigung erneut ausgeführt.") };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft };
                Button run = MakeButton("Erneut ausgeben", null, true);
                Button cancel = MakeButton("Abbrechen", null, false);
                run.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(cancel); buttons.Controls.Add(run);
                confirm.Controls.Add(preview); confirm.Controls.Add(modeCombo); confirm.Controls.Add(buttons);
                confirm.AcceptButton = run; confirm.CancelButton = cancel;
                if (W400ThemeManager.ShowDialogPrepared(confirm, this) != DialogResult.OK) return;

                string folder = string.IsNullOrWhiteSpace(campaign.OutputFolder) ? Path.Combine(dataDirectory, "Einladungen") : campaign.OutputFolder;
                Directory.CreateDirectory(folder);
                // A new invitation PDF is written only when no path is stored or its file has
                // gone; in that case the new path is saved on the recipient so later resends find
                // it.
                if (string.IsNullOrWhiteSpace(recipient.PdfPath) || !File.Exists(recipient.PdfPath))
                {
                    recipient.PdfPath = Path.Combine(folder, "Einladung-" + SanitizeW1800FileName(campaign.CompetitionName) + "-" + SanitizeW1800FileName(recipient.ClubName) + ".pdf");
                    ClubDirectoryRecord host = data.ClubDirectory.FirstOrDefault(x => x != null && string.Equals(x.Name, campaign.HostClub, StringComparison.CurrentCultureIgnoreCase));
                    using (Image stamp = W31ClubDirectoryTools.ImageFromRecord(host)) W2007PdfWriter.WriteInvitation(recipient.PdfPath, campaign, recipient, stamp);
                }
                List<string> attachments = new List<string>();
                attachments.Add(recipient.PdfPath);
                // The WSX file is attached only when its path is set and the file exists, so the
                // draft carries either one or two attachments.
                if (!string.IsNullOrWhiteSpace(recipient.WsxPath) && File.Exists(recipient.WsxPath)) attachments.Add(recipient.WsxPath);
                // The error is cleared up front so that only the failure branches below leave a
                // message behind.
                recipient.Error = "";
                if (modeCombo.SelectedIndex == 1) recipient.DispatchStatus = "Einladung erstellt";
                else if (!W2007IsValidEmail(recipient.Email))
                {
                    recipient.DispatchStatus = "Versand fehlgeschlagen"; recipient.Error = string.IsNullOrWhiteSpace(recipient.Email) ? "Keine E-Mail-Adresse hinterlegt." : "Die E-Mail-Adresse ist ungültig.";
                }
                else
                {
                    // Subject and body come from the campaign templates, passed through
                    // PersonalizeW2007Text with this campaign and recipient.
                    bool ok = W1800Mail.OpenDraft(recipient.Email, PersonalizeW2007Text(campaign.Subject, campaign, recipient), PersonalizeW2007Text(campaign.MailBody, campaign, recipient), attachments.ToArray());
                    recipient.DispatchStatus = ok ? "E-Mail-Entwurf geöffnet" : "Versand fehlgeschlagen"; recipient.Error = ok ? "" : "Das Standard-E-Mailprogramm konnte nicht geöffnet werden.";
                }
                // Status is overwritten with the dispatch outcome, so the general status always
                // reflects the latest re-issue.
                recipient.Status = recipient.DispatchStatus; recipient.UpdatedAt = DateTime.Now; campaign.ModifiedAt = DateTime.Now; campaign.Revision++;
            }
        }


        /// <summary>
        /// Returns true only after the campaign has been removed and SaveData has completed; every
        /// refusal or failure returns false and leaves the campaign active.
        /// </summary>
        private bool ArchiveW2007Campaign(InvitationCampaignRecord campaign)
        {
            if (campaign == null) return false;
            // The default button is No, so pressing Enter on the question does not archive.
            DialogResult confirm = W500Localization.ShowMessage("Den ausgewählten Einladungsdurchlauf aus der aktiven Ansicht archivieren?" + "\r\n\r\nJa: Vorher eine geprüfte Gesamtsicherung erstellen und Datensatz samt Ausgabeordner in das BW-Archiv verschieben." + "\r\nNein: Abbrechen.", "Einladungsdurchlauf archivieren", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return false;
            // The clone is taken before any change, so the rollback receives the campaign still in
            // the list with its original folder.
            AppData before = CloneW1800AppData(data);
            string originalOutputFolder = campaign.OutputFolder;
            // archiveBase stays empty if ArchiveOwnedW2007OutputFolder throws, and
            // TryRestoreW2007OutputFolder then returns true at once without touching any folder.
            string archiveBase = "";
            try
            {
                // The verified snapshot is taken before anything is moved, so a failure here stops
                // the process before any folder or record changes.
                W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Sicherungen", "Vor-Archivierung"), "BW-Vor-Einladungsarchiv");
                archiveBase = ArchiveOwnedW2007OutputFolder(campaign.OutputFolder, campaign);
                // OutputFolder points to the "Ausgabe" subfolder only when a folder was actually
                // moved there; otherwise it points to the archive directory itself.
                campaign.OutputFolder = Directory.Exists(Path.Combine(archiveBase, "Ausgabe")) ? Path.Combine(archiveBase, "Ausgabe") : archiveBase;
                data.InvitationCampaigns.Remove(campaign);
                SaveData();
                return true;
            }
            catch (Exception ex)
            {
                // The matching record is looked up in the pre-change clone, since that clone, not
                // the live data, is what gets handed to recovery.
                InvitationCampaignRecord cleanupCampaign = before.InvitationCampaigns.FirstOrDefault(x => x != null && x.Id == campaign.Id);
                string restoreNotice;
                // If the folder could not be moved back, the clone's record is pointed at where
                // the files now sit in the archive, so the restored campaign does not reference an
                // emptied location.
                if (!TryRestoreW2007OutputFolder(archiveBase, originalOutputFolder, out restoreNotice) && cleanupCampaign != null && !string.IsNullOrWhiteSpace(archiveBase))
                    cleanupCampaign.OutputFolder = Directory.Exists(Path.Combine(archiveBase, "Ausgabe")) ? Path.Combine(archiveBase, "Ausgabe") : archiveBase;
                string rollbackNotice;
                // If recovery itself throws, dataWriteBlocked is set and the reason is added to
                // the error message instead of being rethrown.
                try { rollbackNotice = RecoverFailedDataMutation(before, ex, "Einladungsarchiv"); }
                catch (Exception rollback) { dataWriteBlocked = true; rollbackNotice = "\r\n\r\nW wurde schreibgesperrt, weil die Rücksetzung nicht sicher abgeschlossen werden konnte: " + rollback.Message; }
                W500Localization.ShowMessage("Der Durchlauf konnte nicht vollständig archiviert werden und bleibt aktiv." + "\r\n\r\n" + ex.Message + restoreNotice + rollbackNotice, "Archivierung fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Matches a received starter package to the newest campaign with the same CompetitionId
        /// and marks the matching recipient's starter list as received.
        /// </summary>
        private void UpdateW2007FromSubmission(W1800StarterPackage package)
        {
            if (package == null || data == null || data.InvitationCampaigns == null) return;
            // When several campaigns share a CompetitionId, ordering by CreatedAt descending makes
            // the most recently created one win.
            InvitationCampaignRecord campaign = data.InvitationCampaigns.Where(x => x != null && string.Equals(x.CompetitionId, package.CompetitionId, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.CreatedAt).FirstOrDefault();
            if (campaign == null) return;
            // A recipient matches by ClubId when the package carries a GuestClubId, or by club
            // name ignoring case; the first recipient meeting either test is taken.
            InvitationRecipientRecord recipient = campaign.Recipients.FirstOrDefault(x => x != null && ((!string.IsNullOrWhiteSpace(package.GuestClubId) && string.Equals(x.ClubId, package.GuestClubId, StringComparison.OrdinalIgnoreCase)) || string.Equals(x.ClubName, package.GuestClubName, StringComparison.CurrentCultureIgnoreCase)));
            if (recipient == null) return;
            recipient.ResponseStatus = "Starterliste eingegangen";
            // StatusChangedManually is reset to false, so this automatic response replaces
            // whatever was set by hand before.
            recipient.StatusChangedManually = false;
            recipient.UpdatedAt = DateTime.Now;
            recipient.Error = "";
            campaign.ModifiedAt = DateTime.Now;
            campaign.Revision++;
        }

        /// <summary>
        /// Same update as for a starter package, but the campaign is found by competition name and
        /// calendar date, since the import carries no competition id.
        /// </summary>
        private void UpdateW2007FromRegistrationImport(RegistrationImportFile import)
        {
            if (import == null || data == null || data.InvitationCampaigns == null) return;
            // Only the Date parts are compared, so a differing time of day on either side still
            // matches.
            InvitationCampaignRecord campaign = data.InvitationCampaigns.Where(x => x != null && string.Equals(x.CompetitionName, import.CompetitionName, StringComparison.CurrentCultureIgnoreCase) && x.CompetitionDate.Date == import.CompetitionDate.Date).OrderByDescending(x => x.CreatedAt).FirstOrDefault();
            if (campaign == null) return;
            // Recipients can only be matched by club name here, ignoring case under the current
            // culture.
            InvitationRecipientRecord recipient = campaign.Recipients.FirstOrDefault(x => x != null && string.Equals(x.ClubName, import.GuestClub, StringComparison.CurrentCultureIgnoreCase));
            if (recipient == null) return;
            recipient.ResponseStatus = "Starterliste eingegangen";
            recipient.StatusChangedManually = false;
            recipient.UpdatedAt = DateTime.Now;
            recipient.Error = "";
            campaign.ModifiedAt = DateTime.Now;
            campaign.Revision++;
        }

        /// <summary>
        /// Archives every campaign older than the configured retention period after one
        /// confirmation; campaigns that fail individually stay active, and only a failed save rolls
        /// back all of them.
        /// </summary>
        private void CleanupW2007Retention()
        {
            W2007CommunicationSettings settings = W2007CommunicationStorage.Load(dataDirectory);
            // Zero or negative RetentionDays means no limit, and the user is told where to set one
            // instead of being asked.
            if (settings.RetentionDays <= 0)
            {
                W500Localization.ShowMessage("Die Aufbewahrung ist derzeit unbegrenzt. Unter 9.7 kann eine Tageszahl eingestellt werden.");
                return;
            }
            // With RetentionDays 30 the cutoff is 30 days before the current moment, including the
            // time of day; a campaign created 31 days ago qualifies, and one created exactly at
            // the cutoff does not.
            DateTime cutoff = DateTime.Now.AddDays(-settings.RetentionDays);
            // The candidates are copied into a list so campaigns can be removed from
            // data.InvitationCampaigns inside the loop below without changing the sequence being
            // enumerated.
            List<InvitationCampaignRecord> candidates = data.InvitationCampaigns.Where(x => x != null && x.CreatedAt < cutoff).ToList();
            if (candidates.Count == 0) { W500Localization.ShowMessage("Es gibt keine Einladungsdurchläufe, die älter als " + settings.RetentionDays.ToString() + " Tage sind."); return; }
            DialogResult confirm = W500Localization.ShowMessage(candidates.Count.ToString() + " Einladungsdurchläufe vor dem " + cutoff.ToString("dd.MM.yyyy") + " aus der aktiven Ansicht archivieren?" + "\r\n\r\nVorher entsteht eine geprüfte Gesamtsicherung. Ausgabeordner und Datensätze werden in das BW-Archiv verschoben und nicht gelöscht.", "Aufbewahrung archivieren", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;
            // Unlike single archiving, a failing snapshot here is not caught and ends the method
            // before the clone or any move.
            W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Sicherungen", "Vor-Archivierung"), "BW-Vor-Aufbewahrungsarchiv");
            AppData before = CloneW1800AppData(data);
            // Both maps are keyed by campaign Id ignoring case; only campaigns whose folder move
            // succeeded appear in archivedFolders, and only those are moved back on rollback.
            Dictionary<string, string> archivedFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> originalFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int archivedCount = 0;
            List<string> preservedOutputs = new List<string>();
            try
            {
                foreach (InvitationCampaignRecord campaign in candidates)
                {
                    // The inner catch keeps one campaign's failure, such as a folder outside the
                    // owned root, from stopping the others; that campaign stays in the data and
                    // its message is reported.
                    try
                    {
                        originalFolders[campaign.Id] = campaign.OutputFolder;
                        string archiveBase = ArchiveOwnedW2007OutputFolder(campaign.OutputFolder, campaign);
                        archivedFolders[campaign.Id] = archiveBase;
                        campaign.OutputFolder = Directory.Exists(Path.Combine(archiveBase, "Ausgabe")) ? Path.Combine(archiveBase, "Ausgabe") : archiveBase;
                        data.InvitationCampaigns.Remove(campaign);
                        archivedCount++;
                    }
                    catch (Exception ex)
                    {
                        preservedOutputs.Add((campaign.CompetitionName ?? campaign.Id) + ": " + ex.Message);
                    }
                }
                // One save covers all removals, so a save failure sends every successfully
                // archived campaign through the restore loop below.
                SaveData();
            }
            catch (Exception ex)
            {
                foreach (KeyValuePair<string, string> archivedItem in archivedFolders)
                {
                    InvitationCampaignRecord restoredCampaign = before.InvitationCampaigns.FirstOrDefault(x => x != null && x.Id == archivedItem.Key);
                    string originalFolder;
                    originalFolders.TryGetValue(archivedItem.Key, out originalFolder);
                    string restoreNotice;
                    // A failed restore leaves the folder in the archive; its notice is collected
                    // and the clone's record is repointed to the archive location.
                    bool restored = TryRestoreW2007OutputFolder(archivedItem.Value, originalFolder, out restoreNotice);
                    if (!string.IsNullOrWhiteSpace(restoreNotice)) preservedOutputs.Add(restoreNotice.Trim());
                    if (!restored && restoredCampaign != null) restoredCampaign.OutputFolder = Directory.Exists(Path.Combine(archivedItem.Value, "Ausgabe")) ? Path.Combine(archivedItem.Value, "Ausgabe") : archivedItem.Value;
                }
                string rollbackNotice;
                try { rollbackNotice = RecoverFailedDataMutation(before, ex, "Aufbewahrungsarchiv"); }
                catch (Exception rollback) { dataWriteBlocked = true; rollbackNotice = "\r\n\r\nW wurde schreibgesperrt, weil die Rücksetzung nicht sicher abgeschlossen werden konnte: " + rollback.Message; }
                W500Localization.ShowMessage("Die Archivierung wurde abgebrochen. Alle Durchläufe bleiben im Datenbestand." + "\r\n\r\n" + ex.Message + rollbackNotice + (preservedOutputs.Count == 0 ? "" : "\r\n\r\nHinweise:" + "\r\n" + string.Join("\r\n", preservedOutputs.ToArray())), "Archivierung fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The still-active count is the number of candidates whose individual archiving threw,
            // for example 5 candidates with 3 archived gives 2.
            W500Localization.ShowMessage("Archivierte Durchläufe: " + archivedCount.ToString() + "\r\nWeiterhin aktiv: " + (candidates.Count - archivedCount).ToString() + (preservedOutputs.Count == 0 ? "" : "\r\n\r\nHinweise:" + "\r\n" + string.Join("\r\n", preservedOutputs.ToArray())));
        }

        /// <summary>
        /// Creates a new directory under Archivierte-Einladungen, moves the folder into its
        /// "Ausgabe" subfolder when allowed, writes the campaign as XML beside it, and returns the
        /// new directory's path.
        /// </summary>
        private string ArchiveOwnedW2007OutputFolder(string folder, InvitationCampaignRecord campaign)
        {
            string ownedRoot = Path.Combine(dataDirectory, "Einladungen");
            // The trailing separator makes the prefix test require a real subfolder: with root
            // "...\Einladungen\", a folder "...\EinladungenAlt" becomes "...\EinladungenAlt\" and
            // does not match.
            string ownedRootFull = Path.GetFullPath(ownedRoot + Path.DirectorySeparatorChar);
            string archiveBase = Path.Combine(dataDirectory, "Archivierte-Einladungen");
            Directory.CreateDirectory(archiveBase);
            // A campaign without an Id gets a new 32-character GUID in "N" format, so the
            // directory name is still unique and non-empty.
            string campaignId = campaign == null || string.IsNullOrWhiteSpace(campaign.Id) ? Guid.NewGuid().ToString("N") : campaign.Id;
            // The name is a timestamp down to ten-millionths of a second plus at most the first 8
            // characters of the id; an id "abc" adds just "abc".
            string target = Path.Combine(archiveBase, DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + campaignId.Substring(0, Math.Min(8, campaignId.Length)));
            Directory.CreateDirectory(target);
            // A blank or missing folder is not an error: the archive directory and the XML are
            // still created, just without an "Ausgabe" subfolder.
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                string fullFolder = Path.GetFullPath(folder);
                string normalizedFolder = fullFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Folders outside the owned root, and the owned root itself, are refused with an
                // exception, so user-chosen folders elsewhere are never moved.
                if (!normalizedFolder.StartsWith(ownedRootFull, StringComparison.OrdinalIgnoreCase) || string.Equals(normalizedFolder, ownedRootFull, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Der Ausgabeordner liegt nicht sicher innerhalb des BW-Einladungsordners und wird nicht verschoben: " + fullFolder);
                Directory.Move(fullFolder, Path.Combine(target, "Ausgabe"));
            }
            if (campaign != null)
            {
                // OutputFolder is updated before serializing so the XML copy records the archived
                // location.
                campaign.OutputFolder = Directory.Exists(Path.Combine(target, "Ausgabe")) ? Path.Combine(target, "Ausgabe") : target;
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(InvitationCampaignRecord));
                // CreateNew throws if the XML file already exists instead of overwriting it.
                using (FileStream stream = new FileStream(Path.Combine(target, "EINLADUNGSDURCHLAUF.xml"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    serializer.Serialize(stream, campaign);
            }
            return target;
        }

        /// <summary>
        /// Returns true when there is nothing to move back or the move back worked, and false with
        /// an explanatory notice when the folder has to stay in the archive.
        /// </summary>
        private bool TryRestoreW2007OutputFolder(string archiveFolder, string originalFolder, out string notice)
        {
            notice = "";
            // Without both paths, or without a moved "Ausgabe" subfolder, there is nothing to
            // restore, and this counts as success with an empty notice.
            if (string.IsNullOrWhiteSpace(archiveFolder) || string.IsNullOrWhiteSpace(originalFolder)) return true;
            string archivedOutput = Path.Combine(archiveFolder, "Ausgabe");
            if (!Directory.Exists(archivedOutput)) return true;
            try
            {
                string ownedRoot = Path.GetFullPath(Path.Combine(dataDirectory, "Einladungen") + Path.DirectorySeparatorChar);
                string sourceFull = Path.GetFullPath(originalFolder);
                string normalizedSource = sourceFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The same strictly-inside-Einladungen rule as for archiving applies, so a folder
                // is only moved back into the owned root.
                if (!normalizedSource.StartsWith(ownedRoot, StringComparison.OrdinalIgnoreCase) || string.Equals(normalizedSource, ownedRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Der ursprüngliche Ausgabeordner liegt nicht sicher innerhalb des BW-Einladungsordners.");
                // An existing folder at the original place is never overwritten; the failure
                // branch then reports that the files remain in the archive.
                if (Directory.Exists(sourceFull)) throw new IOException("Der ursprüngliche Ausgabeordner existiert bereits und wird nicht überschrieben: " + sourceFull);
                string parent = Path.GetDirectoryName(sourceFull);
                // The parent directory is recreated because an earlier move may have left it
                // missing, and Directory.Move needs the destination's parent to exist.
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                Directory.Move(archivedOutput, sourceFull);
                notice = "\r\n\r\nDer verschobene Ausgabeordner wurde an seinen ursprünglichen Ort zurückgesetzt.";
                return true;
            }
            catch (Exception ex)
            {
                notice = "\r\n\r\nDer Ausgabeordner bleibt sicher im Archiv erhalten; die automatische Ordnerrücksetzung war nicht möglich: " + ex.Message;
                return false;
            }
        }
    }
}
