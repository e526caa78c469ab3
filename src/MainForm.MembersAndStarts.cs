/*
 * Builds the main form's members-and-starts dialog and the helpers around it. The helpers match
 * imported CSV rows to existing members, normalize date and discipline text, ask for one line of
 * text, show a read-only text preview, and open the default mail client with recipients in BCC.
 * The members dialog fills two grids from data.Members and data.StartRegistrations, and the button
 * handlers find records again through a hidden Id column at index 9. After an import or a deletion
 * the dialog closes and reopens itself so its rows and tab counts are rebuilt. A transfer closes
 * it and refreshes the participant views instead.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.IO.Compression;
using System.Globalization;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using Microsoft.Win32;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Tries three keys in order. First the federation number across all clubs, then the member
        /// number within the given club, then first and last name within the club plus the birth
        /// date when the row has one. For example, a row with no Verbandsnummer, Mitgliedsnummer
        /// "17" and club "SV A" finds member 17 of SV A and ignores a member 17 of another club.
        /// All comparisons ignore case. Returns null when nothing matches.
        /// </summary>
        private MemberRecord FindExistingMember(Dictionary<string, string> row, string club)
        {
            string federation = Value(row, "Verbandsnummer");
            string memberNo = Value(row, "Mitgliedsnummer");
            string first = Value(row, "Vorname");
            string last = Value(row, "Nachname");
            // The birth date is normalized first, so a spreadsheet serial such as "30000" is
            // compared as "18.02.1982", the same text form NormalizeDateText produces.
            string birth = NormalizeDateText(Value(row, "Geburtsdatum"));
            if (!string.IsNullOrWhiteSpace(federation))
            {
                // This key has no club condition, so the member returned may belong to a different
                // club than the row.
                var m = data.Members.FirstOrDefault(x => string.Equals(x.FederationNumber, federation, StringComparison.OrdinalIgnoreCase));
                if (m != null) return m;
            }
            if (!string.IsNullOrWhiteSpace(memberNo))
            {
                var m = data.Members.FirstOrDefault(x => string.Equals(x.MemberNumber, memberNo, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Club, club, StringComparison.OrdinalIgnoreCase));
                if (m != null) return m;
            }
            // With an empty birth date any stored date passes, so among members of one club with
            // the same name the first in list order wins.
            return data.Members.FirstOrDefault(x => string.Equals(x.FirstName, first, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.LastName, last, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(birth) || string.Equals(x.BirthDate, birth, StringComparison.OrdinalIgnoreCase))
                && string.Equals(x.Club, club, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A null row, a missing key and a null value all give "". Otherwise the value comes back
        /// trimmed. Key matching follows the dictionary's own comparer.
        /// </summary>
        private string Value(Dictionary<string, string> row, string key)
        {
            string value;
            return row != null && row.TryGetValue(key, out value) ? (value ?? "").Trim() : "";
        }

        /// <summary>
        /// Merge rule for updates. A blank or whitespace new value keeps the old one, with null
        /// turned into "". Any other new value replaces it, trimmed. The old value is returned
        /// untrimmed.
        /// </summary>
        private string Prefer(string newValue, string oldValue)
        {
            return string.IsNullOrWhiteSpace(newValue) ? oldValue ?? "" : newValue.Trim();
        }

        private static bool TryParseStableDate(string value, out DateTime date)
        {
            // Only the patterns in StableImportedDateFormats are accepted, and the invariant
            // culture keeps the result independent of the machine's regional settings.
            return DateTime.TryParseExact((value ?? "").Trim(), StableImportedDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date);
        }

        private string NormalizeDateText(string value)
        {
            // Blank input gives "" rather than null.
            if (string.IsNullOrWhiteSpace(value)) return "";
            DateTime d;
            // A string matching one of the fixed patterns is rewritten as dd.MM.yyyy, so equal
            // dates in different source formats compare equal as text.
            if (TryParseStableDate(value, out d)) return d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            double oa;
            // Numbers are read as OLE Automation dates, the day counts spreadsheets store. The
            // exclusive range keeps "0" and "1" as plain text, and 30000 becomes 18.02.1982. Any
            // fraction is a time of day, which the output format drops.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out oa) && oa > 1 && oa < 100000)
            {
                // If the conversion throws, the error is swallowed and the trimmed input is
                // returned below.
                try { return DateTime.FromOADate(oa).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture); } catch { }
            }
            // Text that is neither a known pattern nor a number in range passes through unchanged
            // apart from trimming.
            return value.Trim();
        }

        private string NormalizeDisciplineCode(string value)
        {
            // Upper-cases with the invariant culture and removes every whitespace run, so " kk 50
            // " and "KK50" both become "KK50". Null becomes "".
            return System.Text.RegularExpressions.Regex.Replace((value ?? "").Trim().ToUpperInvariant(), @"\s+", "");
        }

        /// <summary>
        /// Normalizes both sides, so spacing and case differences in stored codes do not matter.
        /// The built-in disciplines are checked first, then the custom ones.
        /// </summary>
        private bool IsKnownDisciplineCode(string code)
        {
            string normalized = NormalizeDisciplineCode(code);
            if (disciplines.Values.Any(x => NormalizeDisciplineCode(x.Code) == normalized)) return true;
            return data.CustomDisciplines.Any(x => NormalizeDisciplineCode(x.Code) == normalized);
        }

        /// <summary>
        /// Returns the trimmed text on OK. Cancel or closing the window returns "", so callers
        /// cannot tell a cancel apart from an empty entry.
        /// </summary>
        private string PromptText(string title, string labelText, string initial)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.StartPosition = FormStartPosition.CenterParent;
                f.Size = new Size(560, 175);
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(14) };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.Controls.Add(new Label { Text = labelText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
                var text = NewText(); text.Text = initial ?? "";
                layout.Controls.Add(text, 0, 1);
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                var ok = MakeButton("Übernehmen", null, true);
                var cancel = MakeButton("Abbrechen", null, false);
                // DialogResult is set before Close so that ShowDialogPrepared returns the result
                // of the button actually pressed.
                ok.Click += delegate { f.DialogResult = DialogResult.OK; f.Close(); };
                cancel.Click += delegate { f.DialogResult = DialogResult.Cancel; f.Close(); };
                buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
                layout.Controls.Add(buttons, 0, 2);
                f.Controls.Add(layout);
                // Enter triggers OK and Escape triggers cancel.
                f.AcceptButton = ok; f.CancelButton = cancel;
                return W400ThemeManager.ShowDialogPrepared(f, this) == DialogResult.OK ? text.Text.Trim() : "";
            }
        }

        private void ShowTextPreview(string title, string text)
        {
            using (Form f = new Form())
            {
                // A translation counts as found when ProgramText returns text that differs
                // ordinally from the input.
                string translatedTitle = W500Localization.ProgramText(title);
                if (string.Equals(translatedTitle, title, StringComparison.Ordinal))
                {
                    // If the whole title has no translation, only the part before the first " - "
                    // is translated and the rest is kept. For example, "Bericht - Verein X"
                    // becomes the translated "Bericht" followed by " - Verein X". A separator at
                    // index 0 is ignored.
                    int separatorIndex = title == null ? -1 : title.IndexOf(" - ", StringComparison.Ordinal);
                    if (separatorIndex > 0)
                    {
                        string prefix = title.Substring(0, separatorIndex);
                        string translatedPrefix = W500Localization.ProgramText(prefix);
                        if (!string.Equals(translatedPrefix, prefix, StringComparison.Ordinal))
                            translatedTitle = translatedPrefix + title.Substring(separatorIndex);
                    }
                }
                f.Text = translatedTitle;
                f.StartPosition = FormStartPosition.CenterParent;
                f.Size = new Size(780, 620); f.MinimumSize = new Size(620, 460);
                // The preview text is also passed through ProgramText, and it is read-only, so the
                // user can select and copy but not edit.
                var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true, Font = new Font("Segoe UI", 10), BackColor = Color.White, Text = W500Localization.ProgramText(text) };
                f.Controls.Add(box);
                W400ThemeManager.ShowDialogPrepared(f, this);
            }
        }

        /// <summary>
        /// Every data change closes this form and, where noted, opens a fresh one. Nothing here
        /// updates the grids in place.
        /// </summary>
        private void ShowMembersAndStarts()
        {
            using (Form f = new Form())
            {
                f.Text = W500Localization.ProgramText("Mitglieder und gemeldete Starts – ") + VersionText;
                f.StartPosition = FormStartPosition.CenterParent;
                f.AutoScaleMode = AutoScaleMode.Dpi;
                f.AutoScroll = false;
                W5209ResponsiveLayout.SuppressOuterFormScroll(f);
                f.Size = new Size(1180, 760); f.MinimumSize = new Size(900, 600);

                var root = new TableLayoutPanel
                {
                    Name = "WMembersRoot",
                    Dock = DockStyle.Fill,
                    RowCount = 2,
                    ColumnCount = 1,
                    Padding = new Padding(10),
                    AutoScroll = false
                };
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                // The fixed bottom row holds three rows of action buttons.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 126));

                var tabs = new TabControl { Dock = DockStyle.Fill };
                // The tab captions show counts taken at construction time. They change only when
                // the dialog is reopened.
                var memberPage = new TabPage("Schützen (" + data.Members.Count + ")");
                var memberGrid = NewGrid();
                memberGrid.Name = "WMembersGrid";
                memberGrid.BorderStyle = BorderStyle.None;
                memberGrid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
                memberGrid.MultiSelect = true;
                foreach (var col in new[] { "Name", "Verein", "Geburtsdatum", "Geschlecht", "Mitgliedsnr.", "Verbandsnr.", "E-Mail", "Telefon", "Aktiv", "Id" })
                    memberGrid.Columns.Add(col, col);
                // The hidden Id column must stay at index 9, because the email and delete handlers
                // read Cells[9].
                memberGrid.Columns[9].Visible = false;
                // Members are listed by club, then last name, then first name.
                foreach (var m in data.Members.OrderBy(x => x.Club).ThenBy(x => x.LastName).ThenBy(x => x.FirstName))
                    memberGrid.Rows.Add(m.FullName, m.Club, m.BirthDate, m.Gender, m.MemberNumber, m.FederationNumber, m.Email, m.Phone, m.Active ? "Ja" : "Nein", m.Id);
                memberPage.Controls.Add(memberGrid);

                var startsPage = new TabPage("Starts (" + data.StartRegistrations.Count + ")");
                var startGrid = NewGrid();
                startGrid.BorderStyle = BorderStyle.None;
                startGrid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
                foreach (var col in new[] { "Wettkampf", "Datum", "Schütze", "Verein", "Disziplin", "Ausführung", "Visierung", "Mannschaft", "Bemerkung", "Id" })
                    startGrid.Columns.Add(col, col);
                startGrid.Columns[9].Visible = false;
                // The newest competitions come first. A start with DateTime.MinValue as its date
                // shows an empty date cell.
                foreach (var s in data.StartRegistrations.OrderByDescending(x => x.CompetitionDate).ThenBy(x => x.DisciplineCode))
                {
                    // The member is looked up linearly for each start. A start whose member Id
                    // matches no member shows "Unbekannt".
                    var m = data.Members.FirstOrDefault(x => x.Id == s.MemberId);
                    // The Verein column shows the start's GuestClub, not the member's club.
                    startGrid.Rows.Add(s.CompetitionName, s.CompetitionDate == DateTime.MinValue ? "" : s.CompetitionDate.ToString("dd.MM.yyyy"), m == null ? "Unbekannt" : m.FullName, s.GuestClub, s.DisciplineCode, s.Execution, s.Sight, s.Team, s.Note, s.Id);
                }
                startsPage.Controls.Add(startGrid);
                tabs.TabPages.Add(memberPage);
                tabs.TabPages.Add(startsPage);

                root.Controls.Add(tabs, 0, 0);

                var actions = new TableLayoutPanel
                {
                    Name = "WMembersActions",
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 3,
                    GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
                    AutoScroll = false,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                for (int i = 0; i < 3; i++) actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f / 3.0f));

                var importMembers = MakeButton("Mitglieder-CSV importieren", null, false);
                // The dialog reopens only when ImportMembersCsv reports success. The new dialog
                // opens from inside this handler, so the closed form is disposed only after the
                // new one returns.
                importMembers.Click += delegate { if (ImportMembersCsv()) { f.Close(); ShowMembersAndStarts(); } };
                var emailMembers = MakeButton("E-Mail an Mitglieder", null, false);
                // MultiSelect is on, so every selected row's Id is collected and rows with a blank
                // Id are skipped.
                emailMembers.Click += delegate
                {
                    var selectedIds = new List<string>();
                    foreach (DataGridViewRow row in memberGrid.SelectedRows)
                    {
                        string rid = Convert.ToString(row.Cells[9].Value);
                        if (!string.IsNullOrWhiteSpace(rid)) selectedIds.Add(rid);
                    }
                    ShowMemberEmailComposer(f, selectedIds);
                };
                var transfer = MakeButton("Passende Starts in aktuellen Wettkampf übernehmen", null, true);
                // The dialog closes and the participant views refresh only when at least one start
                // was transferred.
                transfer.Click += delegate { if (TransferMatchingStartsToCurrentCompetition() > 0) { f.Close(); RefreshParticipantViews(); } };
                var deleteStart = MakeButton("Ausgewählten Start löschen", null, false);
                deleteStart.Click += delegate
                {
                    // Read-only mode blocks deletion before any selection is checked.
                    if (readOnlyMode) { ShowExpiredNotice(); return; }
                    // Deletion needs the starts tab to be active. Only the first selected row is
                    // used.
                    if (!ReferenceEquals(tabs.SelectedTab, startsPage) || startGrid.SelectedRows.Count == 0) return;
                    string id = Convert.ToString(startGrid.SelectedRows[0].Cells[9].Value);
                    var s = data.StartRegistrations.FirstOrDefault(x => x.Id == id);
                    // The start is removed and saved only after W343DeletionSafety.Confirm agrees.
                    // The dialog is then reopened to rebuild the grid and the count.
                    if (s != null && W343DeletionSafety.Confirm(f, "Gemeldeten Start endgültig löschen", "Wettkampf: " + s.CompetitionName + "\r\nDisziplin: " + s.DisciplineCode, "Abhängige Startdatensätze: 1"))
                    {
                        data.StartRegistrations.Remove(s);
                        SaveData();
                        f.Close();
                        ShowMembersAndStarts();
                    }
                };
                var back = MakeButton("← Zurück", null, false);
                back.Click += delegate { f.Close(); };

                // The five buttons go into the 2×3 grid at column i % 2, row i / 2. "Zurück"
                // (index 4) lands at column 0, row 2, and the cell beside it stays empty.
                var actionButtons = new[] { importMembers, emailMembers, transfer, deleteStart, back };
                for (int i = 0; i < actionButtons.Length; i++)
                {
                    var b = actionButtons[i];
                    // Turning off AutoSize and the minimum size lets each docked button stretch
                    // exactly to its cell.
                    b.AutoSize = false;
                    b.MinimumSize = Size.Empty;
                    b.Dock = DockStyle.Fill;
                    b.Margin = new Padding(4, 3, 4, 3);
                    actions.Controls.Add(b, i % 2, i / 2);
                }
                root.Controls.Add(actions, 0, 1);

                f.Controls.Add(root);
                W400ThemeManager.ShowDialogPrepared(f, this);
            }
        }

        private void ShowMemberEmailComposer(IWin32Window owner, IEnumerable<string> preselectedIds)
        {
            // Only active members with a non-blank email are offered. The list order here is the
            // item order of the checked list, and the handlers map item indexes straight back into
            // candidates.
            var candidates = data.Members
                .Where(x => x != null && x.Active && !string.IsNullOrWhiteSpace(x.Email))
                .OrderBy(x => x.Club).ThenBy(x => x.LastName).ThenBy(x => x.FirstName)
                .ToList();
            // With no candidates, the dialog is never built and only a notice is shown.
            if (candidates.Count == 0)
            {
                W500Localization.ShowMessage("Es sind keine aktiven Mitglieder mit E-Mail-Adresse vorhanden.", "Keine Empfänger", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Preselected Ids are compared ignoring case. Ids of inactive members or members
            // without an email are simply not shown.
            var preselected = new HashSet<string>(preselectedIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            using (Form f = new Form())
            {
                f.Text = W500Localization.ProgramText("Mitglieder per E-Mail informieren");
                f.StartPosition = FormStartPosition.CenterParent;
                f.Size = new Size(900, 720);
                f.MinimumSize = new Size(760, 600);
                var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(12) };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
                root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Empfänger werden aus Datenschutzgründen im BCC-Feld eingetragen. Der Versand erfolgt erst nach deiner Bestätigung im normalen E-Mail-Programm.", TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
                var recipients = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, Font = new Font("Segoe UI", 9.5f) };
                for (int i = 0; i < candidates.Count; i++)
                {
                    var m = candidates[i];
                    // Each item is checked at creation when its member Id was preselected.
                    recipients.Items.Add(m.FullName + " · " + m.Club + " · " + m.Email, preselected.Contains(m.Id));
                }
                root.Controls.Add(recipients, 0, 1);

                var selectButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 7, 0, 0) };
                var allButton = MakeButton("Alle aktiven auswählen", null, false);
                allButton.Click += delegate { for (int i = 0; i < recipients.Items.Count; i++) recipients.SetItemChecked(i, true); };
                var noneButton = MakeButton("Auswahl aufheben", null, false);
                noneButton.Click += delegate { for (int i = 0; i < recipients.Items.Count; i++) recipients.SetItemChecked(i, false); };
                var clubButton = MakeButton("Nur Gastgeberverein", null, false);
                clubButton.Click += delegate
                {
                    // The host club comes from the current competition, or from the default
                    // setting when no competition is open. Matching members are checked and all
                    // others are unchecked.
                    string host = current == null ? data.Settings.DefaultHostClub : current.HostClub;
                    for (int i = 0; i < candidates.Count; i++) recipients.SetItemChecked(i, string.Equals(candidates[i].Club ?? "", host ?? "", StringComparison.OrdinalIgnoreCase));
                };
                selectButtons.Controls.Add(allButton); selectButtons.Controls.Add(noneButton); selectButtons.Controls.Add(clubButton);
                root.Controls.Add(selectButtons, 0, 2);
                // 92 matches the fixed height of this row in root.
                W5209ResponsiveLayout.BindWrappedFlowHeight(selectButtons, 92);

                var composer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(0, 6, 0, 0) };
                composer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
                composer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                composer.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                composer.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                composer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                var preset = NewCombo();
                preset.Items.AddRange(new object[] { "Freier Betreff", "Turnierhinweis", "Arbeitseinsatz am Schießstand" });
                preset.SelectedIndex = 0;
                var subject = NewText();
                var body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 10) };
                // Picking a template sets only the subject. The body is left alone, and "Freier
                // Betreff" (index 0) changes nothing.
                preset.SelectedIndexChanged += delegate
                {
                    if (preset.SelectedIndex == 1) subject.Text = W500Localization.ProgramText("Anstehendes Turnier");
                    else if (preset.SelectedIndex == 2) subject.Text = W500Localization.ProgramText("Arbeitseinsatz am Schießstand");
                };
                composer.Controls.Add(NewRightLabel("Vorlage"), 0, 0); composer.Controls.Add(preset, 1, 0);
                composer.Controls.Add(NewRightLabel("Betreff"), 0, 1); composer.Controls.Add(subject, 1, 1);
                composer.Controls.Add(NewRightLabel("Nachricht"), 0, 2); composer.Controls.Add(body, 1, 2);
                root.Controls.Add(composer, 0, 3);

                var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 9, 0, 0) };
                var close = MakeButton("Schließen", null, false);
                close.Click += delegate { f.Close(); };
                var sendButton = MakeButton("Im E-Mail-Programm öffnen", null, true);
                sendButton.Click += delegate
                {
                    List<string> selectedEmails = new List<string>();
                    // CheckedIndices map back to candidates through the shared index. Addresses
                    // are trimmed, and blank ones and duplicates are removed, ignoring case.
                    foreach (int idx in recipients.CheckedIndices) selectedEmails.Add(candidates[idx].Email.Trim());
                    selectedEmails = selectedEmails.Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (selectedEmails.Count == 0)
                    {
                        W500Localization.ShowMessage("Bitte mindestens einen Empfänger auswählen.", "Keine Empfänger", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // The mailto URL has no To address. All recipients go into bcc, joined by
                    // commas before escaping, so the commas become %2C. Subject and body are fully
                    // escaped, which turns line breaks into %0D%0A.
                    string url = "mailto:?bcc=" + Uri.EscapeDataString(string.Join(",", selectedEmails))
                        + "&subject=" + Uri.EscapeDataString(subject.Text.Trim())
                        + "&body=" + Uri.EscapeDataString(body.Text);
                    try
                    {
                        // UseShellExecute hands the URL to whatever program is registered for
                        // mailto.
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        // As a fallback the addresses are copied to the clipboard, separated by
                        // semicolons. A clipboard failure is ignored, and the message shown next
                        // reflects that with "nach Möglichkeit".
                        try { Clipboard.SetText(string.Join(";", selectedEmails)); } catch { }
                        W500Localization.ShowMessage("Das Standard-E-Mail-Programm konnte nicht geöffnet werden. Die BCC-Adressen wurden nach Möglichkeit in die Zwischenablage kopiert.\n\n" + ex.Message, "E-Mail-Programm nicht verfügbar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                bottom.Controls.Add(close); bottom.Controls.Add(sendButton);
                root.Controls.Add(bottom, 0, 4);

                f.Controls.Add(root);
                W400ThemeManager.ShowDialogPrepared(f, owner);
            }
        }
    }
}
