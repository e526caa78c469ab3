/*
 * Lets the user revise a stored mobile session record through a modal dialog, and browse
 * championship-type records in a filtered grid. The browser builds a shooter combo, period
 * controls and a read-only grid. One shared refresh delegate refills the grid whenever a filter
 * changes, and the edit button passes a single selected row to W1101EditMobileSession and then
 * refreshes. The editor parses the record's stored snapshot JSON, lets the user overwrite chosen
 * fields, validates the changed snapshot, and writes back only when the canonical hash differs
 * from the stored checksum. Before writing it takes a safety backup and clones the in-memory data,
 * so that a failure can be handed to the recovery routine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm
    {
        /// <summary>
        /// Edits a session by changing its parsed snapshot inside the dialog, then commits
        /// snapshot, checksum, revision and derived fields to the session and saves. In client mode
        /// or with a null session it returns silently; in read-only mode it shows the expiry notice
        /// instead.
        /// </summary>
        private void W1101EditMobileSession(MobileSessionRecord session)
        {
            if (readOnlyMode)
            {
                ShowExpiredNotice();
                return;
            }

            if (W6100MultiUser.ClientModeSelected || session == null)
            {
                return;
            }

            // Without stored snapshot JSON there is nothing to edit against, so the user gets a
            // message and nothing changes.
            if (String.IsNullOrEmpty(session.SessionSnapshotJson))
            {
                W500Localization.ShowMessage("Für eine sichere Rückkorrektur ist ein erweitertes BM-SMX-Paket mit unveränderlichem Regelsnapshot erforderlich.");
                return;
            }

            // Declared outside the try so the outer catch can pass it to W1101RecoverExchange. It
            // stays null for any failure before the clone below, such as a parse error, a
            // cancelled dialog or a failing backup.
            AppData rollbackData = null;
            try
            {
                // The save handler changes this parsed node in place, and it is later serialized
                // back to the session, so the dialog edits this object directly.
                SmxJsonNode snapshot = SmxJsonParser.Parse(session.SessionSnapshotJson);

                using (Form dialog = new Form())
                {
                    dialog.Text = W500Localization.ProgramText("BM-Datensatz korrigieren");
                    dialog.Size = new System.Drawing.Size(740, 620);
                    dialog.MinimumSize = new System.Drawing.Size(640, 520);
                    dialog.StartPosition = FormStartPosition.CenterParent;

                    TableLayoutPanel layout = new TableLayoutPanel();
                    layout.Dock = DockStyle.Fill;
                    layout.ColumnCount = 2;
                    layout.AutoScroll = true;
                    layout.Padding = new Padding(15);
                    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
                    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));

                    // Only "meisterschaft" sessions expose the event fields; every other type gets
                    // only the note. keys and labels are parallel arrays, so index i of one must
                    // describe index i of the other.
                    string[] keys = session.Type == "meisterschaft"
                        ? new string[] { "eventName", "eventOrganizer", "eventLocation", "championshipLevel", "placement", "participantCount", "note" }
                        : new string[] { "note" };
                    string[] labels = session.Type == "meisterschaft"
                        ? new string[] { "Veranstaltung", "Veranstalter", "Ort", "Meisterschaftsebene/Turnierart", "Platzierung", "Teilnehmerzahl", "Bemerkung" }
                        : new string[] { "Bemerkung" };

                    // Keyed by snapshot field name; the save handler walks this dictionary to
                    // write each text box back into the snapshot.
                    Dictionary<string, TextBox> inputs = new Dictionary<string, TextBox>();
                    for (int i = 0; i < keys.Length; i++)
                    {
                        TextBox box = new TextBox();
                        box.Text = SmxString(snapshot, keys[i]);
                        box.Dock = DockStyle.Fill;
                        box.MaxLength = 4000;
                        inputs[keys[i]] = box;
                        // Row i holds the label in column 0 and the text box in column 1. The
                        // withdraw checkbox then takes row keys.Length, directly after the last
                        // field.
                        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                        layout.Controls.Add(new Label { Text = W500Localization.ProgramText(labels[i]), Dock = DockStyle.Fill }, 0, i);
                        layout.Controls.Add(box, 1, i);
                    }

                    CheckBox withdraw = new CheckBox();
                    withdraw.Text = W500Localization.ProgramText("Datensatz zurückziehen");
                    // Starts from the session's current status, so leaving the box untouched keeps
                    // the record's withdrawal state.
                    withdraw.Checked = W1101Exchange.IsWithdrawn(session.RecordStatus);
                    withdraw.AutoSize = true;
                    layout.Controls.Add(withdraw, 1, keys.Length);

                    Label hint = new Label();
                    hint.Dock = DockStyle.Bottom;
                    hint.Height = 80;
                    hint.Padding = new Padding(12);
                    hint.Text = W500Localization.ProgramText("Diese Korrektur erstellt eine neue Revision. Ergebniswerte und historische Regeln bleiben erhalten. Vor dem Speichern wird eine vollständige Sicherung erstellt; anschließend ist ein persönliches SMX-Rückpaket möglich.");

                    FlowLayoutPanel buttons = new FlowLayoutPanel();
                    buttons.Dock = DockStyle.Bottom;
                    buttons.Height = 52;
                    buttons.FlowDirection = FlowDirection.RightToLeft;
                    Button cancel = new Button();
                    cancel.Text = W500Localization.ProgramText("Abbrechen");
                    cancel.DialogResult = DialogResult.Cancel;
                    cancel.AutoSize = true;
                    Button save = new Button();
                    save.Text = W500Localization.ProgramText("Neue Revision speichern");
                    save.AutoSize = true;

                    // Validation happens on click. On any exception the message is shown and
                    // DialogResult stays unset, so the dialog remains open for correction. Fields
                    // written before the failing one stay changed in the snapshot, which only
                    // takes effect if the user later saves successfully.
                    save.Click += delegate
                    {
                        try
                        {
                            foreach (KeyValuePair<string, TextBox> pair in inputs)
                            {
                                string value = pair.Value.Text.Trim();
                                // Placement and participant count are stored as numbers when
                                // filled and as an empty string when blank. NumberStyles.None with
                                // the invariant culture accepts plain digits only: "12" parses,
                                // while "-3", "+3", "1.000" or "1,5" raise InvalidDataException.
                                // So does any value above Int32.MaxValue.
                                if (pair.Key == "placement" || pair.Key == "participantCount")
                                {
                                    if (value != "")
                                    {
                                        int parsedInt;
                                        if (!Int32.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsedInt))
                                        {
                                            throw new InvalidDataException("Platzierung/Teilnehmerzahl müssen ganze Zahlen sein.");
                                        }
                                        W1101Exchange.Set(snapshot, pair.Key, W1101Exchange.Number(parsedInt));
                                    }
                                    else
                                    {
                                        W1101Exchange.Set(snapshot, pair.Key, W1101Exchange.String(value));
                                    }
                                }
                                else
                                {
                                    W1101Exchange.Set(snapshot, pair.Key, W1101Exchange.String(value));
                                }
                            }

                            // Status is written as one of two literal values taken from the
                            // checkbox. ValidateSnapshot then checks the whole snapshot before the
                            // dialog may close with OK.
                            W1101Exchange.Set(snapshot, "recordStatus", W1101Exchange.String(withdraw.Checked ? "zurueckgezogen" : "aktiv"));
                            W1101Exchange.ValidateSnapshot(snapshot);
                            dialog.DialogResult = DialogResult.OK;
                        }
                        catch (Exception error)
                        {
                            W500Localization.ShowMessage(error.Message);
                        }
                    };

                    buttons.Controls.Add(cancel);
                    buttons.Controls.Add(save);
                    dialog.Controls.Add(layout);
                    dialog.Controls.Add(hint);
                    dialog.Controls.Add(buttons);
                    dialog.CancelButton = cancel;

                    // Cancel, closing the window or any non-OK result leaves the session
                    // untouched.
                    if (W400ThemeManager.ShowDialogPrepared(dialog, this) != DialogResult.OK)
                    {
                        return;
                    }

                    // The hash of the canonical form is compared with the stored checksum. An
                    // equal hash means the edits produced no change in content, so no revision,
                    // backup or log entry is created.
                    string canonicalHash = W1101Exchange.Hash(W1101Exchange.Canonical(snapshot));
                    if (canonicalHash == session.ContentChecksum)
                    {
                        return;
                    }

                    // checked makes a revision already at Int32.MaxValue throw OverflowException.
                    // The outer catch receives it before any session field is written.
                    int newRevision = checked(session.Revision + 1);
                    // The backup and the clone come before every change to session. From here on,
                    // a failure reaches the outer catch with rollbackData set, so
                    // W1101RecoverExchange gets the pre-edit copy of data.
                    string safetyBackup = CreateW1703ImportSafetyBackup();
                    rollbackData = CloneW1800AppData(data);

                    // Stored JSON, checksum and revision are updated together, so the checksum
                    // always describes the stored snapshot it sits beside.
                    session.SessionSnapshotJson = snapshot.ToCompactJson(false);
                    session.ContentChecksum = canonicalHash;
                    session.Revision = newRevision;
                    session.ModifiedAt = DateTime.UtcNow;
                    session.SourceSystem = "MILELOR";
                    // Runs after the stored JSON is replaced, taking the edited snapshot as its
                    // source for the session.
                    W1101Exchange.ApplySnapshot(session, snapshot);
                    // While the box is checked, every saved correction stamps a fresh UTC
                    // timestamp with milliseconds and a trailing Z. An unchecked box clears the
                    // field to an empty string.
                    session.WithdrawnAt = withdraw.Checked ? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : "";

                    // Writes exactly one log entry per committed correction. It records the
                    // session id, the new revision, the content hash and the value returned by the
                    // safety backup call.
                    data.ImportLogs.Add(new ImportLogRecord
                    {
                        SourceSystem = "MILELOR",
                        ImportType = "SMX-Korrektur",
                        UpdatedRecords = 1,
                        Details = "Datensatz=" + session.Id + "; Revision=" + newRevision + "; Inhaltsprüfsumme=" + canonicalHash + "; Sicherung=" + safetyBackup
                    });
                    // If saving throws, the outer catch passes the cloned pre-edit data to the
                    // recovery routine.
                    SaveData();
                }
            }
            catch (Exception error)
            {
                // Covers parse, dialog, backup and save failures alike. The text returned by
                // W1101RecoverExchange is appended to the error message.
                W500Localization.ShowMessage(error.Message + W1101RecoverExchange(rollbackData, error, "SMX-Korrektur"), "SMX-Korrektur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the period filter: presets for 1, 3, 12 and 24 months, plus a free period at
        /// index 4. The default index 2 means 12 months, which matches the initial From value of
        /// today minus 12 months.
        /// </summary>
        private W1101PeriodControls W1101CreatePeriodControls()
        {
            W1101PeriodControls result = new W1101PeriodControls();
            result.Period = new ComboBox();
            result.Period.DropDownStyle = ComboBoxStyle.DropDownList;
            result.Period.Width = 150;
            result.Period.Tag = "NO_LOCALIZE";
            foreach (int months in new int[] { 1, 3, 12, 24 })
            {
                result.Period.Items.Add(W1101Text.F("Months", months));
            }
            result.Period.Items.Add(W1101Text.T("FreePeriod"));
            // This is set before the handler below is attached, so the handler does not run for
            // the default selection.
            result.Period.SelectedIndex = 2;

            result.From = new DateTimePicker();
            result.From.Format = DateTimePickerFormat.Short;
            result.From.Width = 125;
            result.From.Value = DateTime.Today.AddMonths(-12);
            result.To = new DateTimePicker();
            result.To.Format = DateTimePickerFormat.Short;
            result.To.Width = 125;
            result.To.Value = DateTime.Today;

            result.Panel = new FlowLayoutPanel();
            result.Panel.Dock = DockStyle.Fill;
            result.Panel.AutoScroll = true;
            result.Panel.WrapContents = true;
            result.Panel.Tag = "NO_LOCALIZE";
            result.Panel.Controls.AddRange(new Control[] { W1101FilterLabel("Period"), result.Period, W1101FilterLabel("From"), result.From, W1101FilterLabel("To"), result.To });

            result.Period.SelectedIndexChanged += delegate
            {
                // Index 4 is the free period, the only state in which the date pickers are
                // editable. For a preset the range ends today; index 1, for example, sets From to
                // Today.AddMonths(-3). The months array must stay in step with the list used to
                // build the items, and Math.Max guards against index -1. This handler is attached
                // before any subscriber added later, so the dates are already updated when those
                // later handlers run.
                bool free = result.Period.SelectedIndex == 4;
                result.From.Enabled = free;
                result.To.Enabled = free;
                if (!free)
                {
                    result.To.Value = DateTime.Today;
                    int[] months = new int[] { 1, 3, 12, 24 };
                    result.From.Value = DateTime.Today.AddMonths(-months[Math.Max(0, result.Period.SelectedIndex)]);
                }
            };
            // Disabled at start because the default selection is a preset, not the free period.
            result.From.Enabled = false;
            result.To.Enabled = false;
            return result;
        }

        /// <summary>
        /// Creates a filter caption whose text comes from W1101Text, with the same NO_LOCALIZE tag
        /// as the other filter controls.
        /// </summary>
        private static Label W1101FilterLabel(string key)
        {
            return new Label { Text = W1101Text.T(key), AutoSize = true, Margin = new Padding(7, 7, 4, 2), Tag = "NO_LOCALIZE" };
        }

        /// <summary>
        /// Fills the combo with an optional first entry that has no Member, followed by non-null,
        /// non-demo members sorted by last name, then first name. With includeAll the default
        /// selection is therefore the entry without a member.
        /// </summary>
        private ComboBox W1101ShooterCombo(bool includeAll)
        {
            ComboBox combo = new ComboBox();
            combo.Width = 310;
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Tag = "NO_LOCALIZE";
            if (includeAll)
            {
                combo.Items.Add(new W1101ShooterChoice());
            }

            foreach (MemberRecord member in (data.Members ?? new List<MemberRecord>()).Where(delegate(MemberRecord x) { return x != null && !x.IsDemo; }).OrderBy(delegate(MemberRecord x) { return x.LastName; }).ThenBy(delegate(MemberRecord x) { return x.FirstName; }))
            {
                combo.Items.Add(new W1101ShooterChoice { Member = member });
            }
            if (combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }
            return combo;
        }

        /// <summary>
        /// Maps the selection back to data.Members by case-insensitive Id, so a member object
        /// replaced in data since the combo was built is still found. Returns null for the entry
        /// without a member, for no selection, or for an id that is no longer present.
        /// </summary>
        private MemberRecord W1101CurrentMember(ComboBox combo)
        {
            W1101ShooterChoice choice = combo.SelectedItem as W1101ShooterChoice;
            if (choice == null || choice.Member == null)
            {
                return null;
            }

            return (data.Members ?? new List<MemberRecord>()).FirstOrDefault(delegate(MemberRecord x)
            {
                return x != null && String.Equals(x.Id, choice.Member.Id, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Each key becomes both the column name and, through W1101Text, the header. The "%" key is
        /// the one exception and keeps its literal header.
        /// </summary>
        private static DataGridView W1101NewGrid(params string[] columns)
        {
            DataGridView grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = true;
            grid.RowHeadersVisible = false;
            grid.AutoGenerateColumns = false;
            grid.Tag = "NO_LOCALIZE";
            foreach (string column in columns)
            {
                grid.Columns.Add(column, column == "%" ? "%" : W1101Text.T(column));
            }
            return grid;
        }

        /// <summary>
        /// The root layout has four fixed rows (hint, shooter, period, include checkbox), then the
        /// grid at 65%, the detail box at 35%, and a fixed button row.
        /// </summary>
        private void ShowW1101ExternalCompetitions()
        {
            using (Form form = new Form())
            {
                form.Text = W1101Text.T("Route.external");
                form.Size = new System.Drawing.Size(1160, 760);
                form.MinimumSize = new System.Drawing.Size(850, 580);
                form.StartPosition = FormStartPosition.CenterParent;
                form.AutoScaleMode = AutoScaleMode.Dpi;

                TableLayoutPanel root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.ColumnCount = 1;
                root.RowCount = 7;
                root.Padding = new Padding(12);
                root.Tag = "NO_LOCALIZE";
                foreach (float height in new float[] { 60, 42, 70, 52 })
                {
                    root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                }
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));

                Label hint = new Label { Text = W1101Text.T("ExternalHint"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" };
                ComboBox shooter = W1101ShooterCombo(true);
                FlowLayoutPanel row1 = new FlowLayoutPanel { Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" };
                row1.Controls.AddRange(new Control[] { W1101FilterLabel("Shooter"), shooter });
                W1101PeriodControls dates = W1101CreatePeriodControls();
                CheckBox include = new CheckBox { Text = W1101Text.T("ExternalInclude"), Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" };
                DataGridView grid = W1101NewGrid("Date", "Shooter", "Event", "Organizer", "Location", "Level", "Discipline", "Result", "Placement", "Participants", "Revision");
                TextBox detail = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Tag = "NO_LOCALIZE" };
                Button close = W1101UiSettings.NewButton("Close");
                Button returnToBm = W1101UiSettings.NewButton("ReturnToM");
                Button edit = W1101UiSettings.NewButton("EditEvent");
                Button printButton = W1101UiSettings.NewButton("PrintPdf");
                Button exportButton = W1101UiSettings.NewButton("ExportCsv");
                buttons.Controls.AddRange(new Control[] { close, returnToBm, edit, printButton, exportButton });

                root.Controls.Add(hint, 0, 0);
                root.Controls.Add(row1, 0, 1);
                root.Controls.Add(dates.Panel, 0, 2);
                root.Controls.Add(include, 0, 3);
                root.Controls.Add(grid, 0, 4);
                root.Controls.Add(detail, 0, 5);
                root.Controls.Add(buttons, 0, 6);

                // Suppresses the include handler while refresh sets Checked programmatically.
                // Without it, each refresh would write the member's setting back and trigger
                // another refresh.
                bool changing = false;
                Action refresh = delegate
                {
                    MemberRecord member = W1101CurrentMember(shooter);
                    changing = true;
                    // The checkbox is editable only when one member is chosen, outside read-only
                    // and client mode. It mirrors that member's stored flag.
                    include.Enabled = member != null && !readOnlyMode && !W6100MultiUser.ClientModeSelected;
                    include.Checked = member != null && member.ExternalResultsInOverallStatistics == true;
                    changing = false;
                    grid.Rows.Clear();
                    detail.Clear();
                    // A reversed range shows a message and leaves the grid empty.
                    if (dates.From.Value.Date > dates.To.Value.Date)
                    {
                        detail.Text = W1101Text.T("InvalidPeriod");
                        return;
                    }
                    // Keeps only championship-type sessions that are not withdrawn, ordered
                    // descending by their Date value before the date filter below runs.
                    IEnumerable<MobileSessionRecord> rows = (data.MobileSessions ?? new List<MobileSessionRecord>())
                        .Where(delegate(MobileSessionRecord x) { return x != null && W1101Performance.TypeKey(x.Type) == "meisterschaft" && !W1101Exchange.IsWithdrawn(x.RecordStatus); })
                        .OrderByDescending(delegate(MobileSessionRecord x) { return x.Date; });
                    foreach (MobileSessionRecord s in rows)
                    {
                        DateTime d;
                        // Skips sessions whose date cannot be parsed. Comparing .Date values makes
                        // the range inclusive on both ends and ignores the time of day.
                        if (!W1101Performance.TryDate(s.Date, out d) || d.Date < dates.From.Value.Date || d.Date > dates.To.Value.Date)
                        {
                            continue;
                        }
                        // With a member chosen, MemberId must match case-insensitively. With the
                        // entry without a member, member is null and every shooter's sessions are
                        // shown.
                        if (member != null && !String.Equals(member.Id, s.MemberId, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        int rowIndex = grid.Rows.Add(d.ToShortDateString(), s.SenderName, s.EventName, s.EventOrganizer, s.EventLocation, s.ChampionshipLevel, SmxMobileDisciplineText(s), s.Total.ToString("0.##"), s.Placement, s.ParticipantCount, s.Revision);
                        // The row Tag carries the session object, which the selection, return and
                        // edit handlers read back.
                        grid.Rows[rowIndex].Tag = s;
                    }
                    edit.Enabled = !readOnlyMode && !W6100MultiUser.ClientModeSelected;
                };

                shooter.SelectedIndexChanged += delegate { refresh(); };
                dates.Period.SelectedIndexChanged += delegate { refresh(); };
                dates.From.ValueChanged += delegate { refresh(); };
                dates.To.ValueChanged += delegate { refresh(); };
                // refresh at the end reloads the checkbox from the member's stored flag, whether
                // the write succeeded or failed.
                include.CheckedChanged += delegate
                {
                    if (changing)
                    {
                        return;
                    }
                    MemberRecord member = W1101CurrentMember(shooter);
                    if (member == null)
                    {
                        return;
                    }
                    try
                    {
                        W1101SetExternalStatistics(member, include.Checked);
                    }
                    catch (Exception error)
                    {
                        MessageBox.Show(form, W1101Text.T("SaveFailed") + Environment.NewLine + error.Message, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    refresh();
                };
                grid.SelectionChanged += delegate
                {
                    // With several rows selected, the detail box describes only the first selected
                    // row.
                    MobileSessionRecord selected = grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as MobileSessionRecord;
                    detail.Text = selected == null ? "" : BuildSmxMobileDetails(selected);
                };
                returnToBm.Click += delegate
                {
                    // Collects every selected row's session, skipping rows without one, and hands
                    // them all to the export.
                    List<MobileSessionRecord> selected = grid.SelectedRows.Cast<DataGridViewRow>().Select(delegate(DataGridViewRow x) { return x.Tag as MobileSessionRecord; }).Where(delegate(MobileSessionRecord x) { return x != null; }).ToList();
                    if (selected.Count == 0)
                    {
                        MessageBox.Show(form, W1101Text.T("SelectRows"), form.Text);
                        return;
                    }
                    W1101ExportMobileSelection(selected);
                };
                edit.Click += delegate
                {
                    // Editing needs exactly one selected row. The following refresh removes a
                    // record that was withdrawn in the editor, because the grid filter excludes
                    // withdrawn sessions.
                    if (grid.SelectedRows.Count != 1)
                    {
                        MessageBox.Show(form, W1101Text.T("SelectRows"), form.Text);
                        return;
                    }
                    MobileSessionRecord selected = grid.SelectedRows[0].Tag as MobileSessionRecord;
                    if (selected != null)
                    {
                        W1101EditMobileSession(selected);
                        refresh();
                    }
                };
                printButton.Click += delegate { W1101PrintGrid(grid, form.Text); };
                exportButton.Click += delegate { W1101ExportGridCsv(grid); };
                close.Click += delegate { form.Close(); };
                form.CancelButton = close;
                form.Controls.Add(root);
                // Fills the grid once before the dialog is shown, because no filter event has
                // fired yet.
                refresh();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
