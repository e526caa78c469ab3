/*
 * Creates, shows, reads back and saves the competition record held in current, and marks it as
 * completed. Values go from current into the editor controls through LoadCurrentToControls. They
 * come back through ReadControlsToCurrent, which both SaveCurrentCompetition and
 * CompleteCompetition call before their own checks. The shared flags isLoadingControls,
 * profileSnapshotRefreshRequested and hasUnsavedChanges are reset at fixed points along this path.
 * A successful save writes the whole data set, reads it back, verifies the competition and then
 * swaps data and current for the reloaded objects.
 */
using System;
using System.Windows.Forms;
namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Replaces current with a new record filled with defaults and shows it. With
        /// confirmDiscard true, the user can cancel at the participant-draft prompt or at the
        /// unsaved-changes prompt, and then nothing changes.
        /// </summary>
        private void NewCompetition(bool confirmDiscard)
        {
            if (readOnlyMode) { return; }
            // The draft prompt comes first, so declining it returns without the unsaved-changes
            // question ever being shown.
            if (confirmDiscard && !W1805ConfirmParticipantDraft("neuen Wettkampf beginnen")) { return; }
            // The question defaults to No (Button2) and any answer other than Yes aborts. Without
            // dirty tracking, or with no pending changes, no question is asked.
            if (confirmDiscard && dirtyTrackingEnabled && hasUnsavedChanges &&
                W500Localization.ShowMessage("Es gibt ungespeicherte Änderungen. Trotzdem einen neuen Wettkampf beginnen?", "Ungespeicherte Änderungen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            { return; }
            current = new CompetitionRecord();
            current.Name = "Neuer Wettkampf";
            current.VenueMode = "Vereinsheim";
            // When the host club is not editable, the fixed value is used instead of the default
            // from the settings.
            current.HostClub = HostClubEditable ? data.Settings.DefaultHostClub : FixedHostClub;
            current.GuestClub = "";
            current.GuestClubs = new System.Collections.Generic.List<string>();
            // Pre-fills empty slots so the guest list has exactly AdditionalGuestClubCount
            // entries. For example, a count of 3 gives three empty strings. With a count of 0 or
            // 1, or with multiple clubs switched off, the list stays empty.
            if (data.Settings.EnableMultipleClubs && data.Settings.AdditionalGuestClubCount > 1)
            {
                while (current.GuestClubs.Count < data.Settings.AdditionalGuestClubCount) { current.GuestClubs.Add(""); }
            }
            current.Location = "";
            current.Director = DirectorEditable ? "Bitte eingeben" : FixedDirector;
            current.Federation = "Eigene Disziplin";
            current.WeaponType = "Bogen";
            current.DisciplineCode = "";
            current.DisciplineName = "Eigene Disziplin";
            current.Distance = "18 m";
            current.SeriesCount = 20;
            current.ShotsPerSeries = 3;
            current.MaxPerShot = 10;
            // A null profile takes the fallback branch: code "" and name "Eigene Disziplin",
            // blanked rule fields, and the summary box text copied into ProfileSummary, which the
            // next line clears again.
            ApplyProfileSnapshot(null, "", "Eigene Disziplin");
            current.ProfileSummary = "";
            selectedParticipantId = null;
            // Also applies any stored record with the same Id, but a brand-new record has none, so
            // the defaults above are what gets shown.
            LoadCurrentToControls();
            // Set after the load so the fresh record starts without pending changes.
            hasUnsavedChanges = false;
            if (dirtyTrackingEnabled) { UpdateStatus("Neuer Wettkampf - noch nicht gespeichert"); }
        }

        /// <summary>
        /// Pushes current into every editor control. If data already holds a record with the same
        /// Id, that stored instance replaces current first. The controls then show the stored
        /// version, and later edits go to the object inside data.
        /// </summary>
        private void LoadCurrentToControls()
        {
            if (current == null) return;
            var storedCurrent = data == null || data.Competitions == null
                ? null
                : System.Linq.Enumerable.FirstOrDefault(data.Competitions, x => x != null && x.Id == current.Id);
            if (storedCurrent != null) { current = storedCurrent; }
            // The snapshot-refresh request is cleared before the load and again in finally, so a
            // request raised while the controls are being filled is discarded.
            profileSnapshotRefreshRequested = false;
            // isLoadingControls stays raised for the whole load and is cleared in finally even if
            // a control assignment throws.
            isLoadingControls = true;
            try
            {
                cmbVenueMode.Text = string.IsNullOrWhiteSpace(current.VenueMode) ? "Vereinsheim" : current.VenueMode;
                txtCompetitionName.Text = current.Name;
                // DateTime.MinValue marks an unset date and is shown as today.
                dtCompetition.Value = current.Date == DateTime.MinValue ? DateTime.Today : current.Date;
                cmbHostClub.Text = HostClubEditable ? current.HostClub : FixedHostClub;
                if (current.GuestClubs == null) current.GuestClubs = new System.Collections.Generic.List<string>();
                // Moves an old single GuestClub value into the empty list. The combo then shows
                // the first list entry, or GuestClub when the list is empty.
                if (current.GuestClubs.Count == 0 && !string.IsNullOrWhiteSpace(current.GuestClub)) current.GuestClubs.Add(current.GuestClub);
                cmbGuestClub.Text = System.Linq.Enumerable.FirstOrDefault(current.GuestClubs) ?? current.GuestClub;
                UpdateGuestClubModeUi();
                UpdateGuestClubSummary();
                txtLocation.Text = current.Location;
                // A placeholder director is replaced by the localized placeholder text, and a null
                // director shows as empty.
                txtDirector.Text = DirectorEditable ? (IsDirectorPlaceholder(current.Director) ? W500Localization.ProgramText("Bitte eingeben") : current.Director ?? "") : FixedDirector;
                string storedFederation = string.IsNullOrWhiteSpace(current.Federation) ? "Eigene Disziplin" : current.Federation;
                // EnsureComboItem runs before Text is set, so the stored federation is one of the
                // combo's items when it is selected.
                EnsureComboItem(cmbFederation, storedFederation);
                cmbFederation.Text = storedFederation;
                cmbType.Text = string.IsNullOrWhiteSpace(current.EventType) ? "Wettkampf" : current.EventType;
                cmbChampionship.Text = current.ChampionshipLevel;
                // The lists are rebuilt in a fixed order: weapon choices, then the stored weapon,
                // then the distance and discipline lists. Only after that are the discipline and
                // distance texts set.
                RefreshWeaponTypeChoices();
                string storedWeapon = string.IsNullOrWhiteSpace(current.WeaponType) ? "Bogen" : current.WeaponType;
                EnsureComboItem(cmbWeaponType, storedWeapon);
                cmbWeaponType.Text = storedWeapon;
                RefreshDistanceChoices();
                RefreshDisciplineChoices();
                // The text is built as code, en dash, name. For example, code "1.10" and name "X"
                // give "1.10 – X". With an empty code only the name is shown.
                cmbDiscipline.Text = string.IsNullOrWhiteSpace(current.DisciplineCode) ? current.DisciplineName : current.DisciplineCode + " – " + current.DisciplineName;
                cmbDistance.Text = current.Distance;
                // Stored counts are clamped into each control's range, because assigning a
                // NumericUpDown value outside Minimum..Maximum throws. For example, SeriesCount 0
                // with Minimum 1 shows 1.
                numSeriesCount.Value = Clamp(current.SeriesCount, numSeriesCount.Minimum, numSeriesCount.Maximum);
                numShotsPerSeries.Value = Clamp(current.ShotsPerSeries, numShotsPerSeries.Minimum, numShotsPerSeries.Maximum);
                numMaxPerShot.Value = Clamp(current.MaxPerShot, numMaxPerShot.Minimum, numMaxPerShot.Maximum);
                DisciplineProfile profile = GetSelectedProfile();
                // A stored summary takes priority over the selected profile's info text. An empty
                // summary with no selected profile leaves the box empty.
                txtProfileSummary.Text = !string.IsNullOrWhiteSpace(current.ProfileSummary)
                    ? W500Localization.ProfileSummaryText(current.ProfileSummary)
                    : (profile == null ? "" : profile.BuildInfoText());
                RebuildSeriesValueInputs();
                UpdateChampionshipVisibility();
                RefreshParticipantViews();
                ClearParticipantFields();
                CheckStandAvailability();
                // Reached only when every assignment above succeeded, so a failed load leaves
                // hasUnsavedChanges as it was.
                hasUnsavedChanges = false;
            }
            finally
            {
                isLoadingControls = false;
                profileSnapshotRefreshRequested = false;
            }
        }

        /// <summary>
        /// Re-applies localization and control numbering to the whole form. When the event arrives
        /// off the UI thread, the work is queued with BeginInvoke; otherwise it runs straight away.
        /// </summary>
        private void HandleLanguageChanged(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            Action refresh = delegate
            {
                try
                {
                    W500Localization.Apply(this);
                    W5210ControlNumbering.Apply(this);
                    // Only a placeholder director is retranslated; a real name typed by the user
                    // is left unchanged.
                    if (txtDirector != null && IsDirectorPlaceholder(txtDirector.Text))
                    {
                        txtDirector.Text = W500Localization.ProgramText("Bitte eingeben");
                    }
                    RefreshLanguageDependentContent();
                    // Passes the last status text through UpdateStatus again so the status line is
                    // rebuilt after the switch.
                    UpdateStatus(currentStatusText);
                }
                catch { }
            };
            if (this.InvokeRequired)
            {
                // Without a handle BeginInvoke cannot marshal the call, so the update is dropped.
                // An InvalidOperationException from a handle destroyed in the meantime is ignored
                // as well.
                if (!this.IsHandleCreated || this.IsDisposed || this.Disposing) return;
                try
                {
                    this.BeginInvoke(refresh);
                }
                catch (InvalidOperationException) { }
            }
            else
            {
                refresh();
            }
        }

        /// <summary>
        /// Picks the summary text in this order: the stored snapshot when no refresh is pending,
        /// then the selected profile's info text, then the stored summary, with null treated as
        /// empty. The combos and grids are then refreshed or invalidated so their shown text is
        /// redrawn.
        /// </summary>
        private void RefreshLanguageDependentContent()
        {
            if (txtProfileSummary != null)
            {
                DisciplineProfile selected = GetSelectedProfile();
                if (!profileSnapshotRefreshRequested && current != null && !string.IsNullOrWhiteSpace(current.ProfileSummary))
                {
                    txtProfileSummary.Text = W500Localization.ProfileSummaryText(current.ProfileSummary);
                }
                else if (selected != null)
                {
                    txtProfileSummary.Text = selected.BuildInfoText();
                }
                else if (current != null)
                {
                    txtProfileSummary.Text = W500Localization.ProfileSummaryText(current.ProfileSummary ?? "");
                }
            }
            UpdateProfileDetailOverlay();
            CheckStandAvailability();
            if (cmbVenueMode != null) cmbVenueMode.Refresh();
            if (cmbType != null) cmbType.Refresh();
            if (cmbChampionship != null) cmbChampionship.Refresh();
            if (cmbWeaponType != null) cmbWeaponType.Refresh();
            if (cmbFederation != null) cmbFederation.Refresh();
            if (cmbDiscipline != null) cmbDiscipline.Refresh();
            if (gridParticipants != null) gridParticipants.Invalidate();
            if (gridRanking != null) gridRanking.Invalidate();
        }

        /// <summary>
        /// Builds the multi-line German summary that is stored as ProfileSummary. Optional lines
        /// appear only when their value is non-blank or greater than zero. Numbers use the
        /// invariant culture, and Trim removes the final line break.
        /// </summary>
        private static string BuildCanonicalProfileSummary(DisciplineProfile profile)
        {
            if (profile == null) { return ""; }
            var text = new System.Text.StringBuilder();
            text.AppendLine(profile.Federation + " " + profile.Code + " – " + profile.Name);
            if (!string.IsNullOrWhiteSpace(profile.WeaponType)) text.AppendLine("Sportgeräteart: " + profile.WeaponType);
            if (!string.IsNullOrWhiteSpace(profile.Distance)) text.AppendLine("Entfernung: " + profile.Distance);
            text.AppendLine("Profilautomatik: " + profile.DetailLevelText);
            // The maximum is SeriesCount × ShotsPerSeries × MaxPerShot. For example, 20 × 3 × 10
            // gives "maximal 600 Ringe", and 60 shots at 10.9 give 654.
            if (profile.HasNumericScoring)
                text.AppendLine("Wertung: " + profile.SeriesCount + " Serie(n) × " + profile.ShotsPerSeries + " Schuss; maximal " +
                                ((profile.SeriesCount * profile.ShotsPerSeries) * profile.MaxPerShot).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " Ringe");
            else text.AppendLine("Wertung/Ablauf: gemäß aktuellem Regelwerk und Ausschreibung");
            if (profile.TotalShotsFired > 0) text.AppendLine("Abzugebende Schüsse: " + profile.TotalShotsFired);
            if (profile.CountedShots > 0) text.AppendLine("Gewertete Schüsse: " + profile.CountedShots);
            if (profile.MaximumResult > 0) text.AppendLine("Offizieller Maximalwert: " + profile.MaximumResult.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(profile.ScoringMode)) text.AppendLine("Wertungsart: " + profile.ScoringMode);
            if (!string.IsNullOrWhiteSpace(profile.TimeText)) text.AppendLine("Zeit: " + profile.TimeText);
            if (!string.IsNullOrWhiteSpace(profile.Position)) text.AppendLine("Anschlag: " + profile.Position);
            if (!string.IsNullOrWhiteSpace(profile.Calibers)) text.AppendLine("Ausrüstung: " + profile.Calibers);
            if (!string.IsNullOrWhiteSpace(profile.Targets)) text.AppendLine("Scheiben: " + profile.Targets);
            if (profile.Stages != null && profile.Stages.Count > 0)
            {
                text.AppendLine("Ablauf:");
                foreach (DisciplineStage stage in profile.Stages)
                {
                    // Each stage becomes one bullet line listing its title, distance, series,
                    // shots per series and time, in that order.
                    text.AppendLine("• " + string.Format("{0}: {1}, {2} Serie(n) × {3} Schuss, {4}", stage.Title, stage.Distance, stage.Series, stage.ShotsPerSeries, stage.Time));
                }
            }
            if (!string.IsNullOrWhiteSpace(profile.Description)) text.AppendLine(profile.Description);
            if (!string.IsNullOrWhiteSpace(profile.RuleStatus)) text.AppendLine("Regelwerksstand: " + profile.RuleStatus);
            if (!string.IsNullOrWhiteSpace(profile.CatalogStand)) text.AppendLine("Katalogstand: " + profile.CatalogStand);
            if (!string.IsNullOrWhiteSpace(profile.SourceStatus)) text.AppendLine("Quellenstatus: " + profile.SourceStatus);
            if (!string.IsNullOrWhiteSpace(profile.SourceUrl)) text.AppendLine("Quelle: " + profile.SourceUrl);
            return text.ToString().Trim();
        }

        /// <summary>
        /// Bounds value to the range min..max. For example, 25 with range 1..20 gives 20, and -3
        /// gives 1.
        /// </summary>
        private decimal Clamp(decimal value, decimal min, decimal max) { return Math.Min(max, Math.Max(min, value)); }

        /// <summary>
        /// A null competition, or any of the three scoring values at zero or below, counts as
        /// incomplete.
        /// </summary>
        private static bool HasCompleteScoringConfiguration(CompetitionRecord competition)
        {
            return competition != null && competition.SeriesCount > 0 && competition.ShotsPerSeries > 0 && competition.MaxPerShot > 0m;
        }

        /// <summary>
        /// Copies the selected profile's code, name, summary and rule data into current as a fixed
        /// snapshot. Without a profile it uses the fallback code and name, keeps the summary box
        /// text and blanks the rule fields. Either way the refresh request is cleared, so later
        /// reads keep this snapshot until a new refresh is requested.
        /// </summary>
        private void ApplyProfileSnapshot(DisciplineProfile profile, string fallbackCode, string fallbackName)
        {
            if (current == null) { return; }
            if (profile != null)
            {
                current.DisciplineCode = profile.Code;
                current.DisciplineName = profile.Name;
                current.ProfileSummary = BuildCanonicalProfileSummary(profile);
                current.RuleVersion = profile.RuleStatus ?? "";
                current.BowRuleKey = profile.BowRuleKey ?? "";
                current.BowRuleVersion = profile.BowRuleVersion ?? "";
                current.BowValidFrom = profile.BowValidFrom ?? "";
                // A negative profile maximum is stored as 0.
                current.OfficialMaximumResultSnapshot = Math.Max(0m, profile.MaximumResult);
            }
            else
            {
                current.DisciplineCode = fallbackCode ?? "";
                current.DisciplineName = fallbackName ?? "";
                current.ProfileSummary = txtProfileSummary == null ? "" : (txtProfileSummary.Text ?? "").Trim();
                current.RuleVersion = "";
                current.BowRuleKey = "";
                current.BowRuleVersion = "";
                current.BowValidFrom = "";
                current.OfficialMaximumResultSnapshot = 0m;
            }
            profileSnapshotRefreshRequested = false;
        }

        /// <summary>
        /// Builds a planned record from the controls and checks it before current is touched.
        /// Participant locking, profile availability, the parameter checks and every participant's
        /// results are all checked against it. A failed check throws InvalidDataException. Only
        /// after all checks pass are the control values copied into current, followed by one more
        /// parameter check on the full record.
        /// </summary>
        private void ReadControlsToCurrent()
        {
            string code, name;
            ParseDisciplineText(cmbDiscipline.Text, out code, out name);
            DisciplineProfile selectedProfile = GetSelectedProfile();
            // Choosing the own-discipline entry overrides whatever code and name were parsed from
            // the text.
            if (IsOwnDisciplineSelection(cmbDiscipline.Text)) { code = ""; name = "Eigene Disziplin"; }
            // The rule snapshot fields come from the selected profile only when a refresh is
            // requested. Otherwise they repeat current's values, so an untouched snapshot compares
            // as equal below.
            var plannedScoring = new CompetitionRecord
            {
                Date = dtCompetition.Value.Date,
                Federation = W500Localization.Canonical(cmbFederation.Text),
                DisciplineCode = selectedProfile == null ? code : selectedProfile.Code,
                DisciplineName = selectedProfile == null ? name : selectedProfile.Name,
                WeaponType = W500Localization.Canonical(cmbWeaponType.Text),
                Distance = cmbDistance.Text.Trim(),
                SeriesCount = (int)numSeriesCount.Value,
                ShotsPerSeries = (int)numShotsPerSeries.Value,
                MaxPerShot = numMaxPerShot.Value,
                BowRuleKey = profileSnapshotRefreshRequested ? (selectedProfile == null ? "" : selectedProfile.BowRuleKey ?? "") : current.BowRuleKey,
                BowRuleVersion = profileSnapshotRefreshRequested ? (selectedProfile == null ? "" : selectedProfile.BowRuleVersion ?? "") : current.BowRuleVersion,
                BowValidFrom = profileSnapshotRefreshRequested ? (selectedProfile == null ? "" : selectedProfile.BowValidFrom ?? "") : current.BowValidFrom,
                RuleVersion = profileSnapshotRefreshRequested ? (selectedProfile == null ? "" : selectedProfile.RuleStatus ?? "") : current.RuleVersion,
                OfficialMaximumResultSnapshot = profileSnapshotRefreshRequested
                    ? (selectedProfile == null ? 0m : Math.Max(0m, selectedProfile.MaximumResult))
                    : current.OfficialMaximumResultSnapshot
            };
            // Once participants exist, any difference in the scoring snapshot is refused. For
            // example, changing ShotsPerSeries from 3 to 4 with one participant throws before
            // anything is copied.
            if (current.Participants != null && current.Participants.Count > 0 && !BW0300SameScoringSnapshot(current, plannedScoring))
            {
                throw new System.IO.InvalidDataException(BW0300UiText.T("lockedParameters"));
            }
            // The selected profile must be available at the competition date.
            if (selectedProfile != null && !BW0300ProfileAvailable(selectedProfile, plannedScoring.Date))
            {
                throw new System.IO.InvalidDataException(BW0300UiText.T("future"));
            }
            BW0300ValidateCompetitionParameters(plannedScoring);
            if (current.Participants != null)
            {
                // Pending registrations are skipped. Every other participant must pass validation
                // against the planned scoring.
                foreach (ParticipantResult participant in System.Linq.Enumerable.Where(current.Participants, x => !BW0300Scoring.IsPendingRegistration(x)))
                {
                    BW0300Scoring.Validate(plannedScoring, participant);
                }
            }
            current.VenueMode = W500Localization.Canonical(cmbVenueMode.Text);
            current.Name = txtCompetitionName.Text.Trim();
            current.Date = dtCompetition.Value.Date;
            current.HostClub = HostClubEditable ? cmbHostClub.Text.Trim() : FixedHostClub;
            // The host organization is looked up by name; no match stores an empty Id.
            OrganizationRecord hostOrganization = W3DataTools.FindByName(data, current.HostClub);
            current.HostOrganizationId = hostOrganization == null ? "" : hostOrganization.Id;
            current.GuestClubs = GetGuestClubsFromUi();
            current.GuestClub = System.Linq.Enumerable.FirstOrDefault(current.GuestClubs) ?? "";
            current.Location = txtLocation.Text.Trim();
            string editedDirector = txtDirector.Text.Trim();
            // A placeholder entry is stored as the canonical German placeholder, not as the
            // displayed localized text.
            current.Director = DirectorEditable ? (IsDirectorPlaceholder(editedDirector) ? "Bitte eingeben" : editedDirector) : FixedDirector;
            current.Federation = W500Localization.Canonical(cmbFederation.Text);
            OrganizationRecord federationOrganization = W3DataTools.FindByShortName(data, current.Federation);
            current.FederationOrganizationId = federationOrganization == null ? "" : federationOrganization.Id;
            current.EventType = W500Localization.Canonical(cmbType.Text);
            // The championship level is kept only for the event type "Meisterschaft". Both sides
            // are compared in canonical form, so localized combo text still matches.
            current.ChampionshipLevel = W500Localization.Canonical(cmbType.Text) == "Meisterschaft" ? W500Localization.Canonical(cmbChampionship.Text) : "";
            current.WeaponType = W500Localization.Canonical(cmbWeaponType.Text);
            current.Distance = cmbDistance.Text.Trim();
            current.SeriesCount = (int)numSeriesCount.Value;
            current.ShotsPerSeries = (int)numShotsPerSeries.Value;
            current.MaxPerShot = numMaxPerShot.Value;
            // Discipline code, name and the rule snapshot change only here, through
            // ApplyProfileSnapshot. Without a pending refresh they keep their previous values even
            // if the discipline text was edited.
            if (profileSnapshotRefreshRequested)
            {
                ApplyProfileSnapshot(selectedProfile, code, name);
            }
            BW0300ValidateCompetitionParameters(current);
        }

        /// <summary>
        /// Compares every scoring-relevant field with ordinal comparison and null treated as empty.
        /// So null and "" match, but a difference in letter case does not. If either record is
        /// null, they count as different.
        /// </summary>
        private static bool BW0300SameScoringSnapshot(CompetitionRecord stored, CompetitionRecord planned)
        {
            if (stored == null || planned == null) { return false; }
            return string.Equals(stored.Federation ?? "", planned.Federation ?? "", StringComparison.Ordinal)
                && string.Equals(stored.WeaponType ?? "", planned.WeaponType ?? "", StringComparison.Ordinal)
                && string.Equals(stored.DisciplineCode ?? "", planned.DisciplineCode ?? "", StringComparison.Ordinal)
                && string.Equals(stored.DisciplineName ?? "", planned.DisciplineName ?? "", StringComparison.Ordinal)
                && string.Equals(stored.Distance ?? "", planned.Distance ?? "", StringComparison.Ordinal)
                && string.Equals(stored.BowRuleKey ?? "", planned.BowRuleKey ?? "", StringComparison.Ordinal)
                && string.Equals(stored.BowRuleVersion ?? "", planned.BowRuleVersion ?? "", StringComparison.Ordinal)
                && string.Equals(stored.BowValidFrom ?? "", planned.BowValidFrom ?? "", StringComparison.Ordinal)
                && string.Equals(stored.RuleVersion ?? "", planned.RuleVersion ?? "", StringComparison.Ordinal)
                && stored.SeriesCount == planned.SeriesCount
                && stored.ShotsPerSeries == planned.ShotsPerSeries
                && stored.MaxPerShot == planned.MaxPerShot
                && stored.OfficialMaximumResultSnapshot == planned.OfficialMaximumResultSnapshot;
        }

        /// <summary>
        /// Validates, writes and re-reads the current competition. Each failed check shows a
        /// message and returns before anything is written.
        /// </summary>
        private void SaveCurrentCompetition()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            try { KrhRequireWritable(false); }
            catch (System.Exception ex) { KrhShowError(this, ex); return; }
            if (!W1805ConfirmParticipantDraft("Wettkampfdaten speichern")) { return; }
            // InvalidDataException from the reading and validation step propagates out of this
            // method.
            ReadControlsToCurrent();
            if (!HasCompleteScoringConfiguration(current))
            {
                W500Localization.ShowMessage("Bitte die Wertungsfelder Serien, Schüsse je Serie und Maximalwert vollständig mit Werten größer als 0 eintragen.", "Wertungsdaten fehlen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                numSeriesCount.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(current.Name))
            {
                W500Localization.ShowMessage("Bitte eine Wettkampfbezeichnung eingeben.", "Hinweis", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(current.HostClub))
            {
                W500Localization.ShowMessage("Bitte einen gastgebenden Verein eintragen.", "Gastgeber fehlt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                cmbHostClub.Focus();
                return;
            }
            // With multiple clubs on, the number of distinct non-blank guest clubs must equal the
            // setting exactly. For example, with the setting 3 and the entries "Club A", "club a"
            // and "", only 1 is counted and the save stops.
            if (data.Settings.EnableMultipleClubs && GetCurrentGuestClubs().Count != data.Settings.AdditionalGuestClubCount)
            {
                W500Localization.ShowMessage("Bitte über 'Vereine ...' alle " + data.Settings.AdditionalGuestClubCount + " zusätzlichen Gastvereine eintragen.", "Gastvereine unvollständig", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string directorToPersist = (current.Director ?? "").Trim();
            if (string.IsNullOrWhiteSpace(directorToPersist) || IsDirectorPlaceholder(directorToPersist))
            {
                W500Localization.ShowMessage("Bitte den Namen der Wettkampfleitung eintragen.", "Wettkampfleitung fehlt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtDirector.Focus();
                return;
            }
            // New club names are added to the shared club list before the record is stored.
            AddClub(current.HostClub);
            foreach (string guestClub in GetCurrentGuestClubs()) { AddClub(guestClub); }
            current.Director = directorToPersist;
            current.Status = "In Bearbeitung";
            current.ModifiedAt = DateTime.Now;
            // Revision never drops below 2 after a save. Revision 0 or 1 becomes 2, and 5 becomes
            // 6.
            current.Revision = Math.Max(1, current.Revision) + 1;
            // An existing record with the same Id is replaced in place; otherwise current is
            // appended.
            int index = data.Competitions.FindIndex(x => x != null && x.Id == current.Id);
            if (index >= 0)
            {
                data.Competitions[index] = current;
                data.Competitions[index].Director = directorToPersist;
            }
            else
            {
                current.Director = directorToPersist;
                data.Competitions.Add(current);
            }
            // The Id and revision are captured before writing so the read-back copy can be matched
            // against them.
            string expectedCompetitionId = current.Id;
            int expectedRevision = current.Revision;

            SaveData();
            // Clients reload the authoritative data, which also updates w6100LoadedGeneration.
            // Otherwise the file pair is read, and a null result throws.
            AppData loaded = W6100MultiUser.IsClient ? W6100MultiUser.LoadAuthoritativeData(out w6100LoadedGeneration) : W6100DataSafety.LoadPair(dataFile, sharedDataFile);
            if (loaded == null) throw new System.IO.InvalidDataException("Der vollständige gespeicherte Datenstand konnte nicht zurückgelesen werden.");
            NormalizeLoadedData(loaded);
            // The saved competition must be found again with the expected revision and the same
            // trimmed director, or an InvalidDataException is thrown.
            CompetitionRecord storedCurrent = System.Linq.Enumerable.FirstOrDefault(loaded.Competitions, x => x != null && x.Id == expectedCompetitionId);
            if (storedCurrent == null) throw new System.IO.InvalidDataException("Der gespeicherte Wettkampf konnte im vollständigen Datenstand nicht wiedergefunden werden.");
            if (storedCurrent.Revision != expectedRevision) throw new System.IO.InvalidDataException("Die Revision des gespeicherten Wettkampfs stimmt nach dem Rücklesen nicht überein.");
            if (!string.Equals((storedCurrent.Director ?? "").Trim(), directorToPersist, StringComparison.Ordinal))
            {
                throw new System.IO.InvalidDataException("BW-01.80 Wettkampfleitung wurde nicht unverändert in der Datendatei gespeichert.");
            }

            // Only after every read-back check passes are data and current replaced. current now
            // refers to the instance inside the reloaded data.
            data = loaded;
            current = storedCurrent;
            hasUnsavedChanges = false;
            RefreshHistory(current.Id);
            // LoadCurrentToControls finds this same instance by Id and shows it without unsaved
            // changes.
            LoadCurrentToControls();
            W500Localization.ShowMessage("Die Wettkampfdaten BW-01 und BW-02 sowie alle bereits in BW-04 vorhandenen Teilnehmer und Ergebnisse wurden gespeichert und zurückgelesen. Nicht übernommene BW-03-Eingaben werden vor dem Speichern gesondert abgefragt.", "Wettkampfdaten gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Marks the open competition as completed after the same read-and-check step used when
        /// saving, followed by the closure issue list and a confirmation question.
        /// </summary>
        private void CompleteCompetition()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (data == null || current == null)
            {
                W500Localization.ShowMessage("Es ist kein gültiger Wettkampf geöffnet. Bitte zuerst einen Wettkampf auswählen oder neu anlegen.", "6.2 Wettkampf abschließen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Creates an empty competition list when data has none.
            if (data.Competitions == null) data.Competitions = new System.Collections.Generic.List<CompetitionRecord>();

            try { KrhRequireWritable(true); }
            catch (System.Exception ex) { KrhShowError(this, ex); return; }
            if (!W1805ConfirmParticipantDraft("Wettkampf abschließen")) { return; }
            ReadControlsToCurrent();
            // Any open issue blocks completion, and all issues are listed one per line in the
            // warning.
            System.Collections.Generic.List<string> issues = W1805ClosureIssues();
            if (issues.Count > 0)
            {
                W500Localization.ShowMessage("Der Wettkampf kann noch nicht abgeschlossen werden.\r\n\r\n- " + string.Join("\r\n- ", issues.ToArray()),
                    "6.2 Abschluss nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The question defaults to No (Button2); any answer other than Yes leaves the
            // competition unchanged.
            var result = W500Localization.ShowMessage("Die Abschlussprüfung ist ohne offene Pflichtpunkte beendet. Wettkampf jetzt als abgeschlossen kennzeichnen?", "6.2 Wettkampf abschließen", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (result != DialogResult.Yes) return;
            try
            {
                // A clone of current is committed with the status "Abgeschlossen"; current itself
                // is not passed in.
                KrhCommitCompetition(KrhClone(current), true, "Abgeschlossen");
            }
            catch (System.Exception ex) { KrhShowError(this, ex); return; }
            RefreshHistory();
            RefreshParticipantViews();
            W500Localization.ShowMessage("Der Wettkampf wurde nach vollständiger Abschlussprüfung als abgeschlossen gespeichert.", "Wettkampf abgeschlossen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Adds a trimmed, non-blank club name unless one already exists when letter case is
        /// ignored, so the first spelling stays.
        /// </summary>
        private void AddClub(string club)
        {
            club = (club ?? "").Trim();
            if (club.Length > 0 && !System.Linq.Enumerable.Any(data.Clubs, x => string.Equals(x, club, StringComparison.OrdinalIgnoreCase)))
                data.Clubs.Add(club);
        }
        /// <summary>
        /// Returns the guest clubs trimmed, without blanks and without duplicates that differ only
        /// in letter case. For example, " A ", "a" and "" give one entry. An empty list is first
        /// filled from the single GuestClub value.
        /// </summary>
        private System.Collections.Generic.List<string> GetCurrentGuestClubs()
        {
            if (current == null) return new System.Collections.Generic.List<string>();
            if (current.GuestClubs == null) current.GuestClubs = new System.Collections.Generic.List<string>();
            if (current.GuestClubs.Count == 0 && !string.IsNullOrWhiteSpace(current.GuestClub)) current.GuestClubs.Add(current.GuestClub);
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(current.GuestClubs, x => !string.IsNullOrWhiteSpace(x)), x => x.Trim()), System.StringComparer.OrdinalIgnoreCase));
        }
        /// <summary>
        /// With multiple clubs on, the list comes from current rather than from the single combo
        /// box. Otherwise it holds at most the one trimmed combo value.
        /// </summary>
        private System.Collections.Generic.List<string> GetGuestClubsFromUi()
        {
            if (data.Settings.EnableMultipleClubs) { return GetCurrentGuestClubs(); }
            string single = cmbGuestClub == null ? "" : cmbGuestClub.Text.Trim();
            if (!string.IsNullOrWhiteSpace(single)) return new System.Collections.Generic.List<string>() { single };
            return new System.Collections.Generic.List<string>();
        }
        /// <summary>
        /// Switches between the single guest combo and the summary box with its edit button,
        /// depending on the multiple-clubs setting. It returns early while any of these controls is
        /// null.
        /// </summary>
        private void UpdateGuestClubModeUi()
        {
            if (pnlGuestClubs == null || cmbGuestClub == null || txtGuestClubSummary == null || btnEditGuestClubs == null || lblGuestClubs == null) { return; }
            bool multiple = data != null && data.Settings != null && data.Settings.EnableMultipleClubs;
            cmbGuestClub.Visible = !multiple;
            txtGuestClubSummary.Visible = multiple;
            btnEditGuestClubs.Visible = multiple;
            W500Localization.SetLocalizedText(lblGuestClubs, multiple ? "Gastvereine  [?]" : "Gastverein  [?]");
            W500Localization.SetToolTip(fieldToolTip, lblGuestClubs, GetFieldHelp(multiple ? "Gastvereine" : "Gastverein"));
            // A host club that is not editable is forced to the fixed value and its combo is
            // disabled.
            if (!HostClubEditable && cmbHostClub != null)
            {
                cmbHostClub.Text = FixedHostClub;
                cmbHostClub.Enabled = false;
            }
            UpdateGuestClubSummary();
        }
        /// <summary>
        /// Shows the guest clubs joined by "; ", or a localized hint when there are none.
        /// </summary>
        private void UpdateGuestClubSummary()
        {
            if (txtGuestClubSummary == null) { return; }
            var guests = GetCurrentGuestClubs();
            txtGuestClubSummary.Text = guests.Count == 0 ? W500Localization.ProgramText("Keine Gastvereine eingetragen") : string.Join("; ", guests.ToArray());
        }
    }
}
