/*
 * Loads, repairs, saves and restores the form's AppData, and keeps the competition pickers in step
 * with it. NormalizeLoadedData fills null collections, missing ids, timestamps, revisions and
 * default statuses so the rest of the form can read records without null checks; LoadData,
 * SaveData and the conflict reload each run it. Saving goes through W6100MultiUser with the
 * generation number last loaded, and a server-side "Datenstand wurde inzwischen" conflict leads to
 * reloading the authoritative state instead of overwriting it. Load or reload failures set
 * dataWriteBlocked, which makes every later SaveData throw until a load succeeds. After a save or
 * reload, the club combo boxes and the history list are rebuilt from data and current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm
    {
        /// <summary>
        /// Mutates loaded in place and returns nothing; a null argument is ignored. The checks here
        /// fill a value only when it is null, blank, DateTime.MinValue or a revision below 1, so
        /// values that are already set are kept. The fixed host club and director overrides are the
        /// exception and are reapplied on every call. New ids are Guids in "N" format, 32 hex
        /// digits with no hyphens.
        /// </summary>
        private void NormalizeLoadedData(AppData loaded)
        {
            if (loaded == null) return;
            if (loaded.Competitions == null) loaded.Competitions = new List<CompetitionRecord>();
            if (loaded.Clubs == null) loaded.Clubs = new List<string>();
            if (loaded.Members == null) loaded.Members = new List<MemberRecord>();
            if (loaded.StartRegistrations == null) loaded.StartRegistrations = new List<StartRegistration>();
            if (loaded.CustomDisciplines == null) loaded.CustomDisciplines = new List<CustomDisciplineRecord>();
            if (loaded.Organizations == null) loaded.Organizations = new List<OrganizationRecord>();
            if (loaded.Memberships == null) loaded.Memberships = new List<MembershipRecord>();
            if (loaded.ImportLogs == null) loaded.ImportLogs = new List<ImportLogRecord>();
            if (loaded.MobileSessions == null) loaded.MobileSessions = new List<MobileSessionRecord>();
            if (loaded.ClubDirectory == null) loaded.ClubDirectory = new List<ClubDirectoryRecord>();
            if (loaded.InvitationCampaigns == null) loaded.InvitationCampaigns = new List<InvitationCampaignRecord>();
            if (loaded.DemoGroups == null) loaded.DemoGroups = new List<DemoGroupRecord>();
            if (loaded.Settings == null) loaded.Settings = StandSettings.CreateDefaults();
            loaded.Settings.Normalize();
            W3DataTools.EnsureW3Data(loaded);
            // With a non-editable host club, the stored default is forced to FixedHostClub on
            // every load and save, replacing whatever was persisted.
            if (!HostClubEditable) loaded.Settings.DefaultHostClub = FixedHostClub;

            foreach (CompetitionRecord competition in loaded.Competitions)
            {
                if (competition == null) continue;
                if (string.IsNullOrWhiteSpace(competition.Id)) competition.Id = Guid.NewGuid().ToString("N");
                if (competition.Participants == null) competition.Participants = new List<ParticipantResult>();
                if (competition.GuestClubs == null) competition.GuestClubs = new List<string>();
                // The single GuestClub value is moved into the list only when the list is empty,
                // so a record that already has a list keeps it and the single value is not merged
                // in.
                if (competition.GuestClubs.Count == 0 && !string.IsNullOrWhiteSpace(competition.GuestClub)) competition.GuestClubs.Add(competition.GuestClub);
                // Blank entries are dropped, the rest trimmed, then duplicates removed
                // case-insensitively, keeping the first spelling: {" Club A", "club a", ""}
                // becomes {"Club A"}.
                competition.GuestClubs = competition.GuestClubs
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Keeps the single-value field equal to the first list entry, or "" for an empty
                // list, so code reading either field sees the same first guest club.
                competition.GuestClub = competition.GuestClubs.FirstOrDefault() ?? "";
                if (!HostClubEditable) competition.HostClub = FixedHostClub;
                if (!DirectorEditable) competition.Director = FixedDirector;
                if (string.IsNullOrWhiteSpace(competition.Status)) competition.Status = "Entwurf";
                // Creation time falls back to the competition date, and to the current time only
                // when the date is unset as well.
                if (competition.CreatedAt == DateTime.MinValue) competition.CreatedAt = competition.Date == DateTime.MinValue ? DateTime.Now : competition.Date;
                if (competition.ModifiedAt == DateTime.MinValue) competition.ModifiedAt = competition.CreatedAt;
                if (competition.Revision < 1) competition.Revision = 1;
                if (string.IsNullOrWhiteSpace(competition.SourceSystem)) competition.SourceSystem = "MILELOR";
                if (string.IsNullOrWhiteSpace(competition.RecordStatus)) competition.RecordStatus = "aktiv";
                // The host organization id is looked up by name only when it is missing; if no
                // organization matches, the id stays blank and the lookup is tried again on the
                // next normalization.
                if (string.IsNullOrWhiteSpace(competition.HostOrganizationId))
                {
                    OrganizationRecord hostOrganization = W3DataTools.FindByName(loaded, competition.HostClub);
                    if (hostOrganization != null) competition.HostOrganizationId = hostOrganization.Id;
                }

                foreach (ParticipantResult participant in competition.Participants)
                {
                    if (participant == null) continue;
                    if (string.IsNullOrWhiteSpace(participant.Id)) participant.Id = Guid.NewGuid().ToString("N");
                    if (participant.SeriesValues == null) participant.SeriesValues = new List<decimal>();
                    if (participant.TotalCorrectionReason == null) participant.TotalCorrectionReason = "";
                    // With no total correction flagged, the corrected total, the calculated total
                    // and the correction time are reset, so no stale correction values remain once
                    // the flag is off.
                    if (!participant.HasTotalCorrection)
                    {
                        participant.CorrectedTotal = 0m;
                        participant.CalculatedTotalAtCorrection = 0m;
                        participant.TotalCorrectedAt = DateTime.MinValue;
                    }
                    // A positive tie distance stored without the entered flag is marked as
                    // entered; a distance of 0 leaves the flag unchanged.
                    if (!participant.TieDistanceEntered && participant.TieDistanceMm > 0m) participant.TieDistanceEntered = true;
                    if (participant.ManualPriority < 0) participant.ManualPriority = 0;
                    // Participants inherit the competition's CreatedAt, which was already filled
                    // above, so neither timestamp is left at MinValue.
                    if (participant.CreatedAt == DateTime.MinValue) participant.CreatedAt = competition.CreatedAt;
                    if (participant.ModifiedAt == DateTime.MinValue) participant.ModifiedAt = participant.CreatedAt;
                    if (participant.Revision < 1) participant.Revision = 1;
                    if (string.IsNullOrWhiteSpace(participant.SourceSystem)) participant.SourceSystem = "MILELOR";
                    if (string.IsNullOrWhiteSpace(participant.RecordStatus)) participant.RecordStatus = "aktiv";
                    // Club name, organization id and federation snapshots are set only while
                    // empty, so existing snapshots are kept even if the club or organization later
                    // changes. The federation is taken only when an organization with the club's
                    // name is found.
                    if (string.IsNullOrWhiteSpace(participant.OrganizationNameSnapshot)) participant.OrganizationNameSnapshot = participant.Club;
                    if (string.IsNullOrWhiteSpace(participant.OrganizationIdSnapshot))
                    {
                        OrganizationRecord organization = W3DataTools.FindByName(loaded, participant.Club);
                        if (organization != null)
                        {
                            participant.OrganizationIdSnapshot = organization.Id;
                            if (string.IsNullOrWhiteSpace(participant.FederationSnapshot)) participant.FederationSnapshot = organization.Federation;
                        }
                    }
                }
            }

            // Member, organization and membership records are each handed to the matching
            // W3DataTools metadata helper.
            foreach (MemberRecord member in loaded.Members)
                W3DataTools.EnsureMemberMetadata(member);
            foreach (OrganizationRecord organization in loaded.Organizations)
                W3DataTools.EnsureOrganizationMetadata(organization);
            foreach (MembershipRecord membership in loaded.Memberships)
                W3DataTools.EnsureMembershipMetadata(membership);

            foreach (InvitationCampaignRecord campaign in loaded.InvitationCampaigns)
            {
                if (campaign == null) continue;
                if (string.IsNullOrWhiteSpace(campaign.Id)) campaign.Id = Guid.NewGuid().ToString("N");
                if (campaign.CreatedAt == DateTime.MinValue) campaign.CreatedAt = DateTime.Now;
                if (campaign.ModifiedAt == DateTime.MinValue) campaign.ModifiedAt = campaign.CreatedAt;
                if (campaign.Revision < 1) campaign.Revision = 1;
                if (string.IsNullOrWhiteSpace(campaign.OutputMode)) campaign.OutputMode = "E-Mail-Programm";
                if (campaign.Recipients == null) campaign.Recipients = new List<InvitationRecipientRecord>();
                foreach (InvitationRecipientRecord recipient in campaign.Recipients)
                {
                    if (recipient == null) continue;
                    if (string.IsNullOrWhiteSpace(recipient.Id)) recipient.Id = Guid.NewGuid().ToString("N");
                    // Dispatch status defaults to the general status. Response status copies it
                    // only for the three reply states and otherwise becomes "Rückmeldung
                    // ausstehend": Status "zugesagt" gives "zugesagt", while the default
                    // "Einladung erstellt" gives the pending value.
                    if (string.IsNullOrWhiteSpace(recipient.Status)) recipient.Status = "Einladung erstellt";
                    if (string.IsNullOrWhiteSpace(recipient.DispatchStatus)) recipient.DispatchStatus = recipient.Status;
                    if (string.IsNullOrWhiteSpace(recipient.ResponseStatus))
                    {
                        recipient.ResponseStatus = recipient.Status == "zugesagt" || recipient.Status == "abgesagt" || recipient.Status == "Starterliste eingegangen"
                            ? recipient.Status
                            : "Rückmeldung ausstehend";
                    }
                    if (recipient.ReminderStatus == null) recipient.ReminderStatus = "";
                    // Recipients without a timestamp take the campaign's ModifiedAt, which was
                    // filled a few lines earlier.
                    if (recipient.UpdatedAt == DateTime.MinValue) recipient.UpdatedAt = campaign.ModifiedAt;
                }
            }

            foreach (StartRegistration registration in loaded.StartRegistrations)
            {
                if (registration == null) continue;
                if (string.IsNullOrWhiteSpace(registration.Id)) registration.Id = Guid.NewGuid().ToString("N");
                // Registration creation time falls back to ImportedAt, and to the current time
                // only when that is unset too.
                if (registration.CreatedAt == DateTime.MinValue) registration.CreatedAt = registration.ImportedAt == DateTime.MinValue ? DateTime.Now : registration.ImportedAt;
                if (registration.ModifiedAt == DateTime.MinValue) registration.ModifiedAt = registration.CreatedAt;
                if (registration.Revision < 1) registration.Revision = 1;
                if (string.IsNullOrWhiteSpace(registration.SourceSystem)) registration.SourceSystem = "MILELOR";
                if (string.IsNullOrWhiteSpace(registration.RecordStatus)) registration.RecordStatus = "aktiv";
            }

            foreach (CustomDisciplineRecord discipline in loaded.CustomDisciplines)
            {
                if (discipline != null) W6400FreeDisciplineService.EnsureMetadata(discipline);
            }

            foreach (MobileSessionRecord session in loaded.MobileSessions)
            {
                if (session == null) continue;
                if (string.IsNullOrWhiteSpace(session.Id)) session.Id = Guid.NewGuid().ToString("N");
                if (session.ShotSeries == null) session.ShotSeries = new List<MobileShotSeries>();
                // The order matters: ImportedAt is filled first, CreatedAt copies it, and
                // ModifiedAt copies CreatedAt, so all three end up set even when none was stored.
                if (session.ImportedAt == DateTime.MinValue) session.ImportedAt = DateTime.Now;
                if (session.CreatedAt == DateTime.MinValue) session.CreatedAt = session.ImportedAt;
                if (session.ModifiedAt == DateTime.MinValue) session.ModifiedAt = session.CreatedAt;
                if (session.Revision < 1) session.Revision = 1;
                if (string.IsNullOrWhiteSpace(session.SourceSystem)) session.SourceSystem = "BM";
                if (string.IsNullOrWhiteSpace(session.RecordStatus)) session.RecordStatus = "aktiv";
                if (string.IsNullOrWhiteSpace(session.ReleaseLevel)) session.ReleaseLevel = "summary";
            }

            // Runs last, after every list on loaded is non-null and each record has been
            // normalized.
            W31ClubDirectoryTools.EnsureDefaults(loaded);
        }

        /// <summary>
        /// Copies an existing file into the "Datenrettung" folder under dataDirectory and returns
        /// the copy's path, or "" when path is blank or missing. The name is prefix, a dash, the
        /// local time down to ten-millionths of a second, then the original extension. File.Copy is
        /// called with overwrite false, so an existing file of the same name causes an exception
        /// rather than being replaced.
        /// </summary>
        private string ArchiveFile(string path, string prefix)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";
            string rescueDir = Path.Combine(dataDirectory, "Datenrettung");
            Directory.CreateDirectory(rescueDir);
            string archived = Path.Combine(rescueDir, prefix + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fffffff") + Path.GetExtension(path));
            File.Copy(path, archived, false);
            return archived;
        }

        /// <summary>
        /// Loads the stored data and its generation number, then, on non-client instances only,
        /// runs at most one of three migrations with a save: the demo competition migration,
        /// first-time demo provisioning, or the discipline metadata migration. Any exception
        /// anywhere in the method leaves an empty, normalized AppData in memory, blocks writes and
        /// shows a message.
        /// </summary>
        private void LoadData()
        {
            try
            {
                data = W6100MultiUser.LoadAuthoritativeData(out w6100LoadedGeneration);
                // Checked before NormalizeLoadedData, which runs EnsureMetadata on each
                // discipline, so the check and the rescue snapshot both see the data as stored.
                bool migrateDisciplines = data != null && !W6100MultiUser.IsClient && W6400FreeDisciplineService.RequiresMetadataMigration(data.CustomDisciplines);
                string migrationSnapshot = "";
                if (migrateDisciplines)
                {
                    migrationSnapshot = W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Datenrettung"), "VOR-W6400-DISZIPLINKENNUNGEN");
                }
                NormalizeLoadedData(data);
                if (!W6100MultiUser.IsClient && W1713DemoData.NeedsSharedCompetitionMigration(data))
                {
                    // A verified snapshot is written to the rescue folder before CreateOrReplace
                    // changes the data, so the data before migration can be restored.
                    W6100DataSafety.CreateVerifiedMergedSnapshot(data, Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-DEMO-MIGRATION");
                    W1713DemoData.CreateOrReplace(data);
                    data = W6100MultiUser.SaveAuthoritativeData(data, w6100LoadedGeneration);
                }
                else if (!W6100MultiUser.IsClient && data.Settings != null && !data.Settings.K2DemoDataProvisioned)
                {
                    W1713DemoData.CreateOrReplace(data);
                    data = W6100MultiUser.SaveAuthoritativeData(data, w6100LoadedGeneration);
                }
                else if (migrateDisciplines)
                {
                    data = W6100MultiUser.SaveAuthoritativeData(data, w6100LoadedGeneration);
                }
                // After any of the saves, the generation comes from KnownGeneration rather than
                // the load's out value, so the next SaveData passes the generation of the state
                // just written.
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                if (migrateDisciplines)
                {
                    string backupError;
                    // The backup is recorded only after the migrated data has been saved;
                    // backupError is not examined.
                    W6400OperationStore.RecordBackup(dataDirectory, true, migrationSnapshot, out backupError);
                }
                // A successful load clears the block, so a later load can lift a block set by an
                // earlier failure.
                dataWriteBlocked = false;
                dataLoadFailure = "";
            }
            catch (Exception ex)
            {
                // The empty data set lets the form render, but because dataWriteBlocked is set,
                // SaveData throws instead of writing it over the stored data.
                dataWriteBlocked = true;
                dataLoadFailure = ex.Message;
                data = new AppData();
                NormalizeLoadedData(data);
                W500Localization.ShowMessage(
                    "Der MILELOR-Datenbestand konnte nicht sicher geladen werden.\r\n\r\nBW bleibt vollständig schreibgesperrt; es werden keine Leer- oder Demodaten gespeichert.\r\n\r\n" + ex.Message,
                    "DATENSCHUTZSPERRE – MILELOR schreibt nicht",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Writes at most one automatic snapshot per 30 minutes, judged by the creation time (UTC)
        /// of the newest "MILELOR-Auto-*.xml" file. For example, a file 20 minutes old means
        /// nothing is written, and one 31 minutes old means a new snapshot is written. All
        /// exceptions are swallowed, so a failed backup never makes the calling SaveData fail.
        /// </summary>
        private void CreateAutomaticSnapshot()
        {
            try
            {
                // The folder path goes through ValidateLocalCStoragePolicy, and its return value
                // is used instead of the path that was built.
                string snapshotDir = W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(dataDirectory, "AutoSicherungen"), "automatische MILELOR-Sicherung");
                Directory.CreateDirectory(snapshotDir);
                FileInfo latest = new DirectoryInfo(snapshotDir).GetFiles("MILELOR-Auto-*.xml")
                    .OrderByDescending(x => x.CreationTimeUtc)
                    .FirstOrDefault();
                if (latest != null && DateTime.UtcNow - latest.CreationTimeUtc < TimeSpan.FromMinutes(30)) return;
                string snapshot = W6100DataSafety.CreateVerifiedMergedSnapshot(data, snapshotDir, "MILELOR-Auto");
                string backupError;
                W6400OperationStore.RecordBackup(dataDirectory, true, snapshot, out backupError);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Throws before any change when the form is read-only or writes are blocked. Otherwise it
        /// normalizes data and saves it with the generation last loaded. On a server, a generation
        /// conflict reloads the server state and always ends in W6100GenerationConflictException.
        /// Other exceptions propagate unchanged. After a save, current is re-found by id, the
        /// generation is updated, a snapshot is taken on non-clients, and the combos and status bar
        /// are refreshed.
        /// </summary>
        private void SaveData()
        {
            if (readOnlyMode) throw new InvalidOperationException(BW0300KrhText.T("readOnly"));
            if (dataWriteBlocked) throw new InvalidOperationException("Das Schreiben ist wegen eines Datenrettungsfehlers gesperrt. Bitte zuerst eine gültige Sicherung einlesen.");
            Directory.CreateDirectory(dataDirectory);
            NormalizeLoadedData(data);
            // The current competition's id is captured before the save because a client replaces
            // data with the server's copy, and a conflict replaces it with reloaded data.
            CompetitionRecord previousCurrent = current;
            string currentId = previousCurrent == null ? "" : previousCurrent.Id;
            try
            {
                bool isClient = W6100MultiUser.IsClient;
                AppData saved = W6100MultiUser.SaveAuthoritativeData(data, w6100LoadedGeneration);
                // Only a client adopts the returned AppData. The server keeps its in-memory
                // objects, so record references such as current stay valid there.
                if (isClient) data = saved;
            }
            catch (InvalidOperationException ex)
            {
                // The exception is rethrown unchanged unless this instance is the server and the
                // message contains the conflict phrase.
                if (!W6100MultiUser.IsServer || ex.Message.IndexOf("Datenstand wurde inzwischen", StringComparison.OrdinalIgnoreCase) < 0) throw;
                try
                {
                    ReloadAuthoritativeStateAfterGenerationConflict(currentId);
                }
                catch (Exception reloadError)
                {
                    dataWriteBlocked = true;
                    dataLoadFailure = "Der aktuelle Serverstand konnte nach einem Generationskonflikt nicht geladen werden: " + reloadError.Message;
                    throw new W6100GenerationConflictException(ex.Message + "\r\n\r\nW wurde schreibgesperrt, weil der aktuelle Serverstand nicht sicher neu geladen werden konnte.", reloadError);
                }
                // The method throws even after a successful reload, so the caller learns that the
                // local changes were dropped and not saved.
                throw new W6100GenerationConflictException(ex.Message + "\r\n\r\nDer aktuelle autoritative Serverstand wurde geladen. Der verworfene lokale Stand wurde nicht gespeichert.", ex);
            }
            NormalizeLoadedData(data);
            if (!string.IsNullOrWhiteSpace(currentId))
            {
                CompetitionRecord reloaded = data.Competitions.FirstOrDefault(x => x != null && x.Id == currentId);
                // If no competition with the remembered id exists in the saved data, the previous
                // object is kept as current.
                current = reloaded ?? previousCurrent;
            }
            w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
            if (!W6100MultiUser.IsClient) CreateAutomaticSnapshot();
            RefreshClubCombos();
            UpdateStatus((W6100MultiUser.IsClient ? "Am Server gespeichert: " : "Gespeichert: ") + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
        }

        /// <summary>
        /// Walks the exception and its InnerException chain. It returns true if any level is a
        /// W6100GenerationConflictException, or an InvalidOperationException whose message contains
        /// the conflict phrase, so conflicts wrapped by other exceptions are still recognized.
        /// </summary>
        private static bool IsW6100GenerationConflict(Exception error)
        {
            for (Exception ex = error; ex != null; ex = ex.InnerException)
            {
                if (ex is W6100GenerationConflictException) return true;
                if (ex is InvalidOperationException && ex.Message.IndexOf("Datenstand wurde inzwischen", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces data with the authoritative state. A null result counts as a failure: writes
        /// are blocked and the exception is rethrown. On success the block is lifted, the
        /// participant selection and the unsaved flag are discarded, and each UI control is
        /// refreshed only if it exists.
        /// </summary>
        private void ReloadAuthoritativeStateAfterGenerationConflict(string preferredCompetitionId)
        {
            AppData loaded;
            try
            {
                loaded = W6100MultiUser.LoadAuthoritativeData(out w6100LoadedGeneration);
                if (loaded == null) throw new InvalidDataException("Der autoritative Serverstand ist leer.");
            }
            catch (Exception ex)
            {
                dataWriteBlocked = true;
                dataLoadFailure = "Der aktuelle Serverstand konnte nach einem Generationskonflikt nicht geladen werden: " + ex.Message;
                throw;
            }
            NormalizeLoadedData(loaded);
            data = loaded;
            dataWriteBlocked = false;
            dataLoadFailure = "";
            CompetitionRecord preferred = string.IsNullOrWhiteSpace(preferredCompetitionId)
                ? null
                : data.Competitions.FirstOrDefault(x => x != null && x.Id == preferredCompetitionId);
            // The preferred competition wins when its id is still present; otherwise the one with
            // the latest Date is used, or none when the list is empty.
            current = preferred ?? data.Competitions.OrderByDescending(x => x.Date).FirstOrDefault();
            selectedParticipantId = null;
            hasUnsavedChanges = false;
            if (cmbHistory != null) RefreshHistory(current == null ? "" : current.Id);
            if (current != null && txtCompetitionName != null)
            {
                LoadCurrentToControls();
            }
            else
            {
                // With no competition to show, the grids and summary are cleared so they do not
                // keep showing the discarded state.
                if (gridParticipants != null) gridParticipants.Rows.Clear();
                if (gridRanking != null) gridRanking.Rows.Clear();
                if (lblSummary != null) lblSummary.Text = "";
            }
            UpdateStatus("Aktuellen autoritativen Serverstand nach Generationskonflikt übernommen");
        }

        /// <summary>
        /// Cleans up after a failed multi-step operation and returns text to append to its error
        /// message. A conflict reloads the server state and drops the snapshot. A null snapshot
        /// returns "" and changes nothing. Otherwise the snapshot is restored and saved: success
        /// returns a reset message, a conflict during that save reloads, and any other failure
        /// blocks writes and throws.
        /// </summary>
        private string RecoverFailedDataMutation(AppData snapshot, Exception failure, string operation)
        {
            string currentId = current == null ? "" : current.Id;
            if (IsW6100GenerationConflict(failure))
            {
                ReloadAuthoritativeStateAfterGenerationConflict(currentId);
                return "\r\n\r\nDer aktuelle autoritative Serverstand wurde neu geladen. Der alte " + operation + "-Snapshot wurde nicht gespeichert.";
            }
            if (snapshot == null) return "";
            // The snapshot object itself becomes data, so the earlier AppData and the records
            // reached through it are no longer used.
            data = snapshot;
            try
            {
                SaveData();
                return "\r\n\r\nAlle bereits begonnenen Änderungen wurden vollständig zurückgesetzt.";
            }
            catch (Exception ex)
            {
                if (IsW6100GenerationConflict(ex))
                {
                    ReloadAuthoritativeStateAfterGenerationConflict(currentId);
                    return "\r\n\r\nWährend der Rücksetzung wurde ein neuerer Serverstand erkannt und übernommen. Der alte " + operation + "-Snapshot wurde nicht gespeichert.";
                }
                dataWriteBlocked = true;
                dataLoadFailure = operation + "-Rücksetzung konnte nicht sicher gespeichert werden: " + ex.Message;
                throw new InvalidOperationException(dataLoadFailure, ex);
            }
        }

        /// <summary>
        /// Fills the host, guest and participant club combos with one shared list, keeping the text
        /// already typed in each. isLoadingControls is set for the duration and restored to its
        /// earlier value in finally, so a nested call does not clear it early. The list merges
        /// data.Clubs, active organizations that are not umbrella bodies, and the current
        /// competition's host and guest clubs. It is then trimmed, deduplicated case-insensitively
        /// and sorted by current culture.
        /// </summary>
        private void RefreshClubCombos()
        {
            bool wasLoading = isLoadingControls;
            isLoadingControls = true;
            try
            {
                string hostText = cmbHostClub == null ? "" : cmbHostClub.Text;
                string guestText = cmbGuestClub == null ? "" : cmbGuestClub.Text;
                string participantText = cmbParticipantClub == null ? "" : cmbParticipantClub.Text;
                List<string> clubs = new List<string>(data.Clubs ?? new List<string>());
                if (data.Organizations != null)
                {
                    clubs.AddRange(data.Organizations
                        .Where(x =>
                        {
                            if (x == null || !x.Active) return false;
                            string type = x.OrganizationType ?? "";
                            // Organization types are excluded by substring, ignoring case. For
                            // example, "Kreisverband" is excluded because it contains "Kreis",
                            // "Verein" is kept, and a null type counts as "" and is kept.
                            return type.IndexOf("Bund", StringComparison.OrdinalIgnoreCase) < 0
                                && type.IndexOf("Landes", StringComparison.OrdinalIgnoreCase) < 0
                                && type.IndexOf("Region", StringComparison.OrdinalIgnoreCase) < 0
                                && type.IndexOf("Bezirk", StringComparison.OrdinalIgnoreCase) < 0
                                && type.IndexOf("Kreis", StringComparison.OrdinalIgnoreCase) < 0;
                        })
                        .Select(x => x.Name));
                }
                if (current != null)
                {
                    if (!string.IsNullOrWhiteSpace(current.HostClub)) clubs.Add(current.HostClub);
                    foreach (string guestClub in GetCurrentGuestClubs())
                    {
                        if (!string.IsNullOrWhiteSpace(guestClub)) clubs.Add(guestClub);
                    }
                }
                clubs = clubs
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                foreach (ComboBox combo in new[] { cmbHostClub, cmbGuestClub, cmbParticipantClub })
                {
                    if (combo == null) continue;
                    combo.Items.Clear();
                    foreach (string club in clubs) combo.Items.Add(club);
                }
                // A non-editable host club is always shown as FixedHostClub, regardless of the
                // text typed before.
                if (cmbHostClub != null) cmbHostClub.Text = HostClubEditable ? hostText : FixedHostClub;
                if (cmbGuestClub != null) cmbGuestClub.Text = guestText;
                if (cmbParticipantClub != null) cmbParticipantClub.Text = participantText;
                UpdateGuestClubSummary();
            }
            finally
            {
                isLoadingControls = wasLoading;
            }
        }

        private void RefreshHistory()
        {
            RefreshHistory(current == null ? "" : current.Id);
        }

        /// <summary>
        /// Rebuilds the history combo: index 0 holds the placeholder text, followed by competitions
        /// newest first. The entry whose id matches is selected, or the placeholder when none does.
        /// HistoryChanged is unhooked during the rebuild so that setting SelectedIndex does not
        /// load a competition, and it is re-hooked in finally. Afterwards the delete checkbox is
        /// unticked and the combos are refreshed.
        /// </summary>
        private void RefreshHistory(string selectedCompetitionId)
        {
            if (cmbHistory == null) return;
            cmbHistory.SelectedIndexChanged -= HistoryChanged;
            cmbHistory.BeginUpdate();
            try
            {
                cmbHistory.Items.Clear();
                cmbHistory.Items.Add("– gespeicherten Wettkampf wählen –");
                foreach (CompetitionRecord competition in data.Competitions.OrderByDescending(x => x.Date))
                {
                    cmbHistory.Items.Add(competition);
                }
                int selectedIndex = 0;
                if (!string.IsNullOrWhiteSpace(selectedCompetitionId))
                {
                    // Starts at 1 to skip the placeholder string, which is not a
                    // CompetitionRecord.
                    for (int i = 1; i < cmbHistory.Items.Count; i++)
                    {
                        CompetitionRecord item = cmbHistory.Items[i] as CompetitionRecord;
                        if (item != null && string.Equals(item.Id, selectedCompetitionId, StringComparison.Ordinal))
                        {
                            selectedIndex = i;
                            break;
                        }
                    }
                }
                cmbHistory.SelectedIndex = selectedIndex;
                CompetitionRecord selected = cmbHistory.SelectedItem as CompetitionRecord;
                selectedCompetitionIdForDelete = selected == null ? "" : selected.Id;
            }
            finally
            {
                cmbHistory.EndUpdate();
                cmbHistory.SelectedIndexChanged += HistoryChanged;
            }
            if (chkDeleteCompetition != null) chkDeleteCompetition.Checked = false;
            UpdateCompetitionDeleteUi();
            RefreshClubCombos();
        }

        /// <summary>
        /// Loads the competition picked in the history combo. Choosing the placeholder only updates
        /// the delete controls. A competition no longer present in data, or a refused discard of
        /// unsaved changes, rebuilds the list so the selection returns to current. The rebuild
        /// unhooks this handler, so it does not run again.
        /// </summary>
        private void HistoryChanged(object sender, EventArgs e)
        {
            CompetitionRecord selectedItem = cmbHistory == null ? null : cmbHistory.SelectedItem as CompetitionRecord;
            selectedCompetitionIdForDelete = selectedItem == null ? "" : selectedItem.Id;
            UpdateCompetitionDeleteUi();
            if (selectedItem == null) return;
            CompetitionRecord competition = data.Competitions.FirstOrDefault(x => x != null && x.Id == selectedItem.Id);
            if (competition == null)
            {
                selectedCompetitionIdForDelete = "";
                RefreshHistory(current == null ? "" : current.Id);
                return;
            }
            if (dirtyTrackingEnabled && hasUnsavedChanges
                && W500Localization.ShowMessage("Ungespeicherte Änderungen verwerfen und den ausgewählten Wettkampf laden?", "Ungespeicherte Änderungen", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                RefreshHistory(current == null ? "" : current.Id);
                return;
            }
            current = competition;
            LoadCurrentToControls();
            selectedCompetitionIdForDelete = current.Id;
            UpdateCompetitionDeleteUi();
        }

        /// <summary>
        /// Two-step delete: the checkbox is enabled only for an existing competition, and the
        /// button appears only once the checkbox is ticked. Read-only mode disables both. The
        /// checkbox is unticked when the selected competition no longer exists.
        /// </summary>
        private void UpdateCompetitionDeleteUi()
        {
            if (cmbHistory == null || chkDeleteCompetition == null || btnDeleteCompetition == null) return;
            CompetitionRecord selected = cmbHistory.SelectedItem as CompetitionRecord;
            // When the placeholder is selected, the id remembered earlier is kept instead of being
            // cleared.
            if (selected != null) selectedCompetitionIdForDelete = selected.Id;
            bool exists = !string.IsNullOrWhiteSpace(selectedCompetitionIdForDelete)
                && data.Competitions.Any(x => x != null && x.Id == selectedCompetitionIdForDelete);
            if (!exists && chkDeleteCompetition.Checked) chkDeleteCompetition.Checked = false;
            chkDeleteCompetition.Enabled = exists && !readOnlyMode;
            btnDeleteCompetition.Visible = exists && chkDeleteCompetition.Checked;
            btnDeleteCompetition.Enabled = btnDeleteCompetition.Visible && !readOnlyMode;
        }

        /// <summary>
        /// Deletes the selected competition, or the remembered id when the placeholder is shown,
        /// after a confirmation that shows its participant count. Every record with that id is
        /// removed and the change is saved at once.
        /// </summary>
        private void DeleteSelectedCompetition()
        {
            if (readOnlyMode)
            {
                ShowExpiredNotice();
                return;
            }
            CompetitionRecord selectedItem = cmbHistory == null ? null : cmbHistory.SelectedItem as CompetitionRecord;
            string selectedId = selectedItem == null ? selectedCompetitionIdForDelete : selectedItem.Id;
            CompetitionRecord selected = data.Competitions.FirstOrDefault(x => x != null && x.Id == selectedId);
            if (selected == null)
            {
                selectedCompetitionIdForDelete = "";
                UpdateCompetitionDeleteUi();
                W500Localization.ShowMessage("Bitte zuerst unter 'Gespeichert' einen Wettkampf auswählen.", "Kein Wettkampf ausgewählt", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            int participantCount = selected.Participants == null ? 0 : selected.Participants.Count;
            if (!W343DeletionSafety.Confirm(this, "Wettkampf endgültig löschen", selected.ToString(), "Abhängige Teilnehmer und Ergebnisse: " + participantCount.ToString())) return;
            bool wasCurrent = current != null && current.Id == selected.Id;
            data.Competitions.RemoveAll(x => x != null && x.Id == selected.Id);
            selectedCompetitionIdForDelete = "";
            SaveData();
            // If the deleted competition was current, or nothing was current, a new competition is
            // started and the history shows the placeholder. Otherwise the history reselects
            // current and its controls are reloaded.
            if (wasCurrent || current == null)
            {
                NewCompetition(false);
                RefreshHistory("");
            }
            else
            {
                RefreshHistory(current.Id);
                LoadCurrentToControls();
            }
            W500Localization.ShowMessage("Der ausgewählte Wettkampf wurde gelöscht.", "Wettkampf gelöscht", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// The parameterless form passes true, while DeleteSelectedCompetition calls the overload
        /// with false.
        /// </summary>
        private void NewCompetition()
        {
            NewCompetition(true);
        }
    }
}
