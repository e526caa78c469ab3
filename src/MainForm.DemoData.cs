/*
 * Runs the main form's maintenance actions: creating and deleting a tagged demo data set, a full
 * reset, starting the uninstaller, finding local updates, and showing the info and expiry notices.
 * It also keeps the status bar current, polls for newer shared data every 2.5 seconds, handles
 * closing, and routes dashboard targets. The three actions that change data follow one sequence.
 * Each takes the exclusive maintenance lock, loads the authoritative data with its generation and
 * writes a verified snapshot to "Datenrettung". It then changes a clone or a new AppData, saves
 * against that generation, completes maintenance and swaps the in-memory data. A finally block
 * cancels maintenance unless the success flag was set.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ZenneRia
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Replaces or creates the demo data set on the authoritative store and then re-binds the
        /// in-memory competition. The previous selection and unsaved state are kept where possible.
        /// </summary>
        private void CreateK2DemoData()
        {
            // The read-only guard comes before any dialog, so an expired installation only sees
            // the expiry notice and never reaches the lock.
            if (readOnlyMode) { ShowExpiredNotice(); return; }

            // The prompt text depends on whether demo records already exist in the in-memory data:
            // replacing or creating fresh. The default button is No, so pressing Enter cancels.
            var confirm = W500Localization.ShowMessage(
                W1713DemoData.Exists(data)
                    ? "Die vorhandenen BW-Demodaten werden vollständig durch einen frischen Demobestand ersetzt. Echte Daten bleiben unverändert.\r\n\r\nFortfahren?"
                    : "Es werden vier eindeutig als DEMO gekennzeichnete Fantasievereine mit jeweils sechs Fantasieschützen in einem gemeinsamen BW-Vereinsvergleich angelegt. Echte Daten bleiben unverändert.\r\n\r\nFortfahren?",
                "BW-Demodaten", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;

            string maintenanceDenied;
            // When the lock is refused, the returned reason is shown and the method returns before
            // the try block, so no cancel is needed for a maintenance that never began.
            if (!W6100MultiUser.TryBeginExclusiveMaintenance(
                "BW-Demodaten anlegen", out maintenanceDenied))
            {
                W500Localization.ShowMessage(maintenanceDenied,
                    "Demodaten gesperrt", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // success is set only after CompleteExclusiveMaintenance, so a failure while loading,
            // snapshotting, changing or saving reaches the finally block and releases the lock
            // through CancelExclusiveMaintenance.
            bool success = false;
            try
            {
                long expectedGeneration;
                // expectedGeneration records which stored version the change is based on.
                // SaveAuthoritativeData receives it back, so the save is tied to that same
                // version.
                AppData serverData = W6100MultiUser.LoadAuthoritativeData(out expectedGeneration);

                // Vor jedem sichtbaren Demodaten-Eingriff wird der vorhandene Stand vollständig
                // verifiziert gesichert. Nur ausdrücklich gekennzeichnete Demodaten werden anschließend
                // in einer validierten Kopie angelegt oder entfernt.
                W6100DataSafety.CreateVerifiedMergedSnapshot(serverData,
                    System.IO.Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-DEMODATEN");

                // All demo changes run on this clone. If CreateOrReplace throws, the loaded server
                // data and the form's own data stay untouched, because data is only reassigned
                // after a successful save.
                AppData candidate = W6100MultiUser.CloneForTransaction(serverData);
                W1713DemoDataResult result = W1713DemoData.CreateOrReplace(candidate);
                // The object returned by the save becomes the new in-memory data below, rather
                // than the candidate that was passed in.
                AppData saved = W6100MultiUser.SaveAuthoritativeData(candidate, expectedGeneration);
                W6100MultiUser.CompleteExclusiveMaintenance(saved);
                success = true;
                // The id, the object reference and the dirty flag are captured before data is
                // replaced, so the selection can be resolved again against the saved store.
                string currentId = current == null ? "" : current.Id;
                CompetitionRecord currentSnapshot = current;
                bool dirty = hasUnsavedChanges;
                // NormalizeLoadedData runs on the saved object because it is the instance the form
                // works with from here on.
                data = saved;
                NormalizeLoadedData(data);
                // The competition is looked up by id in the saved data. If the id is empty or not
                // found, or unsaved edits exist, the previous in-memory object is kept.
                current = !dirty && !string.IsNullOrWhiteSpace(currentId)
                    ? data.Competitions.FirstOrDefault(x => x != null && x.Id == currentId)
                      ?? currentSnapshot : currentSnapshot;
                // Since the lookup only happens when nothing is dirty, a dirty state always keeps
                // the snapshot. dirty=true gives true, and dirty=false gives false, so the flag is
                // carried over unchanged.
                hasUnsavedChanges = dirty && ReferenceEquals(current, currentSnapshot);
                // Storing the known generation means the sync timer's TryGetNewerData check starts
                // from the state just saved.
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                RefreshHistory(current == null ? "" : current.Id);
                RefreshClubCombos();
                // The counts come from the result object returned by CreateOrReplace.
                W500Localization.ShowMessage("BW-Demodaten wurden angelegt.\r\n\r\nVereine: "
                       + result.Clubs + "\r\nSchützen: " + result.Members + "\r\nBogen-Wettkämpfe: "
                       + result.Competitions + "\r\nStartmeldungen: " + result.Starts
                       + "\r\n\r\nAlle Demodatensätze tragen die feste Demo-Gruppen-ID "
                       + "BW-DEMO-BOGEN-4X6-V1" + " und können getrennt von echten Daten gelöscht werden.",
                       "BW-Demodaten angelegt", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // ex.Message is appended to the fixed text, so the user sees the reason the lock,
                // the snapshot or the save gave.
                W500Localization.ShowMessage("Die BW-Demodaten konnten nicht angelegt werden.\r\n\r\n" + ex.Message,
                       "Demodatenfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on early returns and exceptions alike. A set success flag means maintenance
                // was already completed and must not be cancelled.
                if (!success)
                    W6100MultiUser.CancelExclusiveMaintenance();
            }
        }

        /// <summary>
        /// Removes only the demo group from the authoritative store. If the open competition
        /// belongs to that group, the form is reset to a new competition.
        /// </summary>
        private void DeleteK2DemoData()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // This check reads the in-memory data, not the server state, so the action is refused
            // when the locally loaded data holds no demo records.
            if (!W1713DemoData.Exists(data))
            {
                W500Localization.ShowMessage("Es sind keine BW-Demodaten vorhanden.", "BW-Demodaten",
                       MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var confirm = W500Localization.ShowMessage(
                "Ausschließlich Datensätze mit der festen Demo-Kennzeichnung werden gelöscht. Echte Vereine, Schützen, Wettkämpfe und Ergebnisse bleiben unverändert.\r\n\r\nBW-Demodaten jetzt löschen?",
                "Nur BW-Demodaten löschen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;

            string maintenanceDenied;
            if (!W6100MultiUser.TryBeginExclusiveMaintenance(
                "BW-Demodaten löschen", out maintenanceDenied))
            {
                W500Localization.ShowMessage(maintenanceDenied,
                    "Demodaten gesperrt", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            bool success = false;
            try
            {
                // The open competition counts as demo-owned only when IsDemo is set and its group
                // id matches, ignoring case. That competition is removed with the group, so it
                // must not stay bound.
                bool removeCurrent = current != null && current.IsDemo &&
                                     string.Equals(current.DemoGroupId, "BW-DEMO-BOGEN-4X6-V1",
                                     StringComparison.OrdinalIgnoreCase);
                // Captured before loading so the re-binding below compares against what the user
                // had open when the action started.
                string currentId = current == null ? "" : current.Id;
                CompetitionRecord currentSnapshot = current;
                bool dirty = hasUnsavedChanges;
                long expectedGeneration;
                AppData serverData = W6100MultiUser.LoadAuthoritativeData(out expectedGeneration);
                // The snapshot is written before anything is removed, under its own label so it
                // can be told apart from the creation snapshot.
                W6100DataSafety.CreateVerifiedMergedSnapshot(serverData,
                    System.IO.Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-DEMODATEN-LOESCHUNG");
                AppData candidate = W6100MultiUser.CloneForTransaction(serverData);
                // Remove works on the clone. The result counts feed the final message.
                W1713DemoDataResult result = W1713DemoData.Remove(candidate);
                AppData saved = W6100MultiUser.SaveAuthoritativeData(candidate, expectedGeneration);
                W6100MultiUser.CompleteExclusiveMaintenance(saved);
                success = true;
                data = saved;
                NormalizeLoadedData(data);
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                // After the open demo competition is deleted, the selected participant and the
                // unsaved flag are cleared too, because they referred to records that no longer
                // exist.
                if (removeCurrent)
                {
                    current = null;
                    selectedParticipantId = null;
                    hasUnsavedChanges = false;
                    // NewCompetition is called with false here, while the full reset calls it
                    // without arguments.
                    NewCompetition(false);
                }
                else
                {
                    // Same re-binding as after creation: unsaved edits keep the old object,
                    // otherwise the competition is looked up by id and falls back to the old
                    // object if it is missing.
                    current = !dirty && !string.IsNullOrWhiteSpace(currentId)
                        ? data.Competitions.FirstOrDefault(x => x != null && x.Id == currentId)
                          ?? currentSnapshot : currentSnapshot;
                    hasUnsavedChanges = dirty && ReferenceEquals(current, currentSnapshot);
                }
                RefreshHistory(current == null ? "" : current.Id);
                RefreshClubCombos();
                W500Localization.ShowMessage("Die BW-Demodaten wurden getrennt gelöscht.\r\n\r\nVereine: "
                       + result.Clubs + "\r\nSchützen: " + result.Members + "\r\nBogen-Wettkämpfe: "
                       + result.Competitions + "\r\nStartmeldungen: " + result.Starts
                       + "\r\n\r\nEchte Daten wurden nicht verändert.", "BW-Demodaten gelöscht",
                       MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Die BW-Demodaten konnten nicht gelöscht werden.\r\n\r\n" + ex.Message,
                       "Demodatenfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (!success)
                    W6100MultiUser.CancelExclusiveMaintenance();
            }
        }

        /// <summary>
        /// Looks for the uninstall script in the product root and asks for confirmation. It then
        /// starts the script through the shell without waiting for it, so the form keeps running.
        /// </summary>
        private void StartUninstall()
        {
            try
            {
                string uninstaller = System.IO.Path.Combine(
                    W1703DataSeparation.ProductRoot, "BW-Entfernen.cmd");
                // A missing script produces a warning that names the expected path, and the method
                // returns on the same line.
                if (!File.Exists(uninstaller))
                {
                    W500Localization.ShowMessage("Die Deinstallationsdatei wurde nicht gefunden.\n\n" + uninstaller,
                        "BW deinstallieren", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
                }
                var confirm = W500Localization.ShowMessage(
                    "Vor der Deinstallation empfiehlt sich eine aktuelle Datensicherung.\n\n"
                    + "Der Deinstaller entfernt ausschließlich diese Programminstallation. Der gemeinsam verwendete Datenordner und alle darin gespeicherten Daten bleiben vollständig erhalten.\n\n"
                    + "Deinstallation jetzt öffnen?", "BW deinstallieren",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (confirm != DialogResult.Yes) return;
                // UseShellExecute lets Windows open the .cmd file by its file association. The
                // working directory is the application base directory, not the product root.
                var startInfo = new ProcessStartInfo(uninstaller) { UseShellExecute = true,
                    WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Die Deinstallation konnte nicht gestartet werden.\n\n" + ex.Message,
                    "BW deinstallieren", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Wipes the whole store after a strong confirmation. It saves a fresh AppData against the
        /// loaded generation and then resets every selection and view.
        /// </summary>
        private void ResetAllData()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            // The summary is built from the in-memory counts and shown in the confirmation dialog.
            // It may differ from the server state loaded after the lock is taken.
            string summary = "Wettkämpfe: " + data.Competitions.Count +
                ", Schützen: " + data.Members.Count +
                ", Starts: " + data.StartRegistrations.Count +
                ", Organisationen: " + data.Organizations.Count +
                ", Mitgliedschaften: " + data.Memberships.Count +
                ", freie Disziplinen: " + data.CustomDisciplines.Count;
            // W343DeletionSafety.Confirm decides alone. Any result other than true aborts before
            // the lock is requested.
            if (!W343DeletionSafety.Confirm(this, "Gesamten Datenbestand endgültig löschen",
                "Alle Daten dieser BW-Installation", summary)) return;
            string maintenanceDenied;
            if (!W6100MultiUser.TryBeginExclusiveMaintenance("Komplettreset", out maintenanceDenied))
            {
                W500Localization.ShowMessage(maintenanceDenied, "Zurücksetzen gesperrt",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            bool success = false;
            try
            {
                long expectedGeneration;
                AppData serverData = W6100MultiUser.LoadAuthoritativeData(out expectedGeneration);
                // The returned snapshot path is shown in the final message. An empty or blank path
                // is shown as "nicht erforderlich".
                string snapshot = W6100DataSafety.CreateVerifiedMergedSnapshot(serverData,
                    System.IO.Path.Combine(dataDirectory, "Datenrettung"), "NOTFALL-VOR-KOMPLETTRESET");
                var fresh = new AppData();
                // K2DemoDataProvisioned is set on the empty store before normalizing and saving,
                // so the flag is part of the state that gets saved.
                fresh.Settings.K2DemoDataProvisioned = true;
                NormalizeLoadedData(fresh);
                // The saved object, not fresh, becomes the form's data, and it is normalized again
                // because it is a separate instance.
                var saved = W6100MultiUser.SaveAuthoritativeData(fresh, expectedGeneration);
                W6100MultiUser.CompleteExclusiveMaintenance(saved);
                success = true;
                data = saved;
                NormalizeLoadedData(data);
                // Competition, participant selection and the unsaved flag are cleared because
                // every record they could point to is gone.
                current = null;
                selectedParticipantId = null;
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                hasUnsavedChanges = false;
                RefreshHistory();
                // NewCompetition and LoadCurrentToControls run after the history refresh, so the
                // editor starts empty on the reset store.
                NewCompetition();
                LoadCurrentToControls();
                W500Localization.ShowMessage("Der gesamte Datenbestand wurde zurückgesetzt.\n\nAutomatische Notfallsicherung des vorherigen Standes:\n" + (string.IsNullOrWhiteSpace(snapshot)?"nicht erforderlich":snapshot), "Datenbestand zurückgesetzt", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Der Datenbestand konnte nicht zurückgesetzt werden.\n\n" + ex.Message, "Zurücksetzen fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (!success)
                    W6100MultiUser.CancelExclusiveMaintenance();
            }
        }

        /// <summary>
        /// Delegates directly to ImportMobileSmx.
        /// </summary>
        private void ShowMobileImportPreparation()
        {
            ImportMobileSmx();
        }

        private static Version NormalizeLocalUpdateVersion(Version value)
        {
            if (value == null) return null;
            int build = value.Build < 0 ? 0 : value.Build;
            int revision = value.Revision < 0 ? 0 : value.Revision;
            return new Version(value.Major, value.Minor, build, revision);
        }

        private static bool TryParseLocalUpdateVersionName(string fileName, Version currentInternalVersion,
            out Version normalizedVersion)
        {
            normalizedVersion = null;
            // A blank name or a missing current version fails, and normalizedVersion stays null.
            if (string.IsNullOrWhiteSpace(fileName) || currentInternalVersion == null) return false;
            Match match = Regex.Match(fileName,
                @"(?:^|[^A-Z0-9])(?:INTERN|BUILD|UPDATE)[-_ ]?(\d+\.\d+\.\d+(?:\.\d+)?)(?!\d|\.\d)",
                RegexOptions.IgnoreCase);
            Version found;
            // Only versions with the current major number count. With current 3.x, "UPDATE-4.0.0"
            // is rejected.
            if (!match.Success || !Version.TryParse(match.Groups[1].Value, out found) ||
                found.Major != currentInternalVersion.Major) return false;
            normalizedVersion = NormalizeLocalUpdateVersion(found);
            return true;
        }

        /// <summary>
        /// Prefers the embedded file version of an executable. The file name is used only when that
        /// version cannot be parsed.
        /// </summary>
        private static bool TryReadLocalExecutableUpdateVersion(string path, Version currentInternalVersion,
            out Version normalizedVersion)
        {
            normalizedVersion = null;
            if (string.IsNullOrWhiteSpace(path) || currentInternalVersion == null) return false;
            System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            Version versionFromFile;
            // The file version is accepted as it is, without the major-number check that the file
            // name fallback applies.
            if (Version.TryParse(info.FileVersion, out versionFromFile))
            {
                normalizedVersion = NormalizeLocalUpdateVersion(versionFromFile);
                return true;
            }
            // Falls Windows keine Dateiversion meldet, wird ausschließlich ein gültiger interner
            // Updatestand im Dateinamen berücksichtigt. Die sichtbare Version bleibt irrelevant.
            return TryParseLocalUpdateVersionName(System.IO.Path.GetFileName(path), currentInternalVersion,
                out normalizedVersion);
        }

        /// <summary>
        /// Searches one local folder for .zip and .exe updates newer than the internal version. It
        /// only reports the newest one, creates a backup and opens Explorer, and installs nothing
        /// itself.
        /// </summary>
        private void CheckForUpdates()
        {
            try
            {
                // The default folder lies under the data directory and is keyed by SoftwareClubId.
                // It is used when Settings is null or UpdateFolder is blank.
                string privateClubUpdateFolder = System.IO.Path.Combine(dataDirectory, "Updates",
                    "verein-" + SoftwareClubId);
                string configuredFolder = data.Settings == null || string.IsNullOrWhiteSpace(data.Settings.UpdateFolder)
                    ? privateClubUpdateFolder : data.Settings.UpdateFolder;
                // CreateDirectory does nothing if the folder exists, so the GetFiles call and the
                // Explorer call below always have a folder to work with.
                System.IO.Directory.CreateDirectory(configuredFolder);
                Version currentInternalVersion;
                // An internal version that cannot be parsed is raised as an exception, so the
                // catch block reports it instead of comparing against nothing.
                if (!Version.TryParse(InternalUpdateVersion, out currentInternalVersion))
                    throw new System.IO.InvalidDataException("Der interne Updatestand konnte nicht ausgelesen werden: " + InternalUpdateVersion);
                // Only top-level files are searched, and the extension is compared ignoring case,
                // so ".ZIP" and ".Exe" are included.
                var localUpdateFiles = Directory.GetFiles(configuredFolder, "*", System.IO.SearchOption.TopDirectoryOnly)
                    .Where(path => Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase)
                        || Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var newerLocalUpdates = new List<Tuple<Version, string>>();
                foreach (string candidatePath in localUpdateFiles)
                {
                    Version candidateVersion = null;
                    // Zip packages are checked by TryReadW1101PackageVersion and executables by
                    // TryReadLocalExecutableUpdateVersion. A file is kept only when its check
                    // passes.
                    bool packageCheckPassed = Path.GetExtension(candidatePath)
                        .Equals(".zip", StringComparison.OrdinalIgnoreCase)
                        ? TryReadW1101PackageVersion(candidatePath, out candidateVersion)
                        : TryReadLocalExecutableUpdateVersion(candidatePath, currentInternalVersion, out candidateVersion);
                    // Only versions strictly greater than the current one are collected, so an
                    // equal version is not offered.
                    if (packageCheckPassed && candidateVersion.CompareTo(currentInternalVersion) > 0)
                            newerLocalUpdates.Add(Tuple.Create(candidateVersion, candidatePath));
                }
                // When nothing newer exists, the prompt offers to open the folder. The default is
                // No.
                if (newerLocalUpdates.Count == 0)
                {
                    var noNewerResult = W500Localization.ShowMessage(
                        "Im lokalen Updateordner wurde kein neuerer interner Updatestand gefunden.\n\n" +
                        "Sichtbare Version: " + VersionText + "\n" +
                        "Interner Updatestand: " + currentInternalVersion + "\n" +
                        "Updateordner:\n" + configuredFolder + "\n\n" +
                        "Updateordner jetzt öffnen?",
                        "Keine neuere Version gefunden", System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Information,
                        System.Windows.Forms.MessageBoxDefaultButton.Button2);
                    if (noNewerResult == System.Windows.Forms.DialogResult.Yes)
                        Process.Start("explorer.exe", "\"" + configuredFolder + "\"");
                    return;
                }

                // The highest version wins. OrderByDescending keeps input order among equal
                // versions, so the file GetFiles listed first is chosen in a tie.
                var selectedUpdate = newerLocalUpdates.OrderByDescending(x => x.Item1).First();

                var result = W500Localization.ShowMessage(
                    "Ein neuerer interner Updatestand wurde gefunden:\n\n" +
                    "Interner Stand " + selectedUpdate.Item1 + "\n" + selectedUpdate.Item2 + "\n\n" +
                    "Vor einer Installation zuerst eine Datensicherung erstellen und anschließend den Updateordner öffnen?",
                    "Update gefunden", System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Information,
                    System.Windows.Forms.MessageBoxDefaultButton.Button1);
                // BackupData runs before Explorer opens with the chosen file selected, so a backup
                // exists before any manual install.
                if (result == System.Windows.Forms.DialogResult.Yes)
                {
                    BackupData();
                    Process.Start("explorer.exe", "/select,\"" + selectedUpdate.Item2 + "\"");
                }
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Die lokale Updateprüfung konnte nicht ausgeführt werden.\n\n" + ex.Message,
                    "Updateprüfung", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only the fixed text fragments go through ProgramText. The version, the build id and the
        /// contact lines are inserted as they are.
        /// </summary>
        private void ShowDevelopmentInfo()
        {
            W500Localization.ShowMessage(W500Localization.ProgramText("Bogensport-Manager Wettkampf\n\n")
                + VersionText + W500Localization.ProgramText("\nInterne Build-ID: ") + InternalUpdateVersion + "\n\n"
                + W500Localization.ProgramText(EditionText)
                + ".\n\n"
                + W500Localization.ProgramText("BW-11 lädt Handbücher, Flyer und weitere PDFs extern aus dem Sprachordner der gewählten Programmsprache.") + "\n\n"
                + W500Localization.ProgramText("Rückmeldungen und Verbesserungsvorschläge:") + "\n"
                + "Musterfirma | musterfirma.example\n" + "kontakt@musterfirma.example\n" + "+490000000000\n\n"
                + W500Localization.ProgramText(CopyrightText),
                W500Localization.ProgramText("Info") + " - " + VersionText, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Shown by every read-only guard. A detected clock rollback adds an extra first paragraph
        /// to the fixed text.
        /// </summary>
        private void ShowExpiredNotice()
        {
            W500Localization.ShowMessage((licenseState != null && licenseState.ClockRollbackDetected ? "Die Systemzeit wurde gegenüber dem letzten Start zurückgestellt.\n\n" : "")
                + "Die freigeschaltete Bearbeitungszeit ist abgelaufen.\n\n"
                + "Alle vorhandenen Daten bleiben vollständig erhalten und können weiterhin angesehen, gedruckt, als CSV exportiert und gesichert werden.\n\n"
                + "Durch ein Upgrade auf die Vollversion wird die Bearbeitung wieder freigeschaltet. Die vorhandene Datenbank wird dabei unverändert übernommen.\n\n"
                + "Kontakt: Fenridor - Software\nkontakt@musterfirma.example oder alternativ per WhatsApp",
                "Bearbeitungszeit abgelaufen – Daten bleiben erhalten", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void UpdateStatus(string text)
        {
            currentStatusText = string.IsNullOrWhiteSpace(text) ? CopyrightText : text;
            // The null check lets the method run before the status label exists; in that case only
            // currentStatusText is updated.
            if (lblStatus != null)
            {
                // While writing is blocked, the marker "SCHREIBSPERRE" is placed between the
                // version and the status text.
                lblStatus.Text = dataWriteBlocked
                    ? VersionText + " · " + W500Localization.ProgramText("SCHREIBSPERRE") + " – " + W500Localization.ProgramText(currentStatusText)
                    : VersionText + " · " + W500Localization.ProgramText(currentStatusText);
                W500Localization.SetToolTip(fieldToolTip, lblStatus,
                    W500Localization.ProgramText(currentStatusText) + " · " + W500Localization.T("Daten") + ": " + dataFile);
                // This second SetToolTip call replaces the one above, so while writing is blocked
                // the load failure reason is shown instead of the data path.
                if (dataWriteBlocked && !string.IsNullOrWhiteSpace(dataLoadFailure))
                    W500Localization.SetToolTip(fieldToolTip, lblStatus, "SCHREIBSPERRE: " + dataLoadFailure);
            }
        }

        /// <summary>
        /// Starts at most one 2500 ms Windows Forms timer, whose ticks run on the UI thread. Each
        /// tick refreshes license, input pause and role display. The shared data is reloaded only
        /// when no local edit could be overwritten.
        /// </summary>
        private void StartW6100Synchronization()
        {
            // An existing timer makes repeated calls do nothing. The field is set back to null
            // only in OnFormClosing.
            if (w6100SyncTimer != null) return;
            w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
            w6100SyncTimer = new System.Windows.Forms.Timer();
            w6100SyncTimer.Interval = 2500;
            w6100SyncTimer.Tick += delegate
            {
                bool pausedBefore = w1101InputsPaused;
                bool clientHealthyBefore = w1101LastClientHealthy;
                bool clientHealthy = W6100MultiUser.ClientConnectionHealthy;
                // The license is evaluated again as soon as the client connection changes from
                // unhealthy to healthy, otherwise at most once a minute. A tick 30 seconds after
                // the last evaluation with an unchanged connection skips it.
                if ((clientHealthy && !clientHealthyBefore)
                    || DateTime.UtcNow - w1101LastLicenseEvaluation >= TimeSpan.FromMinutes(1))
                {
                    EvaluateLicense();
                    w1101LastLicenseEvaluation = DateTime.UtcNow;
                }
                w1101LastClientHealthy = clientHealthy;
                UpdateW1101InputPause();
                // ApplyLicenseStateToUi runs only when the input pause state flipped during this
                // tick.
                if (pausedBefore != w1101InputsPaused) ApplyLicenseStateToUi();
                ApplyNetworkRoleToUi();
                // Standalone mode, read-only mode, unsaved changes or an open participant draft
                // stop the reload, so remote data never replaces local work in progress.
                if ((!W6100MultiUser.IsClient && !W6100MultiUser.IsServer) || readOnlyMode || hasUnsavedChanges || W1805HasParticipantDraft())
                    return;
                AppData loaded = null;
                // While writing is blocked, the full store is loaded whatever its generation, and
                // a failed load is retried quietly on the next tick. Otherwise TryGetNewerData is
                // asked for anything newer than the last known generation, and the tick ends when
                // nothing is returned.
                if (dataWriteBlocked)
                {
                    // Ein früherer Mehrbenutzer-Konflikt sperrt Änderungen absichtlich weiter. Sobald der
                    // verifizierte Server-Arbeitsplatz jedoch wieder einen gültigen Datenstand liefert,
                    // darf dieser nicht dauerhaft hinter der alten Schreibsperre sichtbar bleiben.
                    try { loaded = W6100MultiUser.LoadAuthoritativeData(); }
                    catch { return; }
                }
                else if (!W6100MultiUser.TryGetNewerData(w6100LoadedGeneration, out loaded) || loaded == null)
                    return;

                // Ids, not object references, are captured, because every record is a new instance
                // after the swap.
                string competitionId = current == null ? "" : current.Id;
                string participantId = selectedParticipantId ?? "";
                // A successful load also clears the write block and its failure text, so the
                // status bar leaves the blocked state.
                NormalizeLoadedData(loaded); data = loaded; dataWriteBlocked = false; dataLoadFailure = "";
                // Unlike after the demo actions there is no fallback: a competition that is no
                // longer in the loaded data leaves current set to null.
                current = string.IsNullOrWhiteSpace(competitionId) ? null
                    : data.Competitions.FirstOrDefault(x => x != null && x.Id == competitionId);
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                RefreshHistory(competitionId);
                RefreshParticipantViews();
                // The participant fields are reloaded only when the competition and the
                // participant both still exist.
                if (current != null && !string.IsNullOrWhiteSpace(participantId))
                {
                    ParticipantResult p = current.Participants.FirstOrDefault(x => x != null && x.Id == participantId);
                    if (p != null) W1805LoadParticipantToFields(p);
                }
                UpdateStatus("Aktuellen Datenstand vom Server übernommen");
                ApplyNetworkRoleToUi();
            };
            w6100SyncTimer.Start();
        }

        /// <summary>
        /// Handles three close paths. Dashboard back navigation and a user close of a reusable
        /// instance only hide the form. Any other close checks drafts and unsaved changes, then
        /// stops syncing and releases the participant lock.
        /// </summary>
        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            // The flag is reset here, so only this one close request is turned into a hide.
            if (dashboardBackNavigationRequested)
            {
                dashboardBackNavigationRequested = false;
                e.Cancel = true;
                DialogResult = DialogResult.Cancel;
                Hide();
                base.OnFormClosing(e);
                return;
            }
            // Only UserClosing is intercepted. Other close reasons fall through to the full
            // shutdown path below.
            if (dashboardReusableInstance && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                DialogResult = DialogResult.Cancel;
                Hide();
                base.OnFormClosing(e);
                return;
            }
            // A refused draft confirmation cancels closing before the unsaved-changes prompt
            // appears.
            if (!readOnlyMode && !W1805ConfirmParticipantDraft("Programm beenden")) { e.Cancel = true; return; }
            if (!readOnlyMode && hasUnsavedChanges)
            {
                // Yes saves silently first, No closes without saving, and Cancel keeps the form
                // open.
                DialogResult result = W500Localization.ShowMessage("Ungespeicherte Änderungen vor dem Beenden als Entwurf sichern?", "Programm beenden", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (result == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                if (result == DialogResult.Yes)
                {
                    // A failed save shows the error and keeps the form open, so unsaved work is
                    // not lost.
                    try { PersistCurrentSilently(); }
                    catch (Exception ex)
                    {
                        W500Localization.ShowMessage("Speichern fehlgeschlagen:\n\n" + ex.Message,
                            "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        e.Cancel = true;
                        return;
                    }
                }
            }
            // Cleanup runs only when the close goes ahead. The timer is stopped and disposed, so
            // no sync tick runs on a closing form, and the lock on the selected participant is
            // released.
            if (!e.Cancel)
            {
                if (w6100SyncTimer != null) { w6100SyncTimer.Stop(); w6100SyncTimer.Dispose(); w6100SyncTimer = null; }
                if (current != null && !string.IsNullOrWhiteSpace(selectedParticipantId))
                    W6100MultiUser.ReleaseParticipantLock(current.Id, selectedParticipantId);
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Routes a dashboard target name, compared ignoring case, to the matching section. A blank
        /// name or "main" does nothing, and an unknown name is ignored without a message.
        /// </summary>
        public void OpenDashboardTarget(string target)
        {
            if (string.IsNullOrWhiteSpace(target) || target.Equals("main", System.StringComparison.OrdinalIgnoreCase))
                return;

            // W6100 · Ein reiner Ergebnis-Arbeitsplatz erhält keine Wettkampf-, Schützen-,
            // Vereins-, Verwaltungs- oder Synchronisationswerkzeuge. Datenputzen, Löschen,
            // Netzwerksynchronisation und Programmjournal bleiben ausschliesslich beim Server.
            if (W6100MultiUser.ClientModeSelected
                && !target.Equals("analysis", System.StringComparison.OrdinalIgnoreCase)
                && !target.Equals("entry", System.StringComparison.OrdinalIgnoreCase)
                && !target.Equals("control", System.StringComparison.OrdinalIgnoreCase)
                && !target.Equals("output", System.StringComparison.OrdinalIgnoreCase)
                && !target.Equals("ui-settings", System.StringComparison.OrdinalIgnoreCase)
                && !target.Equals("license", System.StringComparison.OrdinalIgnoreCase)
                && !target.Equals("help", System.StringComparison.OrdinalIgnoreCase))
            {
                // Reached in client mode for any target outside analysis, entry, control, output,
                // ui-settings, license and help, for example "members" or "catalog". Nothing
                // opens.
                W500Localization.ShowMessage("Dieser Ergebnis-Arbeitsplatz darf vorhandene Ergebnisse erfassen, kontrollieren und ausgeben. Der gewählte Bereich bleibt dem Server-Arbeitsplatz vorbehalten.", "Server-Aufgabe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Each target appears at most once in the chain, so the first matching branch is
                // the only section opened.
                if (target.Equals("members", System.StringComparison.OrdinalIgnoreCase)) ShowMembersAndStarts();
                else if (target.Equals("nominations", System.StringComparison.OrdinalIgnoreCase)) ShowW1805NominationsHub();
                else if (target.Equals("entry", System.StringComparison.OrdinalIgnoreCase)) ShowW1805EntrySection();
                else if (target.Equals("control", System.StringComparison.OrdinalIgnoreCase)) ShowW1805ControlSection();
                else if (target.Equals("analysis", System.StringComparison.OrdinalIgnoreCase))
                {
                    ShowW1805AnalysisHub();
                }
                else if (target.Equals("output", System.StringComparison.OrdinalIgnoreCase)) ShowW1805OutputHub();
                else if (target.Equals("finish", System.StringComparison.OrdinalIgnoreCase)) ShowW1805CompletionHub();
                else if (target.Equals("mobile", System.StringComparison.OrdinalIgnoreCase)) ShowW1805MobileHub();
                else if (target.Equals("external", System.StringComparison.OrdinalIgnoreCase)) ShowW1101ExternalCompetitions();
                else if (target.Equals("development", System.StringComparison.OrdinalIgnoreCase)) ShowW1101PersonalDevelopment();
                else if (target.Equals("ui-settings", System.StringComparison.OrdinalIgnoreCase)) W1101UiSettings.Show(this);
                else if (target.Equals("license", System.StringComparison.OrdinalIgnoreCase)) ShowW1101LicenseCenter();
                else if (target.Equals("catalog", System.StringComparison.OrdinalIgnoreCase)) ShowW1805CatalogCenter();
                else if (target.Equals("catalog-custom", System.StringComparison.OrdinalIgnoreCase)) ShowCustomDisciplines();
                else if (target.Equals("catalog-exchange", System.StringComparison.OrdinalIgnoreCase)) ShowW6400DisciplineExchange();
                else if (target.Equals("catalog-import", System.StringComparison.OrdinalIgnoreCase)) ImportW1800CatalogContribution();
                else if (target.Equals("catalog-reference", System.StringComparison.OrdinalIgnoreCase)) ShowBW0300ReferenceCatalogs();
                else if (target.Equals("communications", System.StringComparison.OrdinalIgnoreCase)) ShowW2007InvitationCenter();
                else if (target.Equals("certificates", System.StringComparison.OrdinalIgnoreCase)) ShowCertificateCreator();
                else if (target.Equals("administration", System.StringComparison.OrdinalIgnoreCase)) ShowW1805AdministrationHub();
                else if (target.Equals("help", System.StringComparison.OrdinalIgnoreCase)) ShowHelpCenter();
            }
            catch (Exception ex)
            {
                // Errors thrown while a section opens are shown with VersionText as the dialog
                // title, and the form stays usable.
                W500Localization.ShowMessage("Der gewählte Bereich konnte nicht geöffnet werden.\n\n" + ex.Message,
                    VersionText, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
