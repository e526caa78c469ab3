/*
 * Covers the participant part of the main form: entering, editing, deleting and listing shooters
 * of the open competition, plus saving, ranking and printing. Add, update and the shutdown save
 * all read the input fields, check for duplicates and then commit through KrhCommitParticipant.
 * Selection and editing hold a per-participant lock from W6100MultiUser, which is released when
 * the selection moves or the fields are cleared. The shared state is `current`,
 * `selectedParticipantId`, the `participant*` detail fields and the `isLoadingControls` flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm
    {
        /// <summary>
        /// Opens a modal editor for the extra participant details kept in the `participant*`
        /// fields. Values are copied back only when the confirm button is pressed; cancelling
        /// leaves the fields as they were.
        /// </summary>
        private void ShowParticipantDetails()
        {
            using (Form dlg = new Form())
            {
                dlg.Text = W500Localization.ProgramText("Wertung, Ausführung und Mannschaft");
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.Size = new Size(940, 330);
                dlg.MinimumSize = new Size(820, 300);
                // A fixed four-by-four grid: three rows hold label/control pairs across four
                // columns, and the last row, at 100 percent, holds the buttons.
                TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 4, Padding = new Padding(12), BackColor = Color.White, GrowStyle = TableLayoutPanelGrowStyle.FixedSize, Margin = new Padding(0) };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                grid.Padding = new Padding(12);

                TextBox txtBirth = NewText(); txtBirth.Text = participantBirthDate;
                ComboBox cmbParticipantGender2 = NewComboEditable();
                // The combos are editable, so the user may type a value that is not in the list;
                // whatever text results is stored after canonicalisation.
                cmbParticipantGender2.Items.AddRange(new object[] { "", "männlich", "weiblich", "divers" }); cmbParticipantGender2.Text = participantGender;
                ComboBox cmbValueClass2 = NewComboEditable();
                cmbValueClass2.Items.AddRange(new object[] { "Offene Wertung", "Damen", "Herren", "Junioren", "Senioren 1", "Senioren 2", "Senioren 3" }); cmbValueClass2.Text = participantValueClass;
                ComboBox cmbExecution2 = NewComboEditable();
                cmbExecution2.Items.AddRange(new object[] { "", "Serienmäßig", "Modifiziert", "Offene Klasse" }); cmbExecution2.Text = participantExecution;
                ComboBox cmbSight2 = NewComboEditable();
                cmbSight2.Items.AddRange(new object[] { "", "Offene Visierung", "Optische Visierung", "Diopter" }); cmbSight2.Text = participantSight;
                TextBox txtTeam = NewText(); txtTeam.Text = participantTeam;

                AddCompactPairRow(grid, 0, "BW-03.90.1", "Geburtsdatum", txtBirth, "BW-03.90.2", "Geschlecht", cmbParticipantGender2);
                AddCompactPairRow(grid, 1, "BW-03.90.3", "Wertungsklasse", cmbValueClass2, "BW-03.90.6", "Mannschaft", txtTeam);
                AddCompactPairRow(grid, 2, "BW-03.90.4", "Ausführung", cmbExecution2, "BW-03.90.5", "Visierung", cmbSight2);

                // With right-to-left flow the button added first, Übernehmen, ends up at the
                // right-hand edge.
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                Button btnCancel = MakeButton("BW-03.90.81 Abbrechen", delegate { dlg.DialogResult = DialogResult.Cancel; }, false);
                Button btnOk = MakeButton("BW-03.90.80 Übernehmen", delegate
                {
                    // Birth date and team are stored only trimmed, while the combo values go
                    // through W500Localization.Canonical so that a displayed text is stored in its
                    // canonical form.
                    participantBirthDate = txtBirth.Text.Trim();
                    participantGender = W500Localization.Canonical(cmbParticipantGender2.Text.Trim());
                    // A blank value class falls back to "Offene Wertung", the same default that
                    // ClearParticipantFields sets.
                    participantValueClass = string.IsNullOrWhiteSpace(cmbValueClass2.Text) ? "Offene Wertung" : W500Localization.Canonical(cmbValueClass2.Text.Trim());
                    participantExecution = W500Localization.Canonical(cmbExecution2.Text.Trim());
                    participantSight = W500Localization.Canonical(cmbSight2.Text.Trim());
                    participantTeam = txtTeam.Text.Trim();
                    // The detail fields are only marked as unsaved here; nothing is persisted
                    // until a later save or commit.
                    hasUnsavedChanges = true;
                    UpdateStatus("Ungespeicherte Teilnehmerangaben");
                    dlg.DialogResult = DialogResult.OK;
                }, true);
                buttons.Controls.Add(btnOk); buttons.Controls.Add(btnCancel);
                grid.Controls.Add(buttons, 0, 3); grid.SetColumnSpan(buttons, 4);
                dlg.Controls.Add(grid);
                W400ThemeManager.ShowDialogPrepared(dlg, this);
            }
        }

        /// <summary>
        /// Throws with a user-facing message when the candidate would duplicate another participant
        /// of the current competition; the record with the same Id is skipped, so updating a record
        /// does not clash with itself. It does nothing when the candidate or the competition is
        /// null.
        /// </summary>
        private void ValidateParticipantUniqueness(ParticipantResult candidate)
        {
            if (candidate == null || current == null) return;
            string start = (candidate.StartNumber ?? "").Trim();
            // Start numbers are compared trimmed and case-insensitively, so " a12" clashes with
            // "A12". An empty start number is never checked.
            if (start.Length > 0 && current.Participants.Any(x => x.Id != candidate.Id && string.Equals((x.StartNumber ?? "").Trim(), start, StringComparison.OrdinalIgnoreCase)))
                throw new Exception("Die Startnummer " + start + " ist in diesem Wettkampf bereits vergeben.");
            string first = (candidate.FirstName ?? "").Trim(), last = (candidate.LastName ?? "").Trim(), club = (candidate.Club ?? "").Trim();
            // A person counts as a duplicate only when first name, last name and club all match.
            // The same name in another club is allowed, an empty club matches another empty club,
            // and the check is skipped when both names are blank.
            if ((first.Length > 0 || last.Length > 0) && current.Participants.Any(x => x.Id != candidate.Id && string.Equals((x.FirstName ?? "").Trim(), first, StringComparison.OrdinalIgnoreCase) && string.Equals((x.LastName ?? "").Trim(), last, StringComparison.OrdinalIgnoreCase) && string.Equals((x.Club ?? "").Trim(), club, StringComparison.OrdinalIgnoreCase)))
                throw new Exception("Dieser Schütze ist für den Wettkampf bereits eingetragen.");
        }

        /// <summary>
        /// Builds a sort key that places numeric start numbers first, in numeric order, and all
        /// others afterwards. For example "10" gives (10, ""), while "A3" gives (int.MaxValue,
        /// "A3"). Sorting "10", "2", "A3" and "" therefore yields 2, 10, "", A3, because the empty
        /// string sorts before "A3" in the text part.
        /// </summary>
        private static Tuple<int, string> NaturalStartNumberKey(string value)
        {
            int number;
            string text = (value ?? "").Trim();
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return Tuple.Create(int.MaxValue, text);
            return Tuple.Create(number, "");
        }

        /// <summary>
        /// Creates a new participant from the input fields. Any failure, such as a duplicate or a
        /// non-writable state, is shown as a warning and leaves the fields untouched so the user
        /// can correct them.
        /// </summary>
        private void AddParticipant()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // Client workstations may only edit existing participants; creating new ones is
            // reserved for the server workstation.
            if (W6100MultiUser.ClientModeSelected)
            {
                W500Localization.ShowMessage("Teilnehmer können ausschließlich am Server-Arbeitsplatz neu angelegt werden. Dieser Ergebnis-Arbeitsplatz darf vorhandene Schützen bearbeiten.", "Neuanlage am Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                KrhRequireWritable(false);
                // The current competition is synced from the controls first, and the selection is
                // cleared so the add is not tied to a previously selected participant.
                ReadControlsToCurrent(); selectedParticipantId = null;
                ParticipantResult participant = ReadParticipantFields();
                ValidateParticipantUniqueness(participant);
                // A false result from the commit ends the add quietly, keeping the entered fields.
                if (!KrhCommitParticipant(participant, true)) return;
                RefreshParticipantViews();
                ClearParticipantFields();
                // Runs after ClearParticipantFields has reset the inputs, so the draft tracking
                // sees an empty, clean form.
                W1805MarkParticipantDraftClean();
            }
            catch (Exception ex) { W500Localization.ShowMessage(ex.Message, "Eingabe prüfen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Saves the input fields over the selected participant. The participant lock is acquired
        /// before the fields are read, so a record being edited at another workstation is refused
        /// with the lock's own reason.
        /// </summary>
        private void UpdateParticipant()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (string.IsNullOrWhiteSpace(selectedParticipantId)) { W500Localization.ShowMessage("Bitte zuerst einen Teilnehmer in der Tabelle auswählen."); return; }
            try
            {
                if (current == null) throw new InvalidOperationException("Es ist kein aktiver Wettkampf geöffnet.");
                KrhRequireWritable(false);
                ReadControlsToCurrent();
                string lockReason;
                if (!W6100MultiUser.TryAcquireParticipantLock(current.Id, selectedParticipantId, out lockReason)) throw new InvalidOperationException(lockReason);
                ParticipantResult participant = ReadParticipantFields();
                ValidateParticipantUniqueness(participant);
                if (!KrhCommitParticipant(participant, false)) return;
                RefreshParticipantViews();
                W1805MarkParticipantDraftClean();
            }
            catch (Exception ex) { W500Localization.ShowMessage(ex.Message, "Eingabe prüfen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Deletes the selected participant after the write check, the open-case check and a
        /// confirmation. Each check that fails stops the deletion before anything changes.
        /// </summary>
        private void DeleteParticipant()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (W6100MultiUser.ClientModeSelected)
            {
                W500Localization.ShowMessage("Teilnehmer können ausschließlich am Server-Arbeitsplatz gelöscht werden. Dieser Ergebnis-Arbeitsplatz darf vorhandene Schützen bearbeiten.", "Löschen am Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(selectedParticipantId)) return;
            ParticipantResult participant = current.Participants.FirstOrDefault(x => x.Id == selectedParticipantId);
            if (participant == null) return;
            try
            {
                KrhRequireWritable(true);
                // Runs before the confirmation dialog, so the user is not asked to confirm a
                // deletion that would be refused anyway.
                KrhEnsureNoOpenParticipantCases(current, participant.Id);
            }
            catch (Exception ex) { KrhShowError(this, ex); return; }
            if (!W343DeletionSafety.Confirm(this, "Teilnehmer und Ergebnis endgültig löschen", "Teilnehmer: " + participant.FullName, "Abhängige Ergebnisdatensätze: 1")) return;
            try
            {
                // The removal is recorded on a clone and only the clone loses the participant.
                // `current` is replaced only through KrhCommitCompetition, so a failed commit
                // leaves the open competition as it was.
                CompetitionRecord backup = KrhClone(current);
                KrhRecordRemoval(backup, participant);
                backup.Participants.RemoveAll(x => x != null && x.Id == participant.Id);
                KrhCommitCompetition(backup, true, null);
                selectedParticipantId = null; RefreshParticipantViews(); ClearParticipantFields();
            }
            catch (Exception ex) { KrhShowError(this, ex); }
        }

        private void PersistCurrentSilently() { PersistCurrentSilently(false); }
        /// <summary>
        /// Writes the whole current competition into `data` and saves it without asking. Read-only
        /// mode makes this a silent no-op, while a missing competition throws.
        /// </summary>
        private void PersistCurrentSilently(bool forceDraft)
        {
            if (readOnlyMode) return;
            if (current == null) throw new InvalidOperationException("Kein aktueller Wettkampf zum Speichern vorhanden.");
            KrhRequireWritable(false);
            ReadControlsToCurrent();
            // The status is "Entwurf" when a draft is forced or required data is missing, and
            // otherwise "In Bearbeitung"; any other status, such as "Geprüft", is overwritten
            // here.
            current.Status = forceDraft || !IsCompetitionComplete(current) ? "Entwurf" : "In Bearbeitung";
            current.ModifiedAt = DateTime.Now;
            // The revision always rises by at least one, and a stored 0 or 1 becomes 2, so a fresh
            // record never stays at 1. A stored 5 becomes 6.
            current.Revision = Math.Max(1, current.Revision) + 1;
            int index = data.Competitions.FindIndex(x => x.Id == current.Id);
            // Replaces the stored competition with the same Id, or appends it when it is new.
            if (index >= 0) data.Competitions[index] = current; else data.Competitions.Add(current);
            SaveData();
            // Cleared only after SaveData returns; if saving throws, the unsaved flag stays set.
            hasUnsavedChanges = false;
        }

        /// <summary>
        /// Saves an open participant draft when the dashboard shuts down. Every refusal is thrown
        /// as an exception rather than shown, so the caller can stop the shutdown while keeping the
        /// entered values.
        /// </summary>
        private void PersistParticipantDraftForDashboardShutdown()
        {
            if (!W1805HasParticipantDraft()) return;
            if (current == null)
                throw new InvalidOperationException("Es ist kein aktiver Wettkampf für die offenen BW-03-Eingaben vorhanden.");
            if (isLoadingControls)
                throw new InvalidOperationException("Die Eingabemaske wird noch geladen. BW bleibt geöffnet; bitte das Beenden danach erneut ausführen.");
            KrhRequireWritable(false);
            ReadControlsToCurrent();
            // Without a selection the draft is a new participant and goes through the same
            // client-mode restriction and duplicate check as AddParticipant.
            if (string.IsNullOrWhiteSpace(selectedParticipantId))
            {
                if (W6100MultiUser.ClientModeSelected)
                    throw new InvalidOperationException("Teilnehmer können ausschließlich am Server-Arbeitsplatz neu angelegt werden. Die offenen BW-03-Eingaben wurden nicht verworfen.");
                ParticipantResult participant = ReadParticipantFields();
                ValidateParticipantUniqueness(participant);
                if (!KrhCommitParticipant(participant, true))
                    throw new InvalidOperationException(BW0300KrhText.T("correctioncancel"));
                // The new record becomes the selection, so a repeated shutdown save updates this
                // record instead of adding it a second time.
                selectedParticipantId = participant.Id;
                W1805MarkParticipantDraftClean();
                // Refresh errors are swallowed so that a display problem does not report a save
                // that already succeeded as failed.
                try { RefreshParticipantViews(); } catch { }
                return;
            }

            string participantId = selectedParticipantId;
            string lockReason = "";
            if (!W6100MultiUser.TryAcquireParticipantLock(current.Id, participantId, out lockReason))
                throw new InvalidOperationException(lockReason);

            ParticipantResult shutdownParticipant = ReadParticipantFields();
            ValidateParticipantUniqueness(shutdownParticipant);
            // Guards against a participant that was removed from the competition while the form
            // still held its Id.
            if (current.Participants.FindIndex(x => x != null && x.Id == participantId) < 0)
                throw new InvalidOperationException("Der bearbeitete Teilnehmer wurde im aktuellen Wettkampf nicht mehr gefunden.");
            if (!KrhCommitParticipant(shutdownParticipant, false))
                throw new InvalidOperationException(BW0300KrhText.T("correctioncancel"));
            W1805MarkParticipantDraftClean();
            try { RefreshParticipantViews(); } catch { }
        }

        /// <summary>
        /// Returns true only when name, host club, a real director, a complete scoring setup and,
        /// when multiple clubs are enabled, the configured number of guest clubs are present.
        /// </summary>
        private bool IsCompetitionComplete(CompetitionRecord competition)
        {
            if (competition == null || string.IsNullOrWhiteSpace(competition.Name) || string.IsNullOrWhiteSpace(competition.HostClub)) return false;
            if (string.IsNullOrWhiteSpace(competition.Director) || IsDirectorPlaceholder(competition.Director)) return false;
            if (!HasCompleteScoringConfiguration(competition)) return false;
            if (data != null && data.Settings != null && data.Settings.EnableMultipleClubs)
            {
                // The non-blank guest clubs must match the configured count exactly. With a
                // setting of 2, the list {"A", "", "B"} passes, while {"A"} or {"A", "B", "C"}
                // fails.
                if (competition.GuestClubs == null || competition.GuestClubs.Count(x => !string.IsNullOrWhiteSpace(x)) != data.Settings.AdditionalGuestClubCount)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Treats the prompt text "Bitte eingeben", in any case after trimming and
        /// canonicalisation, as if no director had been entered.
        /// </summary>
        private static bool IsDirectorPlaceholder(string value)
        {
            return string.Equals(W500Localization.Canonical((value ?? string.Empty).Trim()), "Bitte eingeben", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resets every participant input to the state for a new entry and drops the selection. The
        /// loading flag is raised for the reset and then restored to its earlier value rather than
        /// forced to false, so a call during a load does not end that load early.
        /// </summary>
        private void ClearParticipantFields()
        {
            string previousId = selectedParticipantId;
            // The Ids are captured before the reset, because the lock for the previously selected
            // participant is released only after the fields have been cleared.
            string competitionId = current == null ? "" : current.Id;
            bool wasLoading = isLoadingControls;
            isLoadingControls = true;
            try
            {
                participantBowDetails = null;
                selectedParticipantId = null;
                txtStartNumber.Text = "";
                // The club field defaults to the host club of the current competition.
                txtFirstName.Text = ""; txtLastName.Text = ""; cmbParticipantClub.Text = current == null ? "" : current.HostClub;
                ClearSeriesValueInputs();
                chkUseCorrectedTotal.Checked = false;
                numCorrectedTotal.Value = 0M; txtTotalCorrectionReason.Text = "";
                UpdateTotalCorrectionUi();
                UpdateTotalDisplay();
                numTieDistance.Value = 0M; chkTieDistanceEntered.Checked = false;
                numManualPriority.Value = 0M; txtParticipantNote.Text = "";
                participantBirthDate = ""; participantGender = ""; participantValueClass = "Offene Wertung"; participantExecution = ""; participantSight = ""; participantTeam = "";
                if (gridParticipants != null) gridParticipants.ClearSelection();
            }
            finally { isLoadingControls = wasLoading; }
            if (!string.IsNullOrWhiteSpace(previousId)) W6100MultiUser.ReleaseParticipantLock(competitionId, previousId);
            W1805MarkParticipantDraftClean();
        }

        /// <summary>
        /// Handles a grid selection change: it asks about unsaved input, takes the new
        /// participant's lock, then releases the old lock and loads the record. When the user
        /// declines or the lock is refused, the previous row is selected again.
        /// </summary>
        private void ParticipantSelectionChanged(object sender, EventArgs e)
        {
            // Selecting rows from code raises this event again; the guard stops that nested call
            // from repeating the checks.
            if (w1805SelectionGuard) return;
            if (gridParticipants.SelectedRows.Count == 0) return;
            string id = Convert.ToString(gridParticipants.SelectedRows[0].Cells["Id"].Value);
            if (string.Equals(id, selectedParticipantId, StringComparison.Ordinal)) return;
            if (!W1805ConfirmParticipantDraft("anderen Teilnehmer auswählen"))
            {
                try
                {
                    w1805SelectionGuard = true;
                    if (!string.IsNullOrWhiteSpace(selectedParticipantId))
                        foreach (DataGridViewRow row in gridParticipants.Rows)
                            row.Selected = string.Equals(Convert.ToString(row.Cells["Id"].Value), selectedParticipantId, StringComparison.Ordinal);
                }
                finally { w1805SelectionGuard = false; }
                return;
            }
            ParticipantResult p = current.Participants.FirstOrDefault(x => x.Id == id);
            if (p == null) return;
            string lockReason = "";
            // The new lock is taken before the old one is released, so a refused lock leaves the
            // user still holding the current record.
            if (!W6100MultiUser.TryAcquireParticipantLock(current.Id, id, out lockReason))
            {
                W500Localization.ShowMessage(lockReason, "Datensatz ist in Bearbeitung", MessageBoxButtons.OK, MessageBoxIcon.Information);
                try
                {
                    w1805SelectionGuard = true;
                    // The selection is cleared first, so with no previously selected participant
                    // the grid ends up with no row selected.
                    gridParticipants.ClearSelection();
                    if (!string.IsNullOrWhiteSpace(selectedParticipantId))
                        foreach (DataGridViewRow row in gridParticipants.Rows)
                            row.Selected = string.Equals(Convert.ToString(row.Cells["Id"].Value), selectedParticipantId, StringComparison.Ordinal);
                }
                finally { w1805SelectionGuard = false; }
                return;
            }
            string previousId = selectedParticipantId;
            if (!string.IsNullOrWhiteSpace(previousId) && !string.Equals(previousId, id, StringComparison.Ordinal)) W6100MultiUser.ReleaseParticipantLock(current.Id, previousId);
            W1805LoadParticipantToFields(p);
        }

        /// <summary>
        /// Rebuilds the participant grid, the ranking grid and the summary label from `current`.
        /// </summary>
        private void RefreshParticipantViews()
        {
            if (gridParticipants == null || current == null) return;
            gridParticipants.Rows.Clear();
            // Rows are sorted by numeric start number, then by the text of non-numeric start
            // numbers, then by last name, using the key from NaturalStartNumberKey.
            foreach (ParticipantResult p in current.Participants
                .OrderBy(x => NaturalStartNumberKey(x.StartNumber).Item1)
                .ThenBy(x => NaturalStartNumberKey(x.StartNumber).Item2, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.LastName, StringComparer.CurrentCultureIgnoreCase))
                gridParticipants.Rows.Add(p.StartNumber, p.FullName, p.Club, GetEffectiveRankingClass(p), string.Join(" | ", p.SeriesValues.Select(x => x.ToString("0.##")).ToArray()), BW0300Scoring.IsPendingRegistration(p) ? BW0300KrhText.T("notRecorded") : p.TotalDisplay, p.TieDistanceEntered ? p.TieDistanceMm.ToString("0.00") : "", p.Id);

            List<RankedRow> ranking = BuildRanking();
            gridRanking.Rows.Clear();
            foreach (RankedRow r in ranking) gridRanking.Rows.Add(r.Place, r.Name, r.Club, r.ValueClass, r.Total.ToString("0.##"), r.Decision);
            // Value classes are counted case-insensitively, so "Damen" and "damen" count as one
            // class.
            int classCount = ranking.Select(x => x.ValueClass).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            string rankingState = string.Equals(current.Status, "Abgeschlossen", StringComparison.OrdinalIgnoreCase)
                ? "Abgeschlossene Rangliste"
                : (string.Equals(current.Status, "Geprüft", StringComparison.OrdinalIgnoreCase) ? "Geprüfte Rangliste" : "Vorläufige Rangliste");
            // The best result is the highest ranked total, or a dash when the ranking is empty.
            lblSummary.Text = string.Format(W500Localization.ProgramText("{0} · {1} Teilnehmer · {2} Wertungsklasse(n) · bestes Ergebnis: {3}"), W500Localization.ProgramText(rankingState), current.Participants.Count, classCount, ranking.Count == 0 ? "–" : ranking.Max(x => x.Total).ToString("0.##"));
        }

        /// <summary>
        /// Validates the competition parameters only when there are participants, and that
        /// validation may throw before any ranking is built; an empty competition goes straight to
        /// W1130Ranking.Build.
        /// </summary>
        private List<RankedRow> BuildRanking()
        {
            if (current != null && current.Participants != null && current.Participants.Count > 0) BW0300ValidateCompetitionParameters(current);
            return W1130Ranking.Build(current, data);
        }

        private void PrintRanking()
        {
            if (current == null || current.Participants.Count == 0) { W500Localization.ShowMessage("Keine Ergebnisse zum Drucken vorhanden."); return; }
            if (!readOnlyMode) ReadControlsToCurrent();
            // `printRows` holds the rows that printDocument prints, so it is filled just before
            // printing in landscape.
            printRows = BuildRanking();
            printDocument.DefaultPageSettings.Landscape = true;
            PrintWithConfiguredPrinter(printDocument, this);
        }

        /// <summary>
        /// Prints the document either directly or after a print dialog, depending on the configured
        /// print mode. It returns false when there is no document or the dialog is cancelled, and
        /// true once Print has been called.
        /// </summary>
        private bool PrintWithConfiguredPrinter(PrintDocument document, IWin32Window owner)
        {
            if (document == null) return false;

            // Only the setting value "Direct", in any case, skips the dialog; missing settings
            // fall back to the dialog.
            bool directPrinting = data != null
                && data.Settings != null
                && string.Equals(data.Settings.PrintMode, "Direct", StringComparison.OrdinalIgnoreCase);
            if (!directPrinting)
            {
                using (PrintDialog dialog = new PrintDialog())
                {
                    dialog.Document = document;
                    dialog.UseEXDialog = true;
                    dialog.AllowCurrentPage = false;
                    dialog.AllowSelection = false;
                    // Page ranges may be chosen, while the current-page and selection options are
                    // turned off.
                    dialog.AllowSomePages = true;
                    if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
                }
            }

            document.Print();
            return true;
        }

        /// <summary>
        /// Shows the document one page at a time in a modal preview, with page navigation and a
        /// print button that uses PrintWithConfiguredPrinter with the preview as owner.
        /// </summary>
        private void ShowPrintPreviewWithConfiguredPrinter(PrintDocument document, IWin32Window owner, int width, int height)
        {
            if (document == null) return;
            using (Form preview = new Form())
            {
                preview.Text = W500Localization.ProgramText("Druckvorschau");
                preview.StartPosition = FormStartPosition.CenterParent;
                preview.Size = new Size(width, height);
                preview.MinimumSize = new Size(760, 560);
                preview.ShowIcon = false;

                PrintPreviewControl previewControl = new PrintPreviewControl { Dock = DockStyle.Fill, Document = document, AutoZoom = true, UseAntiAlias = true, Rows = 1, Columns = 1 };
                ToolStrip toolbar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, RenderMode = ToolStripRenderMode.System };
                ToolStripButton printButton = new ToolStripButton(W500Localization.ProgramText("Drucken / PDF"));
                ToolStripButton pageBack = new ToolStripButton("◀");
                ToolStripButton pageForward = new ToolStripButton("▶");
                ToolStripLabel pageLabel = new ToolStripLabel(W500Localization.ProgramText("Seite ") + "1");
                ToolStripButton closeButton = new ToolStripButton(W500Localization.ProgramText("Schließen"));
                printButton.Click += delegate { PrintWithConfiguredPrinter(document, preview); };
                // Going back stops at the first page. The label shows the page number counting
                // from 1, while StartPage counts from 0.
                pageBack.Click += delegate { if (previewControl.StartPage > 0) previewControl.StartPage--; pageLabel.Text = W500Localization.ProgramText("Seite ") + (previewControl.StartPage + 1).ToString(CultureInfo.InvariantCulture); };
                // Any exception from moving past the available pages is ignored, and the label
                // then shows whatever StartPage has become.
                pageForward.Click += delegate { try { previewControl.StartPage++; } catch { } pageLabel.Text = W500Localization.ProgramText("Seite ") + (previewControl.StartPage + 1).ToString(CultureInfo.InvariantCulture); };
                closeButton.Click += delegate { preview.Close(); };
                toolbar.Items.Add(printButton);
                toolbar.Items.Add(new ToolStripSeparator());
                toolbar.Items.Add(pageBack); toolbar.Items.Add(pageForward); toolbar.Items.Add(pageLabel);
                toolbar.Items.Add(new ToolStripSeparator()); toolbar.Items.Add(closeButton);
                // The toolbar is added after the preview control, so it takes the top strip and
                // the preview fills the rest.
                preview.Controls.Add(previewControl); preview.Controls.Add(toolbar);
                W400ThemeManager.ShowDialogPrepared(preview, owner);
            }
        }
    }
}
