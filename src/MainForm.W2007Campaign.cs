/*
 * Turns the invitation wizard's controls into an InvitationCampaignRecord, renders it as preview
 * text, runs it, and shows the dispatch overview. BuildW2007Campaign validates the input and
 * returns either the record or null. ExecuteW2007Campaign passes a record to RunW2007Campaign and
 * calls SaveData only after that succeeds. RunW2007Campaign writes files under dataDirectory, may
 * update the exchange store, and puts the campaign into data.InvitationCampaigns, replacing any
 * entry with the same Id. Subject, invitation and mail texts are templates that
 * FillW2007Placeholders fills per club, and the overview dialog saves that shared list after each
 * resend or reminder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm
    {
        /// <summary>
        /// Reads the 8.1 wizard into a new campaign. Returns null after a message when the
        /// competition, the deadline, the subject, the invitation text, the mail text (mail mode)
        /// or a selected club is missing, or when the reply address is not a valid address.
        /// </summary>
        private InvitationCampaignRecord BuildW2007Campaign(ComboBox competitionBox, DateTimePicker date, TextBox start, DateTimePicker deadline, TextBox venue, TextBox address, TextBox disciplines, TextBox fee, TextBox payment, TextBox contact, TextBox reply, TextBox notes, TextBox subject, TextBox invitationText, TextBox mailBody, ComboBox mode, CheckBox createPackages, DataGridView clubGrid)
        {
            // The combo holds CompetitionRecord objects, so a typed text or an empty selection
            // gives null, and this is reported as the missing competition.
            CompetitionRecord competition = competitionBox.SelectedItem as CompetitionRecord;
            // Only index 1 means PDF-only output; any other index, including -1 for no selection,
            // is treated as mail mode.
            bool pdfOnly = mode.SelectedIndex == 1;
            // The conditional chain stops at the first gap, checked in the order competition,
            // deadline, subject, invitation text, mail text. Only one field is named per attempt.
            // An unchecked deadline picker counts as no deadline.
            string missing = competition == null ? W2007Text.T("Wettkampf")
                : !deadline.Checked ? W2007Text.T("Meldeschluss")
                : string.IsNullOrWhiteSpace(subject.Text) ? W2007Text.T("Betreff")
                : string.IsNullOrWhiteSpace(invitationText.Text) ? W2007Text.T("Einladungstext")
                : !pdfOnly && string.IsNullOrWhiteSpace(mailBody.Text) ? W2007Text.T("E-Mail-Text")
                : null;
            // The field name is already translated by W2007Text.T, and it is set into the message
            // text that ShowMessage displays.
            if (missing != null) { W500Localization.ShowMessage("Bitte das Feld „" + missing + "“ ausfüllen.", "8.1", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
            // The reply address is optional: a blank one passes, and only a non-blank address that
            // fails W2007IsValidEmail blocks the campaign.
            if (!string.IsNullOrWhiteSpace(reply.Text) && !W2007IsValidEmail(reply.Text)) { W500Localization.ShowMessage("Die Antwort-E-Mail-Adresse ist ungültig.", "8.1", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
            // A check box still in edit mode has not yet written its value into the cell.
            clubGrid.EndEdit();
            // Recipients are built from the grid rows, not from the club directory, so only rows
            // tagged with a club record can become recipients.
            List<InvitationRecipientRecord> recipients = new List<InvitationRecipientRecord>();
            foreach (DataGridViewRow row in clubGrid.Rows)
            {
                // Rows without a ClubDirectoryRecord in Tag are skipped.
                ClubDirectoryRecord club = row.Tag as ClubDirectoryRecord;
                // The pattern match requires the cell to hold a boxed true; a null, false or
                // non-bool value leaves the club out.
                if (club == null || !(row.Cells["Selected"].Value is bool selected && selected)) continue;
                // The address is taken from the club record without validation. The preview marks
                // it as invalid, and the run gives such a club a PDF but no draft. Each recipient
                // gets its own 32-digit hex Guid as Id.
                recipients.Add(new InvitationRecipientRecord { Id = Guid.NewGuid().ToString("N"), ClubId = club.Id ?? "", ClubName = club.Name ?? "", Email = W2007ClubEmail(club), Status = "Einladung vorbereitet", DispatchStatus = "Einladung vorbereitet", ResponseStatus = "Rückmeldung ausstehend", ReminderStatus = "", Error = "", UpdatedAt = DateTime.Now });
            }
            // A campaign with no clubs is refused here, so later code can assume at least one
            // recipient from this path.
            if (recipients.Count == 0) { W500Localization.ShowMessage("Bitte mindestens einen Verein auswählen.", "8.2", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
            // The competition date comes from the date picker, not from the competition record.
            // Invitation and mail texts are stored untrimmed to keep their line layout, while
            // every other text field is trimmed. A new campaign starts at revision 1.
            return new InvitationCampaignRecord
            {
                Id = Guid.NewGuid().ToString("N"), CreatedAt = DateTime.Now, ModifiedAt = DateTime.Now, Revision = 1,
                CompetitionId = competition.Id, CompetitionName = competition.Name, CompetitionDate = date.Value.Date, HostClub = competition.HostClub ?? "",
                Deadline = deadline.Value.Date, StartTime = start.Text.Trim(), Venue = venue.Text.Trim(), Address = address.Text.Trim(), Disciplines = disciplines.Text.Trim(),
                EntryFee = fee.Text.Trim(), PaymentDetails = payment.Text.Trim(), ContactPerson = contact.Text.Trim(), ReplyEmail = reply.Text.Trim(), Notes = notes.Text.Trim(),
                Subject = subject.Text.Trim(), InvitationText = invitationText.Text, MailBody = mailBody.Text,
                OutputMode = pdfOnly ? "PDF" : "E-Mail-Programm", CreatePackages = createPackages.Checked, OutputFolder = "", Recipients = recipients
            };
        }

        /// <summary>
        /// The text shown before creating: key data, every club with its address state, and the
        /// subject and invitation text as the first club will receive them.
        /// </summary>
        private string W2007CampaignPreview(InvitationCampaignRecord campaign)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(W2007Text.T("Wettkampf") + ": " + campaign.CompetitionName + " (" + campaign.CompetitionDate.ToString("dd.MM.yyyy") + ")");
            text.AppendLine(W2007Text.T("Meldeschluss") + ": " + campaign.Deadline.ToString("dd.MM.yyyy"));
            // Any OutputMode other than the literal "PDF" is shown as mail mode, matching the test
            // in RunW2007Campaign.
            text.AppendLine(W2007Text.T("Versandart") + ": " + (campaign.OutputMode == "PDF" ? W2007Text.T("Nur PDF-Einladungen erstellen") : W2007Text.T("Über mein normales E-Mail-Programm")));
            if (campaign.CreatePackages) text.AppendLine(W2007Text.T("Zusätzlich BW-zu-BW-Pakete erstellen"));
            text.AppendLine(W2007Text.T("Vereine") + ": " + campaign.Recipients.Count);
            foreach (InvitationRecipientRecord recipient in campaign.Recipients)
                text.AppendLine("- " + recipient.ClubName + " | " + (string.IsNullOrWhiteSpace(recipient.Email) ? W2007Text.T("Keine E-Mail-Adresse") : W2007IsValidEmail(recipient.Email) ? recipient.Email : "UNGÜLTIG: " + recipient.Email));
            // With no recipients, first is null, and FillW2007Placeholders then fills {Verein} and
            // {EMail} with "".
            InvitationRecipientRecord first = campaign.Recipients.FirstOrDefault();
            text.AppendLine();
            text.AppendLine(W2007Text.T("Betreff") + ": " + PersonalizeW2007Text(campaign.Subject, campaign, first));
            text.AppendLine();
            text.AppendLine(W2007Text.T("Einladungstext") + ":");
            text.AppendLine(PersonalizeW2007Text(campaign.InvitationText, campaign, first));
            // The mail text is part of the preview only when drafts will be opened.
            if (campaign.OutputMode != "PDF")
            {
                text.AppendLine();
                text.AppendLine(W2007Text.T("E-Mail-Text") + ":");
                text.AppendLine(PersonalizeW2007Text(campaign.MailBody, campaign, first));
            }
            return text.ToString();
        }

        /// <summary>
        /// Creates the campaign after the user's approval, saves the data and reports the
        /// outcome.
        /// </summary>
        private void ExecuteW2007Campaign(InvitationCampaignRecord campaign)
        {
            // A null campaign, as returned by BuildW2007Campaign after a validation message, is
            // ignored without a second message.
            if (campaign == null) return;
            string report;
            // Failures for a single club are caught inside RunW2007Campaign, so this catch covers
            // failures outside that loop: folder creation, loading or saving the exchange store,
            // and SaveData. Files written before such a failure stay on disk.
            try { report = RunW2007Campaign(campaign); SaveData(); }
            catch (Exception ex) { W500Localization.ShowMessage("Die Einladungen konnten nicht vollständig erstellt werden.\r\n\r\n" + ex.Message, "8.4", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // The report is shown as information even when it lists clubs that got no output.
            W500Localization.ShowMessage(report, "8.4 " + W2007Text.T("Einladungen jetzt erstellen"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Writes one PDF per club into a folder of its own under "Einladungen" in the data
        /// folder, optionally a BW-to-BW package per club, and in mail mode a draft per club with
        /// a valid address. Clubs without a valid address keep their PDF, get no draft and are
        /// named in the report. The campaign joins the data with every club's state; the caller
        /// saves.
        /// </summary>
        internal string RunW2007Campaign(InvitationCampaignRecord campaign)
        {
            // An existing Id is kept, so running the same record again replaces its entry in
            // data.InvitationCampaigns instead of adding a second one.
            string id = string.IsNullOrWhiteSpace(campaign.Id) ? Guid.NewGuid().ToString("N") : campaign.Id;
            campaign.Id = id;
            // Each campaign gets its own subfolder, because archiving moves only such a folder
            // and refuses the shared root.
            string folder = Path.Combine(dataDirectory, "Einladungen", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + SanitizeW1800FileName(campaign.CompetitionName) + "-" + id.Substring(0, Math.Min(8, id.Length)));
            Directory.CreateDirectory(folder);
            campaign.OutputFolder = folder;
            // The host club is found by name, ignoring case, and may be null when the directory
            // has no such entry; the result is only passed on to ImageFromRecord.
            ClubDirectoryRecord host = data.ClubDirectory.FirstOrDefault(x => x != null && string.Equals(x.Name, campaign.HostClub, StringComparison.CurrentCultureIgnoreCase));
            // Falls back to the open competition when the stored list lacks it. If neither
            // matches, competition stays null and BuildW2007InvitationPackage uses its fallbacks.
            CompetitionRecord competition = data.Competitions.FirstOrDefault(x => x != null && x.Id == campaign.CompetitionId) ?? (current != null && current.Id == campaign.CompetitionId ? current : null);
            // The store is loaded only when packages are wanted; from here on, store != null is
            // the test for making packages.
            W1800ExchangeStoreData store = campaign.CreatePackages ? W1800Storage.LoadExchangeStore(dataDirectory) : null;
            string localClubId = campaign.CreatePackages ? W1800Storage.LoadSettings(dataDirectory).LocalClubId : "";
            int pdfs = 0, drafts = 0, packages = 0;
            List<string> problems = new List<string>();
            // One stamp image serves every club's PDF and is disposed after the loop.
            using (Image stamp = W31ClubDirectoryTools.ImageFromRecord(host))
            {
                foreach (InvitationRecipientRecord recipient in campaign.Recipients.Where(x => x != null))
                {
                    // The error is cleared first so a rerun does not carry an old error into the
                    // problem list.
                    recipient.Error = "";
                    try
                    {
                        // A unique name keeps two clubs whose names sanitize to the same text from
                        // overwriting each other's PDF.
                        recipient.PdfPath = UniqueW2007File(folder, "Einladung-" + SanitizeW1800FileName(campaign.CompetitionName) + "-" + SanitizeW1800FileName(recipient.ClubName), ".pdf");
                        W2007PdfWriter.WriteInvitation(recipient.PdfPath, campaign, recipient, stamp);
                        pdfs++;
                        // The PDF is always attached; the package is added below when one is made.
                        List<string> attachments = new List<string> { recipient.PdfPath };
                        if (store != null)
                        {
                            // The package sits beside the PDF with the same base name and the
                            // extension .wsx.
                            recipient.WsxPath = Path.ChangeExtension(recipient.PdfPath, ".wsx");
                            W1800StarterPackage package = BuildW2007InvitationPackage(campaign, recipient, competition, localClubId, store);
                            W1800Storage.SaveStarterPackage(recipient.WsxPath, package);
                            // Any stored invitation with the same PackageId is removed before
                            // adding, so the store holds one entry per package id.
                            store.Invitations.RemoveAll(x => x != null && x.PackageId == package.PackageId);
                            store.Invitations.Add(package);
                            store.Audit.Add(new W1800ExchangeAuditRecord { Action = "Einladung erstellt", PackageId = package.PackageId, CompetitionId = package.CompetitionId, ClubName = recipient.ClubName, Revision = package.Revision, SourceFile = recipient.WsxPath, Details = "Meldefrist " + campaign.Deadline.ToString("dd.MM.yyyy") + "; Einladungsdurchlauf " + id });
                            attachments.Add(recipient.WsxPath);
                            packages++;
                        }
                        // In PDF mode the address is not checked, so a club without an address
                        // gets no error.
                        if (campaign.OutputMode == "PDF") recipient.DispatchStatus = "Einladung erstellt";
                        else if (!W2007IsValidEmail(recipient.Email))
                        {
                            // An invalid or missing address keeps the PDF and any package but
                            // opens no draft. The error text tells apart a blank address from a
                            // malformed one.
                            recipient.DispatchStatus = "Versand fehlgeschlagen";
                            recipient.Error = string.IsNullOrWhiteSpace(recipient.Email) ? "Keine E-Mail-Adresse hinterlegt." : "Die E-Mail-Adresse ist ungültig.";
                        }
                        else
                        {
                            // The subject and body are filled for this club, and the PDF and
                            // package paths are handed over as attachments.
                            bool ok = W1800Mail.OpenDraft(recipient.Email, PersonalizeW2007Text(campaign.Subject, campaign, recipient), PersonalizeW2007Text(campaign.MailBody, campaign, recipient), attachments.ToArray());
                            recipient.DispatchStatus = ok ? "E-Mail-Entwurf geöffnet" : "Versand fehlgeschlagen";
                            recipient.Error = ok ? "" : "Das Standard-E-Mailprogramm konnte nicht geöffnet werden.";
                            if (ok) drafts++;
                        }
                    }
                    catch (Exception ex)
                    {
                        recipient.DispatchStatus = "Versand fehlgeschlagen";
                        recipient.Error = ex.Message;
                    }
                    // Only clubs with an error are listed, so in PDF mode only exceptions appear
                    // here.
                    if (!string.IsNullOrEmpty(recipient.Error)) problems.Add(recipient.ClubName + ": " + recipient.Error);
                    recipient.Status = recipient.DispatchStatus;
                    // An existing response such as "zugesagt" is kept; only a blank one is reset
                    // to pending.
                    if (string.IsNullOrWhiteSpace(recipient.ResponseStatus)) recipient.ResponseStatus = "Rückmeldung ausstehend";
                    // Issuing the invitation clears any earlier reminder state.
                    recipient.ReminderStatus = "";
                    recipient.UpdatedAt = DateTime.Now;
                }
            }
            campaign.ModifiedAt = DateTime.Now;
            // The campaign is removed by Id and added again, so reruns keep one entry.
            data.InvitationCampaigns.RemoveAll(x => x != null && x.Id == campaign.Id);
            data.InvitationCampaigns.Add(campaign);
            // The exchange store is written once after all clubs, so an exception here leaves it
            // unsaved on disk while the packages already exist as files.
            if (store != null) W1800Storage.SaveExchangeStore(dataDirectory, store);
            StringBuilder report = new StringBuilder();
            // Compares written PDFs with the list size; for example 3 / 4 when one club's PDF
            // failed. Null entries count in the size but are skipped in the loop.
            report.AppendLine("PDF-Einladungen: " + pdfs + " / " + campaign.Recipients.Count);
            if (campaign.OutputMode != "PDF") report.AppendLine("E-Mail-Entwürfe geöffnet: " + drafts);
            if (campaign.CreatePackages) report.AppendLine("BW-zu-BW-Pakete: " + packages);
            report.AppendLine("Ausgabeordner: " + folder);
            // One line per problem club, joined with CRLF under a heading.
            if (problems.Count > 0) report.AppendLine().AppendLine("Nicht ausgegeben:").AppendLine(string.Join("\r\n", problems.ToArray()));
            return report.ToString();
        }

        private static string UniqueW2007File(string folder, string name, string extension)
        {
            string path = Path.Combine(folder, name + extension);
            // Counts upward from 2 until a free name is found: if Einladung-X-Y.pdf exists, it
            // tries Einladung-X-Y-2.pdf, then -3, and so on.
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(folder, name + "-" + i + extension);
            return path;
        }

        /// <summary>
        /// An invitation package for one club, as CreateW1800InvitationPackage builds it: the
        /// revision is one above the highest stored one for this competition and club.
        /// Disciplines come from the wizard (one per line), else from the competition; classes
        /// from the competition's participants, else "Offen".
        /// </summary>
        private W1800StarterPackage BuildW2007InvitationPackage(InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, CompetitionRecord competition, string localClubId, W1800ExchangeStoreData store)
        {
            // Matches on competition id and guest club name, ignoring case. With stored revisions
            // 1 and 2 the new one is 3; with none, DefaultIfEmpty(0) gives 1.
            int revision = store.Invitations.Where(x => x != null && x.CompetitionId == campaign.CompetitionId && string.Equals(x.GuestClubName, recipient.ClubName, StringComparison.CurrentCultureIgnoreCase)).Select(x => x.Revision).DefaultIfEmpty(0).Max() + 1;
            // CRLF is normalized to LF, then each line is trimmed, blank lines are dropped and
            // duplicates are removed ignoring case.
            List<string> disciplines = (campaign.Disciplines ?? "").Replace("\r\n", "\n").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
            // The fallback joins code and name with a plain hyphen, and it is used only when the
            // competition has a discipline code.
            if (disciplines.Count == 0 && competition != null && !string.IsNullOrWhiteSpace(competition.DisciplineCode)) disciplines.Add(competition.DisciplineCode + " - " + competition.DisciplineName);
            if (disciplines.Count == 0) disciplines.Add("Offen");
            // Classes are de-duplicated with the default comparer, so entries differing only in
            // case both stay.
            List<string> classes = competition == null ? new List<string>() : competition.Participants.Select(x => x.ValueClass).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
            if (classes.Count == 0) classes.Add("Offen");
            // The starts are always the same three entries, whatever the competition holds.
            return new W1800StarterPackage
            {
                PackageType = "Invitation", CompetitionId = campaign.CompetitionId, CompetitionName = campaign.CompetitionName, CompetitionDate = campaign.CompetitionDate, Deadline = campaign.Deadline,
                HostClubId = localClubId, HostClubName = campaign.HostClub, GuestClubId = recipient.ClubId ?? "", GuestClubName = recipient.ClubName, ReplyToEmail = campaign.ReplyEmail ?? "",
                Location = campaign.Venue ?? "", Organizer = campaign.HostClub ?? "", SenderName = campaign.HostClub ?? "", Revision = revision,
                AllowedDisciplines = disciplines, AllowedClasses = classes, AllowedStarts = new List<string> { "Start 1", "Start 2", "Start 3" }
            };
        }

        /// <summary>
        /// Gives the preview and the mail draft the same filling as FillW2007Placeholders.
        /// </summary>
        private string PersonalizeW2007Text(string text, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient)
        {
            return FillW2007Placeholders(text, campaign, recipient);
        }

        /// <summary>
        /// Fills the placeholders of the templates: {Verein}, {Wettkampf}, {Veranstalter},
        /// {Datum}, {Beginn}, {Meldeschluss}, {Ort}, {Adresse}, {Disziplinen}, {Startgeld},
        /// {Zahlungsangaben}, {Ansprechpartner}, {AntwortEmail}, {Hinweise} and {EMail}.
        /// Unknown placeholders stay as written.
        /// </summary>
        internal static string FillW2007Placeholders(string text, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient)
        {
            // Null or empty text gives "", and a null campaign returns the text unchanged.
            if (string.IsNullOrEmpty(text) || campaign == null) return text ?? "";
            // A date equal to DateTime.MinValue counts as unset and fills as "". Other dates use
            // dd.MM.yyyy.
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "{Verein}", recipient == null ? "" : recipient.ClubName },
                { "{EMail}", recipient == null ? "" : recipient.Email },
                { "{Wettkampf}", campaign.CompetitionName },
                { "{Veranstalter}", campaign.HostClub },
                { "{Datum}", campaign.CompetitionDate == DateTime.MinValue ? "" : campaign.CompetitionDate.ToString("dd.MM.yyyy") },
                { "{Beginn}", campaign.StartTime },
                { "{Meldeschluss}", campaign.Deadline == DateTime.MinValue ? "" : campaign.Deadline.ToString("dd.MM.yyyy") },
                { "{Ort}", campaign.Venue },
                { "{Adresse}", campaign.Address },
                { "{Disziplinen}", campaign.Disciplines },
                { "{Startgeld}", campaign.EntryFee },
                { "{Zahlungsangaben}", campaign.PaymentDetails },
                { "{Ansprechpartner}", campaign.ContactPerson },
                { "{AntwortEmail}", campaign.ReplyEmail },
                { "{Hinweise}", campaign.Notes }
            };
            // Replacement is exact and case-sensitive, so {verein} stays as written. Null values
            // become "".
            foreach (KeyValuePair<string, string> item in values) text = text.Replace(item.Key, item.Value ?? "");
            return text;
        }

        /// <summary>
        /// The address invitations for this club go to.
        /// </summary>
        private string W2007ClubEmail(ClubDirectoryRecord club)
        {
            // The directory entry is only trimmed here; whether it is usable is decided by
            // W2007IsValidEmail where it is used.
            return club == null ? "" : (club.Email ?? "").Trim();
        }

        /// <summary>
        /// One plain address: local part, one "@", a domain with a dot, no spaces and no list
        /// separators.
        /// </summary>
        private bool W2007IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            string value = email.Trim();
            if (value.Any(char.IsWhiteSpace) || value.IndexOfAny(new[] { ',', ';', '<', '>', '"', '(', ')' }) >= 0) return false;
            int at = value.IndexOf('@');
            if (at < 1 || at != value.LastIndexOf('@')) return false;
            string domain = value.Substring(at + 1);
            // The domain must be at least three characters, contain a dot, and not start or end
            // with one or hold two in a row; "b.c" passes and "de" fails.
            if (domain.Length < 3 || !domain.Contains(".") || domain.StartsWith(".") || domain.EndsWith(".") || domain.Contains("..")) return false;
            // MailAddress must parse the value and give back the same address, ignoring case, so
            // any form it reads differently is refused.
            try { return string.Equals(new MailAddress(value).Address, value, StringComparison.OrdinalIgnoreCase); }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// 8.5 lists every club of the chosen campaign with dispatch, response and reminder
        /// state; 8.6 (reminders) lists only clubs that have not answered yet. Invitations can be
        /// issued again, reminders created and the campaign archived; changes are saved.
        /// </summary>
        private void ShowW2007CampaignOverview(bool reminders)
        {
            // With no campaigns, the dialog is not opened at all.
            if (!data.InvitationCampaigns.Any(x => x != null)) { W500Localization.ShowMessage("Es gibt noch keine Einladungsdurchläufe."); return; }
            using (Form form = new Form())
            {
                form.Text = reminders ? "8.6 " + W2007Text.T("Erinnerungen und Fristen") : "8.5 " + W2007Text.T("Versandstatus und Rückmeldungen");
                form.StartPosition = FormStartPosition.CenterParent; form.Size = new Size(1180, 720); form.MinimumSize = new Size(900, 560);
                ComboBox campaigns = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Height = 32 };
                Label info = new Label { Dock = DockStyle.Top, Height = 34, TextAlign = ContentAlignment.MiddleLeft, Tag = "NO_LOCALIZE" };
                // The grid is read-only and allows selecting several rows, which the reminder
                // action uses for a multi-club choice.
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true };
                grid.Columns.Add("Club", W2007Text.T("Verein")); grid.Columns.Add("Email", "E-Mail"); grid.Columns.Add("Dispatch", W2007Text.T("Versandstatus")); grid.Columns.Add("Response", W2007Text.T("Rückmeldung")); grid.Columns.Add("Reminder", W2007Text.T("Erinnerung")); grid.Columns.Add("Error", W2007Text.T("Fehler")); grid.Columns.Add("Updated", W2007Text.T("Geändert"));
                // The combo holds W2007CampaignChoice wrappers; no selection gives null.
                Func<InvitationCampaignRecord> selected = () => (campaigns.SelectedItem as W2007CampaignChoice)?.Campaign;
                Action fillCampaigns = () =>
                {
                    campaigns.Items.Clear();
                    // Newest campaign first. Setting SelectedIndex raises SelectedIndexChanged,
                    // which fills the grid because the handler is attached before the first call.
                    foreach (InvitationCampaignRecord campaign in data.InvitationCampaigns.Where(x => x != null).OrderByDescending(x => x.CreatedAt)) campaigns.Items.Add(new W2007CampaignChoice(campaign));
                    if (campaigns.Items.Count > 0) campaigns.SelectedIndex = 0; else grid.Rows.Clear();
                };
                Action fillRecipients = () =>
                {
                    grid.Rows.Clear();
                    InvitationCampaignRecord campaign = selected();
                    if (campaign == null) { info.Text = ""; return; }
                    info.Text = campaign.CompetitionName + " | " + campaign.CompetitionDate.ToString("dd.MM.yyyy") + " | " + W2007Text.T("Meldeschluss") + " " + campaign.Deadline.ToString("dd.MM.yyyy") + " | " + campaign.OutputMode;
                    // In reminder mode, clubs that have already answered are hidden.
                    foreach (InvitationRecipientRecord recipient in campaign.Recipients.Where(x => x != null && (!reminders || !W2007HasAnswered(x))))
                    {
                        int index = grid.Rows.Add(recipient.ClubName, recipient.Email, recipient.DispatchStatus, recipient.ResponseStatus, recipient.ReminderStatus, recipient.Error, recipient.UpdatedAt.ToString("dd.MM.yyyy HH:mm"));
                        // The row Tag carries the recipient, so a selected row maps back to the
                        // record that is changed.
                        grid.Rows[index].Tag = recipient;
                    }
                    // No row starts selected; this matters because the reminder action treats an
                    // empty selection as all unanswered clubs.
                    grid.ClearSelection();
                };
                campaigns.SelectedIndexChanged += (s, e) => fillRecipients();
                Func<List<InvitationRecipientRecord>> chosen = () => grid.SelectedRows.Cast<DataGridViewRow>().Select(x => x.Tag as InvitationRecipientRecord).Where(x => x != null).ToList();
                // The change runs and the data is saved. The grid is refilled even after an error,
                // so partly applied changes become visible.
                Action<Action> saveAfter = change =>
                {
                    try { change(); SaveData(); }
                    catch (Exception ex) { W500Localization.ShowMessage(ex.Message, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    fillRecipients();
                };
                Button resend = MakeButton(W2007Text.T("Einladung erneut ausgeben"), (s, e) =>
                {
                    InvitationCampaignRecord campaign = selected(); List<InvitationRecipientRecord> list = chosen();
                    // Resending handles exactly one club; zero or several selected rows are
                    // refused.
                    if (campaign == null || list.Count != 1) { W500Localization.ShowMessage("Bitte genau einen Verein auswählen."); return; }
                    saveAfter(() => ResendW2007Invitation(campaign, list[0]));
                }, !reminders);
                // Without a selection the reminder goes to every club that has not answered yet.
                Button remind = MakeButton(W2007Text.T("Erinnerung erstellen/senden"), (s, e) =>
                {
                    InvitationCampaignRecord campaign = selected(); if (campaign == null) return;
                    List<InvitationRecipientRecord> list = chosen();
                    // Covers the case where the grid shows clubs but none is selected.
                    if (list.Count == 0) list = campaign.Recipients.Where(x => x != null && !W2007HasAnswered(x)).ToList();
                    if (list.Count == 0) { W500Localization.ShowMessage("Alle Vereine haben bereits geantwortet."); return; }
                    saveAfter(() => SendW2007Reminders(campaign, list));
                }, reminders);
                Button archive = MakeButton(W2007Text.T("Archivieren"), (s, e) =>
                {
                    InvitationCampaignRecord campaign = selected(); if (campaign == null) return;
                    // The campaign list is refilled only when archiving reports success.
                    if (ArchiveW2007Campaign(campaign)) fillCampaigns();
                }, false);
                Button back = MakeButton("← " + W2007Text.T("Zurück"), (s, e) => form.Close(), false);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                // In a right-to-left flow the first control added sits at the right edge, so Back
                // ends up rightmost.
                buttons.Controls.Add(back); buttons.Controls.Add(archive); buttons.Controls.Add(remind); buttons.Controls.Add(resend);
                // The Fill grid is added first, so it takes only the space left once the bottom
                // buttons and the top combo and label are docked.
                form.Controls.Add(grid); form.Controls.Add(info); form.Controls.Add(campaigns); form.Controls.Add(buttons);
                fillCampaigns();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// A club has answered once it accepted, declined or sent its starter list.
        /// </summary>
        private static bool W2007HasAnswered(InvitationRecipientRecord recipient)
        {
            // The compare is exact and case-sensitive; any other status, including "Rückmeldung
            // ausstehend" and blank, counts as not answered.
            return recipient.ResponseStatus == "zugesagt" || recipient.ResponseStatus == "abgesagt" || recipient.ResponseStatus == "Starterliste eingegangen";
        }
    }
}
