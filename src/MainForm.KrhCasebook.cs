/*
 * Builds three modal dialogs for the main form: a tabbed casebook of competition entries, an
 * assistance calculator, and a read-only viewer for reference catalogs read from JSON. Every
 * casebook change follows one path: an entry is made, appended to a clone of `current` by
 * `BW0300KrhCore.Append`, the clone is committed with `KrhCommitCompetition`, and the tab's grid
 * is rebuilt. The shared state is `current`, `selectedParticipantId` and `hasUnsavedChanges`. The
 * corrections tab opens the assistance dialog and refreshes when it closes. The reference viewer
 * loads and validates both catalog files before it builds any controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZenneRia;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Opens only when a competition is loaded, no participant draft or unsaved change is
        /// pending, and the casebook passes validation; otherwise it shows a message and returns
        /// without building the dialog.
        /// </summary>
        private void ShowBW0300KrhCasebook()
        {
            if (current == null)
            {
                MessageBox.Show(this, KrhT("noCompetition"), KrhT("title"));
                return;
            }
            if (W1805HasParticipantDraft() || hasUnsavedChanges)
            {
                MessageBox.Show(this, KrhT("unsavedFirst"), KrhT("title"));
                return;
            }
            // A validation exception is shown to the user and ends the call, so the dialog never
            // displays a casebook that failed its checks.
            try { BW0300KrhCore.ValidateCasebook(current); }
            catch (Exception error) { KrhShowError(this, error); return; }

            using (Form dialog = KrhDialog("title"))
            {
                TabControl tabs = new TabControl { Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" };
                // Each group key gets its own tab with its own grid, detail box, button bar and
                // `refresh` closure.
                foreach (string key in new[] { "incidents", "corrections", "appeals", "checklists" })
                {
                    // The closures below capture this per-iteration copy, so each tab filters and
                    // adds by its own key rather than by a variable shared across iterations.
                    string capturedKey = key;
                    TabPage page = new TabPage(KrhT(key)) { Tag = "NO_LOCALIZE", Padding = new Padding(8) };
                    TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Tag = "NO_LOCALIZE" };
                    // Grid takes 55% of the height and the detail text 45%; the third row sizes
                    // itself to the action buttons.
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
                    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    DataGridView grid = new DataGridView
                    {
                        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                        AutoGenerateColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                        RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Tag = "NO_LOCALIZE"
                    };
                    foreach (string header in new[] { "time", "kind", "participant", "actor", "status" }) grid.Columns.Add(header, KrhT(header));
                    TextBox detail = KrhTextBox(true); detail.ReadOnly = true; detail.MaxLength = 0;
                    // Rebuilds the grid from scratch. It reads `current` when it runs, not when it
                    // is created, so after a commit it shows the casebook of whatever competition
                    // is current then. A missing casebook gives an empty list.
                    Action refresh = delegate
                    {
                        grid.Rows.Clear(); detail.Clear();
                        List<BW0300KrhEntry> entries = current.KrhCasebook == null ? new List<BW0300KrhEntry>() : current.KrhCasebook.Entries;
                        // Ids that some Resolution entry points at through `RelatedEntryId`; an
                        // incident or appeal counts as open until its id appears in this set.
                        HashSet<string> resolved = new HashSet<string>(entries.Where(delegate(BW0300KrhEntry x) { return x.Kind == BW0300KrhKind.Resolution; }).Select(delegate(BW0300KrhEntry x) { return x.RelatedEntryId; }), StringComparer.Ordinal);
                        // Ordinal lookup from id to entry, used to find what a Resolution refers
                        // to; `ToDictionary` throws on a duplicate or null `Id`.
                        Dictionary<string, BW0300KrhEntry> byId = entries.ToDictionary(delegate(BW0300KrhEntry x) { return x.Id; }, StringComparer.Ordinal);
                        foreach (BW0300KrhEntry entry in entries)
                        {
                            // `?? ""` keeps a null `RelatedEntryId` out of `TryGetValue`, which
                            // throws on a null key; an unknown reference leaves `target` null.
                            BW0300KrhEntry target; byId.TryGetValue(entry.RelatedEntryId ?? "", out target);
                            // Incidents and appeals tabs also show the Resolutions aimed at them;
                            // a Resolution whose target is missing or of another kind appears on
                            // no tab. The corrections tab groups Correction, ResultEntry and
                            // Assistance.
                            bool group = (capturedKey == "incidents" && (entry.Kind == BW0300KrhKind.Incident || (entry.Kind == BW0300KrhKind.Resolution && target != null && target.Kind == BW0300KrhKind.Incident))) ||
                                         (capturedKey == "corrections" && (entry.Kind == BW0300KrhKind.Correction || entry.Kind == BW0300KrhKind.ResultEntry || entry.Kind == BW0300KrhKind.Assistance)) ||
                                         (capturedKey == "appeals" && (entry.Kind == BW0300KrhKind.Appeal || (entry.Kind == BW0300KrhKind.Resolution && target != null && target.Kind == BW0300KrhKind.Appeal))) ||
                                         (capturedKey == "checklists" && entry.Kind == BW0300KrhKind.Checklist);
                            if (!group) continue;
                            // A checklist counts as done only when `NewValue` is exactly "true"
                            // (ordinal, so "True" stays open). Every kind other than Incident,
                            // Appeal and Checklist always shows as resolved.
                            bool open = ((entry.Kind == BW0300KrhKind.Incident || entry.Kind == BW0300KrhKind.Appeal) && !resolved.Contains(entry.Id)) || (entry.Kind == BW0300KrhKind.Checklist && entry.NewValue != "true");
                            // Times are stored in UTC and shown as local short date and time
                            // ("g"); the kind label key is "kind_" plus the enum name.
                            int index = grid.Rows.Add(entry.TimestampUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture), KrhT("kind_" + entry.Kind.ToString()), KrhParticipantLabel(entry), entry.Actor, KrhT(open ? "open" : "resolved"));
                            // The entry is kept on the row so selection and the resolve button can
                            // read it back without a lookup.
                            grid.Rows[index].Tag = entry;
                        }
                    };
                    // With no selected row the detail box is emptied.
                    grid.SelectionChanged += delegate { detail.Text = grid.SelectedRows.Count == 0 ? "" : KrhEntryText(grid.SelectedRows[0].Tag as BW0300KrhEntry); };
                    FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Tag = "NO_LOCALIZE" };
                    // The corrections tab has no add button; its entries come from the assistance
                    // dialog.
                    if (key != "corrections")
                    {
                        Button add = KrhButton("add", delegate
                        {
                            try
                            {
                                KrhRequireWritable(true);
                                // The new entry's kind follows the tab; any tab other than
                                // incidents and appeals here is checklists.
                                BW0300KrhKind kind = capturedKey == "incidents" ? BW0300KrhKind.Incident : capturedKey == "appeals" ? BW0300KrhKind.Appeal : BW0300KrhKind.Checklist;
                                // A null result means the editor was cancelled, and nothing is
                                // committed.
                                BW0300KrhEntry entry = KrhEditEntry(kind, null, selectedParticipantId, "", null);
                                if (entry == null) return;
                                CompetitionRecord next = KrhClone(current); BW0300KrhCore.Append(next, entry); KrhCommitCompetition(next, true, null); refresh();
                            } catch (Exception error) { KrhShowError(dialog, error); }
                        });
                        // `Enabled` is set once, when the tab is built, so `KrhRequireWritable`
                        // inside the handler checks again at click time.
                        add.Enabled = KrhCanWriteCasebook(); actions.Controls.Add(add);
                    }
                    if (key == "incidents" || key == "appeals")
                    {
                        Button resolve = KrhButton("resolve", delegate
                        {
                            try
                            {
                                KrhRequireWritable(true);
                                // The target must be a selected Incident or Appeal; `IsResolved`
                                // checks against `current`, not the grid text, so a stale grid
                                // cannot resolve an entry twice.
                                BW0300KrhEntry target = grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as BW0300KrhEntry;
                                if (target == null || (target.Kind != BW0300KrhKind.Incident && target.Kind != BW0300KrhKind.Appeal) || BW0300KrhCore.IsResolved(current, target.Id))
                                    throw new InvalidDataException(KrhT("selectEntry"));
                                // The resolution takes the target's participant and gets the
                                // target passed in, so that it can point back at the entry it
                                // resolves.
                                BW0300KrhEntry entry = KrhEditEntry(BW0300KrhKind.Resolution, target, target.ParticipantId, "", null);
                                if (entry == null) return;
                                CompetitionRecord next = KrhClone(current); BW0300KrhCore.Append(next, entry); KrhCommitCompetition(next, true, null); refresh();
                            } catch (Exception error) { KrhShowError(dialog, error); }
                        });
                        resolve.Enabled = KrhCanWriteCasebook(); actions.Controls.Add(resolve);
                    }
                    if (key == "corrections")
                    {
                        // The grid is rebuilt after the assistance dialog closes, whether or not
                        // it saved anything.
                        Button assist = KrhButton("assist", delegate { ShowBW0300KrhAssist(); refresh(); });
                        assist.Enabled = KrhCanWriteCasebook(); actions.Controls.Add(assist);
                    }
                    layout.Controls.Add(grid, 0, 0); layout.Controls.Add(detail, 0, 1); layout.Controls.Add(actions, 0, 2);
                    page.Controls.Add(layout); tabs.TabPages.Add(page);
                    // Re-entering a tab rebuilds it, so an entry added on another tab shows up;
                    // the call after it fills the tab before the dialog first appears.
                    page.Enter += delegate { refresh(); };
                    refresh();
                }

                TabPage help = new TabPage(KrhT("help")) { Padding = new Padding(8), Tag = "NO_LOCALIZE" };
                TableLayoutPanel helpLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Tag = "NO_LOCALIZE" };
                helpLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
                helpLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                ListBox helpList = new ListBox { Dock = DockStyle.Fill, Tag = "NO_LOCALIZE" };
                TextBox helpText = KrhTextBox(true); helpText.ReadOnly = true; helpText.MaxLength = 0;
                // The "00" format pads to two digits: 1 gives "KRH01", 9 gives "KRH09".
                for (int ruleNumber = 1; ruleNumber <= 9; ruleNumber++) helpList.Items.Add("KRH" + ruleNumber.ToString("00", CultureInfo.InvariantCulture));
                helpList.SelectedIndexChanged += delegate { helpText.Text = BW0300KrhText.Help((string)helpList.SelectedItem); };
                helpLayout.Controls.Add(helpList, 0, 0); helpLayout.Controls.Add(helpText, 1, 0); help.Controls.Add(helpLayout); tabs.TabPages.Add(help);
                // Setting the index fires `SelectedIndexChanged`, so the first rule's text is
                // filled in before the dialog opens.
                helpList.SelectedIndex = 0;

                FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Tag = "NO_LOCALIZE" };
                bottom.Controls.Add(KrhButton("close", delegate { dialog.Close(); }));
                // The footer note reflects whether the casebook is writable, checked once when the
                // dialog is built.
                bottom.Controls.Add(new Label { Text = KrhT(KrhCanWriteCasebook() ? "immutable" : "readOnly"), AutoSize = true, MaximumSize = new Size(720, 0), Margin = new Padding(8), Tag = "NO_LOCALIZE" });
                dialog.Controls.Add(tabs); dialog.Controls.Add(bottom);
                // After the dialog closes the participant views are refreshed, since entries may
                // have been committed while it was open.
                W400ThemeManager.ShowDialogPrepared(dialog, this); RefreshParticipantViews();
            }
        }

        /// <summary>
        /// Collects an assistance request and either previews the result (calculate) or recomputes
        /// it and appends an Assistance entry (save). It returns at once when the casebook is not
        /// writable.
        /// </summary>
        private void ShowBW0300KrhAssist()
        {
            try { KrhRequireWritable(true); } catch (Exception error) { KrhShowError(this, error); return; }
            using (Form dialog = KrhDialog("assist"))
            {
                Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Tag = "NO_LOCALIZE" };
                TableLayoutPanel table = KrhEditorTable(); scroll.Controls.Add(table);
                ComboBox participant = KrhParticipants(selectedParticipantId), kind = KrhEnum<BW0300KrhAssistKind>("assist_"), phase = KrhEnum<BW0300KrhPhase>("phase_");
                KrhSelect(phase, KrhDefaultPhase().ToString());
                // End numbers range from 1 to `SeriesCount`; the maximum is held at least 1 so a
                // competition without series still gives a valid range.
                NumericUpDown end = new NumericUpDown { Dock = DockStyle.Fill, Minimum = 1, Maximum = Math.Max(1, current.SeriesCount), Tag = "NO_LOCALIZE" };
                TextBox tokens = KrhTextBox(false), spots = KrhTextBox(false);
                // The start value is clamped into 1..6 because `NumericUpDown` rejects a value
                // outside its range: ShotsPerSeries 3 gives 3, 0 gives 1, 10 gives 6.
                NumericUpDown expected = new NumericUpDown { Dock = DockStyle.Fill, Minimum = 1, Maximum = 6, Value = Math.Max(1, Math.Min(6, current.ShotsPerSeries)), Tag = "NO_LOCALIZE" };
                CheckBox confirmed = new CheckBox { Text = KrhT("confirmDecision"), Dock = DockStyle.Fill, AutoSize = true, Tag = "NO_LOCALIZE" };
                CheckBox only = new CheckBox { Text = KrhT("onlyIncident"), Dock = DockStyle.Fill, AutoSize = true, Tag = "NO_LOCALIZE" };
                CheckBox fullFace = new CheckBox { Text = KrhT("fullFace"), Dock = DockStyle.Fill, AutoSize = true, Tag = "NO_LOCALIZE" };
                // The actor field is pre-filled with the competition's director and can be edited.
                TextBox actor = KrhTextBox(false); actor.Text = current.Director ?? "";
                TextBox reason = KrhTextBox(true), evidence = KrhTextBox(false), output = KrhTextBox(true);
                output.ReadOnly = true; output.MaxLength = 0;
                KrhRow(table, "participant", participant, 38); KrhRow(table, "kind", kind, 38); KrhRow(table, "phase", phase, 38); KrhRow(table, "end", end, 38);
                KrhRow(table, "originalTokens", tokens, 38); KrhRow(table, "spots", spots, 38); KrhRow(table, "expectedArrows", expected, 38);
                KrhRow(table, "status", confirmed, 50); KrhRow(table, "optional", only, 60); KrhRow(table, "optional", fullFace, 50);
                KrhRow(table, "actor", actor, 38); KrhRow(table, "reason", reason, 90); KrhRow(table, "evidence", evidence, 38); KrhRow(table, "awardedTokens", output, 150);
                // Holds the last result computed by calculate or save; a failed calculation resets
                // it to null.
                BW0300KrhAssistResult proposed = null;
                // Reads the controls anew on every call. Spots split on ';', space or ',';
                // `NumberStyles.None` accepts digits only, so "4, 7;9" gives [4, 7, 9] while "-1",
                // "+2" or a value past `int` range throws. Tokens are split the same way but kept
                // as strings.
                Func<BW0300KrhAssistRequest> request = delegate
                {
                    List<int> spotList = new List<int>();
                    foreach (string token in spots.Text.Split(new[] { ';', ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int value;
                        if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out value)) throw new InvalidDataException(KrhT("invalid"));
                        spotList.Add(value);
                    }
                    return new BW0300KrhAssistRequest { Kind = KrhSelected<BW0300KrhAssistKind>(kind), Phase = KrhSelected<BW0300KrhPhase>(phase), OriginalTokens = tokens.Text.Split(new[] { ';', ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(), SpotNumbers = spotList, ExpectedArrows = (int)expected.Value, Confirmed = confirmed.Checked, OnlyThisIncident = only.Checked, FullFaceConfirmed = fullFace.Checked };
                };
                FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Tag = "NO_LOCALIZE" };
                bottom.Controls.Add(KrhButton("close", delegate { dialog.Close(); }));
                bottom.Controls.Add(KrhButton("save", delegate
                {
                    try
                    {
                        KrhRequireWritable(true);
                        // A participant choice with a blank value is refused before anything is
                        // calculated.
                        string select = ((KrhChoice)participant.SelectedItem).Value; if (string.IsNullOrWhiteSpace(select)) throw new InvalidDataException(KrhT("selectParticipant"));
                        // Save runs `Assist` again on the current inputs instead of reusing the
                        // preview, so the stored tokens match what the form shows now even if it
                        // changed after calculate.
                        BW0300KrhAssistRequest req = request(); proposed = BW0300KrhCore.Assist(current, req);
                        CompetitionRecord next = KrhClone(current);
                        // `OriginalValue` records a multi-line summary of the inputs with
                        // localized labels, while `NewValue` holds the awarded tokens joined with
                        // ';' and the rule reference comes from the result.
                        BW0300KrhEntry entry = new BW0300KrhEntry { Kind = BW0300KrhKind.Assistance, Phase = req.Phase, ParticipantId = select, EndNumber = (int)end.Value, Actor = actor.Text.Trim(), Reason = reason.Text.Trim(), OriginalValue = KrhT("originalTokens") + ": " + string.Join(";", proposed.OriginalTokens.ToArray()) + Environment.NewLine + KrhT("spots") + ": " + string.Join(";", req.SpotNumbers.Select(delegate(int x) { return x.ToString(CultureInfo.InvariantCulture); }).ToArray()) + Environment.NewLine + KrhT("expectedArrows") + ": " + req.ExpectedArrows.ToString(CultureInfo.InvariantCulture) + Environment.NewLine + KrhT("kind") + ": " + KrhT("assist_" + req.Kind.ToString()) + Environment.NewLine + KrhT("onlyIncident") + Environment.NewLine + (req.FullFaceConfirmed ? KrhT("fullFace") : ""), NewValue = string.Join(";", proposed.AwardedTokens.ToArray()), RuleReference = proposed.RuleReference, EvidenceReference = evidence.Text.Trim(), Confirmed = req.Confirmed };
                        // Setting `DialogResult` closes the dialog, which happens only after the
                        // commit returns without throwing.
                        BW0300KrhCore.Append(next, entry); KrhCommitCompetition(next, true, null); dialog.DialogResult = DialogResult.OK;
                    }
                    catch (Exception error) { KrhShowError(dialog, error); }
                }));
                bottom.Controls.Add(KrhButton("calculate", delegate
                {
                    // Preview only: it shows the tokens, the total, the rule reference and a
                    // notice, and commits nothing.
                    try { proposed = BW0300KrhCore.Assist(current, request()); output.Text = string.Join(";", proposed.AwardedTokens.ToArray()) + Environment.NewLine + KrhT("total") + ": " + proposed.Total.ToString(CultureInfo.CurrentCulture) + Environment.NewLine + proposed.RuleReference + Environment.NewLine + KrhT("assistNotice"); }
                    catch (Exception error) { proposed = null; output.Clear(); KrhShowError(dialog, error); }
                }));
                // The fill panel is added before the bottom-docked bar so the bar takes its strip
                // first and the scroll panel fills the rest.
                dialog.Controls.Add(scroll); dialog.Controls.Add(bottom); W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }

        private static string ReferenceT(string key) { return BW0300ReferenceText.T(key); }

        /// <summary>
        /// Reads the federation and class catalogs, validates them against each other, and shows
        /// them in sortable grids on three tabs. Any read or validation failure ends in one warning
        /// and no dialog.
        /// </summary>
        private void ShowBW0300ReferenceCatalogs()
        {
            SmxJsonNode federations, classes;
            try
            {
                // The catalog folder is looked up beside the application's base directory, not the
                // working directory.
                string catalogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KATALOGE");
                // Each file is read with its own identifier string passed to `Read`.
                federations = BW0300ReferenceCatalog.Read(catalogDirectory, "MILELOR-VERBAENDE-REFERENZ.json", "MILELOR-REFERENCE-CATALOG-1");
                classes = BW0300ReferenceCatalog.Read(catalogDirectory, "MILELOR-DSB-2027-KLASSEN-REFERENZ.json", "MILELOR-CLASS-REFERENCE-1");
                BW0300ReferenceCatalog.Validate(federations, classes);
            }
            catch (Exception)
            {
                // Every exception from reading or validating leads to this same message; the error
                // details are not shown.
                MessageBox.Show(this, ReferenceT("invalid"), ReferenceT("title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (Form form = new Form())
            {
                form.Text = "4.7 " + ReferenceT("title");
                form.Tag = "NO_LOCALIZE";
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1200, 760); form.MinimumSize = new Size(900, 600);
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
                // Rows: the notice sized to its text, the tabs filling the height, and a fixed
                // 54-pixel button strip.
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
                Label notice = new Label { Text = ReferenceT("notice"), AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(6, 4, 6, 14), Font = new Font("Segoe UI", 10F) };
                root.Controls.Add(notice, 0, 0);
                TabControl tabs = new TabControl { Dock = DockStyle.Fill };
                // The federation file supplies two lists, "federations" and "entries" (the formats
                // tab); the class file supplies "classes".
                List<SmxJsonNode> federationRows = BW0300ReferenceCatalog.Rows(federations, "federations"), formatRows = BW0300ReferenceCatalog.Rows(federations, "entries"), classRows = BW0300ReferenceCatalog.Rows(classes, "classes");
                DataGridView federationGrid = ReferenceGrid("federation", "name", "status", "source");
                // The status column always shows the "reference" text, not a value from the data.
                foreach (SmxJsonNode row in federationRows) federationGrid.Rows.Add(BW0300ReferenceCatalog.Text(row, "federation"), BW0300ReferenceCatalog.Text(row, "title"), ReferenceT("reference"), BW0300ReferenceCatalog.Text(row, "source_url"));
                ReferenceTab(tabs, "federations", federationRows.Count, federationGrid);
                DataGridView formatGrid = ReferenceGrid("federation", "id", "name", "status", "source");
                foreach (SmxJsonNode row in formatRows) formatGrid.Rows.Add(BW0300ReferenceCatalog.Text(row, "federation"), BW0300ReferenceCatalog.Text(row, "technical_id"), BW0300ReferenceCatalog.Text(row, "title"), ReferenceT("reference"), BW0300ReferenceCatalog.Text(row, "source_url"));
                ReferenceTab(tabs, "formats", formatRows.Count, formatGrid);
                DataGridView classGrid = ReferenceGrid("classCode", "name", "sex", "ageFrom", "ageTo", "level", "status", "source");
                foreach (SmxJsonNode row in classRows)
                {
                    // A JSON null `maximum_age` shows as unlimited; any other value is read as an
                    // integer.
                    string ageTo = row.Get("maximum_age").Kind == SmxJsonKind.Null ? ReferenceT("unlimited") : BW0300ReferenceCatalog.Integer(row, "maximum_age").ToString(CultureInfo.InvariantCulture);
                    // Any non-null `maximum_level` shows the state-championship text, whatever its
                    // value.
                    string level = row.Get("maximum_level").Kind == SmxJsonKind.Null ? ReferenceT("noLimitSpecified") : ReferenceT("stateChampionship");
                    // Sex "m" shows as male and any other value as female; the source column uses
                    // the class file's top-level `source_url` for every row.
                    classGrid.Rows.Add(BW0300ReferenceCatalog.Text(row, "class_code"), BW0300ReferenceCatalog.Text(row, "title"), ReferenceT(BW0300ReferenceCatalog.Text(row, "sex") == "m" ? "male" : "female"), BW0300ReferenceCatalog.Integer(row, "minimum_age"), ageTo, level, ReferenceT("reference"), BW0300ReferenceCatalog.Text(classes, "source_url"));
                }
                TabPage classTab = ReferenceTab(tabs, "classes", classRows.Count, classGrid);
                // One info line from the class file's top-level fields: valid-from date, rule and
                // PDF page.
                string sourceInfo = ReferenceT("validFrom") + ": " + BW0300ReferenceCatalog.Text(classes, "valid_from") + "   |   " + ReferenceT("rule") + ": " + BW0300ReferenceCatalog.Text(classes, "source_rule") + "   |   " + ReferenceT("page") + ": " + BW0300ReferenceCatalog.Integer(classes, "source_pdf_page").ToString(CultureInfo.InvariantCulture);
                // Added after the grid, so this top-docked box is laid out first and the grid
                // fills the space below it.
                TextBox sourceText = new TextBox { Text = sourceInfo + Environment.NewLine + ReferenceT("classNotice"), Multiline = true, ReadOnly = true, Dock = DockStyle.Top, Height = 86, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical, TabStop = false };
                classTab.Controls.Add(sourceText);
                root.Controls.Add(tabs, 0, 1);
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                // With `DialogResult` Cancel and `CancelButton` set below, the Esc key closes the
                // form as well.
                Button close = new Button { Text = ReferenceT("close"), AutoSize = true, MinimumSize = new Size(120, 36), DialogResult = DialogResult.Cancel, Margin = new Padding(6, 9, 0, 3) };
                close.Click += delegate { form.Close(); };
                actions.Controls.Add(close); root.Controls.Add(actions, 0, 2); form.CancelButton = close;
                form.Controls.Add(root); W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Makes a read-only, single-row-select grid whose columns users can sort and reorder and
        /// whose cells wrap. Each key becomes both the column name and, through `ReferenceT`, its
        /// header.
        /// </summary>
        private static DataGridView ReferenceGrid(params string[] keys)
        {
            DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToOrderColumns = true, RowHeadersVisible = false, AutoGenerateColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText, BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.None, Tag = "NO_LOCALIZE" };
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            foreach (string key in keys)
            {
                // The "source" column is 400 pixels wide, "name", "id" and "level" are 220, and
                // all others are 125.
                int width = key == "source" ? 400 : key == "name" || key == "id" || key == "level" ? 220 : 125;
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = key, HeaderText = ReferenceT(key), Width = width, MinimumWidth = 80, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Automatic });
            }
            return grid;
        }

        /// <summary>
        /// Titles the tab with its row count, e.g. "(12)", adds the content and the page, and
        /// returns the page so the caller can add more controls to it.
        /// </summary>
        private static TabPage ReferenceTab(TabControl tabs, string key, int count, Control content)
        { TabPage page = new TabPage(ReferenceT(key) + " (" + count.ToString(CultureInfo.InvariantCulture) + ")") { Padding = new Padding(6) }; page.Controls.Add(content); tabs.TabPages.Add(page); return page; }
    }
}
