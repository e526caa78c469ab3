/*
 * Switches this workstation between the client role and the logged-off state, connects it to a
 * single discovered server, and routes loads, saves, record locks and member lists to the right
 * place for the active role. A client sends requests to the server, a server works on its
 * in-memory `serverData` under `gate`, and an unconfigured single workstation reads and writes the
 * data file pair directly. Shared fields such as `configuredRole`, `activeRole`, `generation`,
 * `sessionId` and `statusMessage` are only changed while `gate` is held. Connection attempts also
 * take `clientRequestGate` first, and `gate` only inside it. On the server side, one loop accepts
 * TCP requests and hands each one to `HandleClient` on the thread pool, and another loop answers
 * UDP discovery requests with signed server details.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZenneRia
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// Enabling first saves the client role with `activeRole` set to Unavailable, and only then
        /// connects. Disabling disconnects and saves the role with no live server. If a save fails,
        /// the earlier role and status come back and false is returned, so the role in memory does
        /// not drift from the one last stored.
        /// </summary>
        private static bool SetClientEnabledCore(bool enabled, out string message)
        {
            if (!W1703EditionConfig.RequiresClientRole)
            {
                message = "Diesen Rechner zuerst über „Mit vorhandener BW1 verbinden“ als BW2 einrichten.";
                return false;
            }
            // A connection that already reports healthy is kept as it is, and its status is
            // returned without a new login.
            if (enabled && ClientConnectionHealthy) { message = StatusMessage; return true; }
            if (!enabled)
            {
                // The disconnect runs before `gate` is taken. The role change below then records a
                // client that has no server.
                DisconnectClient(true);
                lock (gate)
                {
                    var oldRole = configuredRole;
                    var oldIntegrity = settingsIntegrityFailure;
                    var oldStatus = statusMessage;
                    try
                    {
                        configuredRole = W6100NetworkRole.Client;
                        activeRole = W6100NetworkRole.Unavailable;
                        settingsIntegrityFailure = false;
                        statusMessage = "BW2 abgemeldet – ohne BW1 sind Eingaben gesperrt.";
                        SaveSettings();
                        message = "Vom Server abgemeldet.";
                    }
                    catch (Exception ex)
                    {
                        configuredRole = oldRole;
                        activeRole = W6100NetworkRole.Unavailable;
                        // `settingsIntegrityFailure` was cleared before the save. ORing in the old
                        // value keeps the flag true if it was true before or became true during
                        // the failed save, and the status text then follows the flag.
                        settingsIntegrityFailure |= oldIntegrity;
                        statusMessage = settingsIntegrityFailure
                            ? "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe"
                            : oldStatus;
                        message = "Die Abmeldung wurde durchgeführt, aber die Netzwerkrolle konnte nicht sicher gespeichert werden: " + ex.Message;
                        return false;
                    }
                }
                return true;
            }
            // A license check that throws leaves the workstation Unavailable, but only if it is
            // configured as a client. The failure text becomes the status.
            try { W6320ProLicense.Refresh(); }
            catch (Exception ex)
            {
                message = W6320LicenseText.T("Die BW-Lizenz konnte nicht sicher geprüft werden: ") + ex.Message;
                lock (gate) { if (configuredRole == W6100NetworkRole.Client) { activeRole = W6100NetworkRole.Unavailable; statusMessage = message; } }
                return false;
            }
            if (W6320ProLicense.HasIntegrityFailure)
            {
                message = W6320ProLicense.HasIntegrityFailure ? W6320ProLicense.IntegrityFailureMessage : "Pro ist nicht freigeschaltet. Der Mehrplatzbetrieb bleibt gesperrt.";
                lock (gate) { if (configuredRole == W6100NetworkRole.Client) { activeRole = W6100NetworkRole.Unavailable; statusMessage = message; } }
                return false;
            }
            // A machine that is currently serving must stop serving first. If that fails, the
            // message set by `SetServerEnabled` is returned as it is.
            if (IsServer && !SetServerEnabled(false, out message)) return false;
            lock (gate)
            {
                // Without a 32-byte protocol key nothing is saved and no connection is tried.
                if (clientProtocolKey == null || clientProtocolKey.Length != 32)
                {
                    message = "Arbeitsplatz-Code fehlt. Bitte den 16-stelligen Code vom Server eingeben.";
                    return false;
                }
                // Rolle und Codeschutz zuerst speichern.  Erst danach darf BW
                // mit dem Verbindungsaufbau beginnen.
                var oldRole = configuredRole;
                // These are saved so the catch below can restore the exact earlier state if
                // `SaveSettings` throws.
                var oldActive = activeRole;
                var oldIntegrity = settingsIntegrityFailure;
                var oldStatus = statusMessage;
                try
                {
                    configuredRole = W6100NetworkRole.Client;
                    activeRole = W6100NetworkRole.Unavailable;
                    settingsIntegrityFailure = false;
                    statusMessage = "SERVER WIRD AUTOMATISCH GESUCHT";
                    SaveSettings();
                }
                catch (Exception ex)
                {
                    configuredRole = oldRole;
                    activeRole = oldActive;
                    settingsIntegrityFailure |= oldIntegrity;
                    statusMessage = settingsIntegrityFailure
                        ? "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe"
                        : oldStatus;
                    message = "Die Clientrolle konnte nicht sicher gespeichert werden: " + ex.Message;
                    return false;
                }
            }
            // This call is made after `gate` is released. `ConnectAutomatically` takes
            // `clientRequestGate` and then `gate`, so calling it while holding `gate` would take
            // the two locks in reverse order.
            return ConnectAutomatically(out message);
        }

        /// <summary>
        /// Connection attempts are serialized on `clientRequestGate`, so two callers never run the
        /// HELLO exchange at the same time.
        /// </summary>
        internal static bool ConnectAutomatically(out string message)
        {
            lock (clientRequestGate)
            {
                // A connect that waited here behind one that succeeded keeps that session: a
                // second HELLO would be refused and its failure would end the live session.
                if (ClientConnectionHealthy) { message = StatusMessage; return true; }
                return ConnectAutomaticallyCore(out message);
            }
        }

        /// <summary>
        /// The steps are: check the role and license, pick exactly one server address, send HELLO
        /// signed with the stored protocol key, then store the session data the server grants. Any
        /// failure after the address is chosen clears the session and leaves the workstation
        /// Unavailable.
        /// </summary>
        private static bool ConnectAutomaticallyCore(out string message)
        {
            if (!W1703EditionConfig.RequiresClientRole)
            {
                message = "Eine Verbindung als BW2 setzt die Arbeitsplatzrolle BW2 voraus.";
                return false;
            }
            try { W6320ProLicense.Refresh(); }
            catch (Exception ex)
            {
                message = W6320LicenseText.T("Die BW-Lizenz konnte nicht sicher geprüft werden: ") + ex.Message;
                lock (gate) { if (configuredRole == W6100NetworkRole.Client) { activeRole = W6100NetworkRole.Unavailable; statusMessage = message; } }
                return false;
            }
            if (W6320ProLicense.HasIntegrityFailure)
            {
                message = W6320ProLicense.HasIntegrityFailure ? W6320ProLicense.IntegrityFailureMessage : "Pro ist nicht freigeschaltet. Der Mehrplatzbetrieb bleibt gesperrt.";
                lock (gate) { if (configuredRole == W6100NetworkRole.Client) { activeRole = W6100NetworkRole.Unavailable; statusMessage = message; } }
                return false;
            }
            // The last known address is used only when discovery finds nothing, so a server that
            // answers discovery always takes precedence over the saved one.
            List<string> candidates = DiscoverServers(true);
            lock (gate) { if (candidates.Count == 0 && !String.IsNullOrWhiteSpace(lastServerAddress)) candidates.Add(lastServerAddress); }
            // Duplicates are removed without regard to case, so the same address reported twice
            // counts as one candidate.
            candidates = candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (candidates.Count == 0)
            {
                lock (gate) { activeRole = W6100NetworkRole.Unavailable; statusMessage = "KEIN BW-SERVER GEFUNDEN – keine lokale Datenfreigabe"; message = statusMessage; }
                return false;
            }
            // With two or more servers no choice is made automatically. The message lists every
            // candidate so the user can pick one.
            if (candidates.Count > 1)
            {
                lock (gate)
                {
                    activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = "MEHRERE BW-SERVER GEFUNDEN – eindeutige Auswahl erforderlich";
                    message = statusMessage + ": " + String.Join(", ", candidates);
                }
                return false;
            }
            try
            {
                string url = candidates[0];
                string expectedServerId;
                byte[] key;
                lock (gate)
                {
                    // The server id seen during discovery for this address is preferred. Otherwise
                    // the id from the last successful login is expected, and if neither exists the
                    // attempt is refused below.
                    if (!discoveredServerIds.TryGetValue(url, out expectedServerId) || String.IsNullOrWhiteSpace(expectedServerId)) expectedServerId = lastServerId;
                    // The key is copied under `gate`, so the network exchange below uses its own
                    // array while `gate` is released.
                    key = clientProtocolKey == null ? null : (byte[])clientProtocolKey.Clone();
                }
                if (key == null || key.Length != 32) throw new InvalidOperationException("Arbeitsplatz-Code fehlt.");
                if (string.IsNullOrWhiteSpace(expectedServerId)) throw new InvalidOperationException("Serveridentität konnte nicht sicher ermittelt werden.");
                // HELLO opens a session, so it carries sequence 0 and names the server it expects.
                var hello = NewMessage("HELLO");
                hello.ServerId = expectedServerId;
                hello.Sequence = 0;
                var response = Send(url, hello, key, expectedServerId);
                if (!response.Success) throw new InvalidOperationException(response.Message);
                // The grant in the response yields the session key stored below. If it is not
                // accepted, the exception leads to the cleanup path.
                var grantKey = AcceptW1NetworkGrant(response);
                lock (gate)
                {
                    sessionId = response.SessionId;
                    clientSessionKey = grantKey;
                    // A new session starts its request counter at zero and carries over no lock
                    // revisions from an earlier session.
                    requestSequence = 0;
                    clientHeldLockRevisions.Clear();
                    lastServerAddress = url;
                    lastServerId = response.ServerId;
                    serverComputerName = response.ComputerName;
                    generation = response.Generation;
                    activeRole = W6100NetworkRole.Client;
                    configuredRole = W6100NetworkRole.Client;
                    clientLease.MarkVerifiedConnection();
                    statusMessage = "AM SERVER ANGEMELDET · " + url;
                    localNotifications.Add("Am Server " + response.ComputerName + " angemeldet.");
                    SaveSettings();
                    message = statusMessage;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from the disconnect are swallowed, so the session fields and status
                // below are always reset.
                try { if (IsClient) DisconnectClient(true); }
                catch { }
                lock (gate)
                {
                    clientLease.MarkDisconnected();
                    sessionId = ""; clientSessionKey = null; clientHeldLockRevisions.Clear(); activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = settingsIntegrityFailure
                        ? "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe"
                        : "SERVER-ANMELDUNG FEHLGESCHLAGEN – keine lokale Datenfreigabe: " + ex.Message;
                    message = statusMessage;
                }
                // This runs after `gate` is released, once the session fields are cleared.
                ExpireClientAuthorizationIfNecessary();
                return false;
            }
        }

        /// <summary>
        /// This overload discards the generation of the loaded snapshot.
        /// </summary>
        internal static AppData LoadAuthoritativeData()
        {
            long unused;
            return LoadAuthoritativeData(out unused);
        }

        /// <summary>
        /// This only acts while actively serving. It replaces `serverData` with the migrated files
        /// on disk, raises the generation and tells connected workstations. A null load throws
        /// before the generation changes.
        /// </summary>
        internal static void ReloadServerDataFromDiskAfterMigration()
        {
            lock (gate)
            {
                if (activeRole != W6100NetworkRole.Server) return;
                serverData = W6100DataSafety.LoadPair(dataFile, sharedFile);
                if (serverData == null) throw new InvalidDataException("Der migrierte Server-Datenstand ist leer.");
                // The generation always grows by at least one and otherwise jumps to the current
                // UTC ticks. For example, with generation 1000 and ticks 900 (clock set back) the
                // result is 1001, and with ticks 5000 it is 5000.
                generation = Math.Max(generation + 1, DateTime.UtcNow.Ticks);
                Broadcast("Ein migrierter Datenstand wurde am Server übernommen.", "");
            }
        }

        /// <summary>
        /// A client fetches the data from the server, a server returns a copy of `serverData`, and
        /// only an unconfigured workstation reads from disk. `snapshotGeneration` tells the caller
        /// which generation the copy matches, for a later save.
        /// </summary>
        internal static AppData LoadAuthoritativeData(out long snapshotGeneration)
        {
            var role = ActiveRole;
            if (role == W6100NetworkRole.Client)
            {
                var response = ClientRequest("GET_DATA", "", "");
                var data = DeserializeData(response.Payload);
                // The client takes over the server's generation, so its snapshot is numbered the
                // same way as the server's.
                lock (gate) { generation = response.Generation; snapshotGeneration = generation; }
                return data;
            }
            // Disk access is refused if the settings are damaged, if the machine is configured as
            // a client but not connected, or if it is configured as a server but not serving. None
            // of these cases falls back to local files.
            if (settingsIntegrityFailure || configuredRole == W6100NetworkRole.Client || (configuredRole == W6100NetworkRole.Server && role != W6100NetworkRole.Server))
                throw new InvalidOperationException(StatusMessage + ". BW verwendet bewusst keine lokale Ausweich-Datenbank.");
            if (role == W6100NetworkRole.Server)
            {
                lock (gate)
                {
                    EnsureServerDataLoaded();
                    snapshotGeneration = generation;
                    return CloneData(serverData);
                }
            }
            var dataFromDisk = W6100DataSafety.LoadPair(dataFile, sharedFile);
            lock (gate)
            {
                // A single workstation that has no generation yet starts at the current ticks, and
                // never below 1.
                if (generation < 1L) generation = Math.Max(1L, DateTime.UtcNow.Ticks);
                snapshotGeneration = generation;
            }
            return dataFromDisk;
        }

        internal static AppData SaveAuthoritativeData(AppData incoming)
        {
            return SaveAuthoritativeData(incoming, KnownGeneration);
        }

        /// <summary>
        /// On a server this is an optimistic check. The save is refused unless `expectedGeneration`
        /// still equals the current generation, so a change made meanwhile from a workstation is
        /// never overwritten. A client instead sends only its changed, locked result records.
        /// </summary>
        internal static AppData SaveAuthoritativeData(AppData incoming, long expectedGeneration)
        {
            if (incoming == null) throw new ArgumentNullException("incoming");
            var role = ActiveRole;
            if (role == W6100NetworkRole.Client)
            {
                // A batch with no updates is refused before anything is sent to the server.
                var batch = BuildClientResultUpdateBatch(incoming);
                if (batch.Updates.Count == 0) throw new InvalidOperationException("Es liegt kein geänderter, am Server gesperrter Ergebnisdatensatz vor.");
                var response = ClientRequest("SAVE_RESULTS", "", SerializeResultBatch(batch));
                var data = DeserializeData(response.Payload);
                // The returned server data also refreshes the revisions of the locks this client
                // holds.
                lock (gate) { generation = response.Generation; UpdateClientLockRevisions(data); }
                return data;
            }
            if (settingsIntegrityFailure || configuredRole == W6100NetworkRole.Client || (configuredRole == W6100NetworkRole.Server && role != W6100NetworkRole.Server))
                throw new InvalidOperationException(StatusMessage + ". Speichern in eine lokale Ausweich-Datenbank ist gesperrt.");
            lock (gate)
            {
                if (role == W6100NetworkRole.Server)
                {
                    EnsureServerDataLoaded();
                    if (expectedGeneration != generation)
                        throw new InvalidOperationException("Der Server-Datenstand wurde inzwischen an einem Arbeitsplatz geändert. Ihre lokale Änderung wurde nicht gespeichert. Bitte den aktuellen Serverstand übernehmen und die Eingabe wiederholen.");
                    // A copy is stored so that later changes to the caller's object cannot alter
                    // `serverData`.
                    var copy = CloneData(incoming);
                    W6100DataSafety.SavePair(copy, dataFile, sharedFile);
                    serverData = copy;
                }
                else
                {
                    // A single workstation writes the caller's object as it is, with no generation
                    // check.
                    W6100DataSafety.SavePair(incoming, dataFile, sharedFile);
                }
                generation = Math.Max(generation + 1, DateTime.UtcNow.Ticks);
                if (role == W6100NetworkRole.Server) Broadcast("Datenstand wurde am Server aktualisiert.", "");
                // A server returns a fresh copy of its new state. A single workstation returns the
                // same object it was given.
                return role == W6100NetworkRole.Server ? CloneData(serverData) : incoming;
            }
        }

        /// <summary>
        /// Only the master data sections of `incoming` are saved. They are merged into the current
        /// server or disk state, and no generation check is made. A workstation configured as a
        /// client is always refused here.
        /// </summary>
        internal static void SaveSharedDataSections(AppData incoming)
        {
            if (incoming == null) throw new ArgumentNullException("incoming");
            // The copy is made before `gate` is taken, so cloning does not hold up other users of
            // `gate`.
            var copy = CloneData(incoming);
            lock (gate)
            {
                if (settingsIntegrityFailure || configuredRole == W6100NetworkRole.Client || (configuredRole == W6100NetworkRole.Server && activeRole != W6100NetworkRole.Server))
                    throw new InvalidOperationException(StatusMessage + ". Stammdaten werden nicht in eine lokale Ausweich-Datenbank geschrieben.");
                AppData current;
                if (IsServer)
                {
                    EnsureServerDataLoaded();
                    current = CloneData(serverData);
                }
                else
                {
                    current = W6100DataSafety.LoadPair(dataFile, sharedFile);
                }
                // Bewegungsdaten eines gleichzeitig veraenderten Wettkampfs bleiben unangetastet.
                current.Clubs = copy.Clubs;
                current.Members = copy.Members;
                current.CustomDisciplines = copy.CustomDisciplines;
                current.Organizations = copy.Organizations;
                current.Memberships = copy.Memberships;
                current.ClubDirectory = copy.ClubDirectory;
                current.DemoGroups = copy.DemoGroups;
                current.Settings = copy.Settings;
                // Eight sections come from the caller: clubs, members, custom disciplines,
                // organizations, memberships, club directory, demo groups and settings. Everything
                // else is kept from the current state before the merged pair is written.
                W6100DataSafety.SavePair(current, dataFile, sharedFile);
                if (IsServer) serverData = current;
                generation = Math.Max(generation + 1, DateTime.UtcNow.Ticks);
                if (IsServer) Broadcast("Stammdaten wurden am Server aktualisiert.", "");
            }
        }

        /// <summary>
        /// This returns false without loading when the caller's generation is already current or
        /// newer, or when the machine is neither client nor server. Any load failure also yields
        /// false rather than an exception.
        /// </summary>
        internal static bool TryGetNewerData(long knownGeneration, out AppData result)
        {
            result = null;
            if (!IsClient && !IsServer) return false;
            if (KnownGeneration <= knownGeneration) return false;
            try { result = LoadAuthoritativeData(); return result != null; }
            catch { return false; }
        }

        /// <summary>
        /// A client asks the server for the lock. A server takes it locally under the session id
        /// "SERVER-LOKAL". A single workstation needs no lock and always succeeds. An empty key
        /// fails in every mode.
        /// </summary>
        internal static bool TryAcquireParticipantLock(string competitionId, string participantId, out string message)
        {
            message = "";
            string key = ParticipantLockKey(competitionId, participantId);
            if (String.IsNullOrWhiteSpace(key)) { message = "Ungültiger Teilnehmerdatensatz."; return false; }
            // A workstation set up as a client but not connected never falls through to the
            // single-workstation branch.
            if (ClientModeSelected && !IsClient) { message = StatusMessage + ". Der Datensatz bleibt unverändert; BW verwendet keine lokale Ausweich-Datenbank."; return false; }
            if (IsClient)
            {
                // A refusal from the server arrives as InvalidOperationException with its text,
                // which becomes the reason.
                W6100WireMessage response;
                try { response = ClientRequest("LOCK", key, ""); }
                catch (InvalidOperationException ex) { message = ex.Message; return false; }
                // The revision the server reports for the locked record is kept per key until the
                // lock is released or a new session starts.
                if (response.Success) lock (gate) clientHeldLockRevisions[key] = response.RecordRevision;
                message = response.Message;
                return response.Success;
            }
            if (IsServer)
            {
                lock (gate)
                {
                    int unused;
                    // The key is validated first, and then taken in the same `recordLocks` table
                    // that workstation sessions use.
                    if (!TryValidateParticipantLockKey(key, out unused, out message)) return false;
                    return AcquireLock(key, "SERVER-LOKAL", ComputerName + " (SERVER)", out message);
                }
            }
            message = "Einzelplatz – keine Datensatzsperre erforderlich.";
            return true;
        }

        /// <summary>
        /// All errors are swallowed, so a failed release leaves the lock and, on a client, its
        /// stored revision in place.
        /// </summary>
        internal static void ReleaseParticipantLock(string competitionId, string participantId)
        {
            string key = ParticipantLockKey(competitionId, participantId);
            if (String.IsNullOrWhiteSpace(key)) return;
            try
            {
                if (IsClient)
                {
                    ClientRequest("UNLOCK", key, "");
                    // Änderungsschlüssel erst nach der erfolgreichen Freigabe verwerfen.
                    lock (gate) clientHeldLockRevisions.Remove(key);
                    return;
                }
                if (IsServer)
                {
                    // Only a lock held by the server itself is removed. A workstation's lock on
                    // the same key stays.
                    lock (gate) { W6100LockInfo info; if (recordLocks.TryGetValue(key, out info) && info.SessionId == "SERVER-LOKAL") recordLocks.Remove(key); }
                }
            }
            catch { }
        }

        /// <summary>
        /// A client returns the server's newline-separated list. If that request throws, it returns
        /// three local lines instead: the server name (or its address), this computer, and the
        /// status. A server lists itself followed by its live sessions after expired ones are
        /// removed. Any other machine returns only its status.
        /// </summary>
        internal static string[] CurrentSystemMembers()
        {
            if (IsClient)
            {
                try { return (ClientRequest("GET_MEMBERS", "", "").Payload ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); }
                catch { return new[] { "SERVER: " + (String.IsNullOrWhiteSpace(serverComputerName) ? lastServerAddress : serverComputerName), "Dieser Arbeitsplatz: " + ComputerName, StatusMessage }; }
            }
            lock (gate)
            {
                RemoveExpiredSessionsAndLocks(false);
                var items = new List<string>();
                if (activeRole == W6100NetworkRole.Server)
                {
                    items.Add("SERVER: " + ComputerName);
                    // Workstations are sorted by computer name, so the list order is stable.
                    items.AddRange(sessions.Values.OrderBy(x => x.ComputerName).Select(x => "Arbeitsplatz: " + x.ComputerName));
                }
                else items.Add(StatusMessage);
                return items.ToArray();
            }
        }

        /// <summary>
        /// The pending notifications are returned and cleared in one locked step, so each one is
        /// handed out once.
        /// </summary>
        internal static string[] TakeNotifications()
        {
            lock (gate)
            {
                var values = localNotifications.ToArray();
                localNotifications.Clear();
                return values;
            }
        }

        /// <summary>
        /// Closing is blocked only while serving with at least one unexpired workstation session.
        /// The count in the message is taken after the expiry sweep.
        /// </summary>
        internal static bool CanCloseApplication(out string message)
        {
            lock (gate)
            {
                RemoveExpiredSessionsAndLocks(false);
                if (activeRole == W6100NetworkRole.Server && sessions.Count > 0)
                {
                    message = "SERVER AKTIV, SERVER DARF NICHT ABGESCHALTET WERDEN, SOLANGE ARBEITSPLÄTZE ANGEMELDET SIND\r\n\r\nEs sind aktuell " + sessions.Count + " Arbeitsplätze angemeldet.";
                    return false;
                }
                message = "";
                return true;
            }
        }

        internal static void SendPleaseLogoutNotice()
        {
            lock (gate) Broadcast("SERVER-HINWEIS: Bitte Arbeit speichern und am Server abmelden.", "");
        }

        /// <summary>
        /// A client disconnects, and any other non-serving machine needs no network step. A server
        /// re-checks for sessions, sets `shutdownInProgress`, writes a verified snapshot into
        /// "Server-Abschluss-Sicherungen" next to the data file and stops serving. If any step
        /// throws, the flag is reset and the exception is rethrown.
        /// </summary>
        internal static void ShutdownCleanly()
        {
            bool safeToDispose = false;
            if (IsClient)
            {
                DisconnectClient(true);
                safeToDispose = true;
            }
            else if (IsServer)
            {
                lock (gate)
                {
                    RemoveExpiredSessionsAndLocks(false);
                    if (sessions.Count > 0)
                        throw new InvalidOperationException("Der BW-Server kann nicht beendet werden, weil inzwischen wieder Arbeitsplätze angemeldet sind.");
                    shutdownInProgress = true;
                    try
                    {
                        EnsureServerDataLoaded();
                        var snapshot = CloneData(serverData);
                        string serverBackupDirectory = Path.Combine(Path.GetDirectoryName(dataFile), "Server-Abschluss-Sicherungen");
                        W6100DataSafety.CreateVerifiedMergedSnapshot(snapshot, serverBackupDirectory, "BW-Server-Abschluss");
                        StopServer();
                        safeToDispose = true;
                    }
                    catch
                    {
                        shutdownInProgress = false;
                        throw;
                    }
                }
            }
            else
            {
                safeToDispose = true;
            }
            // The timer and the lifetime mutex are released only on the paths above that finished.
            // After a failed server shutdown both stay in place, so the process still holds the
            // network state.
            if (safeToDispose)
            {
                lock (gate)
                {
                    if (maintenanceTimer != null) { maintenanceTimer.Dispose(); maintenanceTimer = null; }
                    ReleaseNetworkStateLifetimeMutex();
                }
            }
        }

        /// <summary>
        /// Holding this named mutex marks the protected network state as owned by this process. The
        /// name is the SHA-256 hex of the customer id and installation id, and the "Global\\"
        /// prefix makes it shared across sessions on the machine. The method waits up to 30
        /// seconds, and a call from the current owner returns at once.
        /// </summary>
        private static void AcquireNetworkStateLifetimeMutex()
        {
            if (ownsNetworkStateLifetimeMutex && networkStateLifetimeMutex != null) return;
            if (String.IsNullOrWhiteSpace(installationId))
                throw new InvalidOperationException("BW-Netzwerkschutz: Installationskennung fehlt.");
            string basisName = Sha256Hex(Encoding.UTF8.GetBytes(W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
            Mutex mutex = new Mutex(false, "Global\\ExampleVendor-W6100-NetworkState-" + basisName);
            bool acquired = false;
            try
            {
                try
                {
                    acquired = mutex.WaitOne(TimeSpan.FromSeconds(30));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is owned by the caller once `WaitOne` throws, so it
                    // counts as acquired.
                    acquired = true;
                }
                if (!acquired)
                    throw new InvalidOperationException("Ein anderer BW-Prozess bearbeitet bereits den geschützten Netzwerkzustand.");
                networkStateLifetimeMutex = mutex;
                ownsNetworkStateLifetimeMutex = true;
            }
            catch
            {
                // If ownership was obtained but storing it failed, the mutex is released before it
                // is disposed.
                if (acquired)
                {
                    try { mutex.ReleaseMutex(); } catch { }
                }
                mutex.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The fields are cleared first, so a second call finds nothing to release. `ReleaseMutex`
        /// is called only if ownership was recorded, and errors from it and from `Dispose` are
        /// ignored.
        /// </summary>
        private static void ReleaseNetworkStateLifetimeMutex()
        {
            Mutex mutex = networkStateLifetimeMutex;
            bool owns = ownsNetworkStateLifetimeMutex;
            networkStateLifetimeMutex = null;
            ownsNetworkStateLifetimeMutex = false;
            if (mutex == null) return;
            if (owns)
            {
                try { mutex.ReleaseMutex(); } catch { }
            }
            try { mutex.Dispose(); } catch { }
        }

        /// <summary>
        /// Each pass accepts one connection, drops it if the remote address is not private or
        /// local, then takes a per-address entry and a slot from `connectionSlots`. Once the work
        /// item is queued, both belong to that worker's finally block. The local flags record what
        /// this pass still holds, so each catch gives back exactly that.
        /// </summary>
        private static void ServerLoop(TcpListener listener, long epoch)
        {
            while (true)
            {
                TcpClient accepted = null;
                string remoteAddress = "";
                bool holdsConnectionSlot = false;
                try
                {
                    // The epoch is checked before and after the blocking accept, so a listener
                    // from a stopped server run does not handle requests.
                    if (!IsServerEpochActive(listener, epoch)) break;
                    accepted = listener.AcceptTcpClient();
                    if (!IsServerEpochActive(listener, epoch))
                    {
                        accepted.Close();
                        break;
                    }
                    IPEndPoint remote = accepted.Client.RemoteEndPoint as IPEndPoint;
                    if (remote == null || !IsPrivateOrLocalAddress(remote.Address)) { accepted.Close(); continue; }
                    remoteAddress = remote.Address.ToString();
                    if (!TryEnterConnection(remoteAddress))
                    {
                        accepted.Close();
                        continue;
                    }
                    accepted.ReceiveTimeout = InitialReceiveTimeoutMilliseconds;
                    accepted.SendTimeout = 15000;
                    accepted.ReceiveBufferSize = BrowserBodyLimit;
                    accepted.SendBufferSize = BrowserBodyLimit;
                    // `Wait(0)` never blocks. When every slot is taken, the connection is closed
                    // and the per-address entry is given back at once.
                    if (!connectionSlots.Wait(0))
                    {
                        ExitConnection(remoteAddress);
                        remoteAddress = "";
                        accepted.Close();
                        continue;
                    }
                    holdsConnectionSlot = true;
                    TcpClient captured = accepted;
                    string capturedAddress = remoteAddress;
                    bool queued = ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object value)
                    {
                        try { HandleClient(captured, capturedAddress, epoch); }
                        finally { ExitConnection(capturedAddress); connectionSlots.Release(); }
                    }));
                    // If queuing fails, the address entry, the slot and the socket are all
                    // released here, because no worker will do it.
                    if (queued)
                    {
                        remoteAddress = "";
                        holdsConnectionSlot = false;
                    }
                    else
                    {
                        ExitConnection(capturedAddress);
                        remoteAddress = "";
                        connectionSlots.Release();
                        holdsConnectionSlot = false;
                        captured.Close();
                    }
                }
                catch (SocketException)
                {
                    if (holdsConnectionSlot) connectionSlots.Release();
                    if (!String.IsNullOrWhiteSpace(remoteAddress)) ExitConnection(remoteAddress);
                    if (accepted != null) { try { accepted.Close(); } catch { } }
                    if (!IsServerEpochActive(listener, epoch)) break;
                }
                catch (ObjectDisposedException)
                {
                    if (holdsConnectionSlot) connectionSlots.Release();
                    if (!String.IsNullOrWhiteSpace(remoteAddress)) ExitConnection(remoteAddress);
                    if (accepted != null) { try { accepted.Close(); } catch { } }
                    break;
                }
                catch { if (holdsConnectionSlot) connectionSlots.Release(); if (!String.IsNullOrWhiteSpace(remoteAddress)) ExitConnection(remoteAddress); if (accepted != null) { try { accepted.Close(); } catch { } } }
            }
        }

        /// <summary>
        /// Answers an exact, ordinal match of the discovery request text from a private or local
        /// address. The reply is "protocol|product|computer|port|serverId" followed by "|" and a
        /// signature of that text made with the server protocol key. Other requests get no reply.
        /// </summary>
        private static void DiscoveryLoop(UdpClient listener, long epoch)
        {
            while (true)
            {
                try
                {
                    if (!IsServerEpochActive(listener, epoch)) break;
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = listener.Receive(ref remote);
                    if (!IsServerEpochActive(listener, epoch)) break;
                    if (!IsPrivateOrLocalAddress(remote.Address)) continue;
                    if (!String.Equals(Encoding.UTF8.GetString(request), DiscoveryRequest, StringComparison.Ordinal)) continue;
                    byte[] key;
                    string serverId;
                    // The key and the server id are read together under `gate`, so the id always
                    // matches the key that signs the reply.
                    lock (gate) { key = GetServerProtocolKey(); serverId = ComputeServerId(key); }
                    string body = ProtocolVersion + "|" + ProductVersion + "|" + ComputerName + "|" + TcpPort + "|" + serverId;
                    string message = body + "|" + SignText(body, key);
                    byte[] response = Encoding.UTF8.GetBytes(message);
                    listener.Send(response, response.Length, remote);
                }
                catch (SocketException)
                {
                    if (!IsServerEpochActive(listener, epoch)) break;
                }
                catch (ObjectDisposedException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// Reads one request of at most `MaximumRequestMessageBytes` and answers it once, signed
        /// with the key `ProcessRequest` returns. HELLO attempts are rate-limited per address, and
        /// the license is refreshed before a permitted HELLO is processed. The epoch is checked
        /// before each write, so a server that has since stopped sends nothing.
        /// </summary>
        private static void HandleClient(TcpClient client, string remoteAddress, long epoch)
        {
            using (client)
            {
                W6100WireMessage request = null;
                W6100WireMessage response;
                byte[] key = null;
                try
                {
                    NetworkStream stream = client.GetStream();
                    request = ReadWire(stream, MaximumRequestMessageBytes);
                    if (!IsServerEpochActive(epoch)) return;
                    bool helloAttempt = request != null && String.Equals(request.Kind, "HELLO", StringComparison.Ordinal);
                    if (helloAttempt && !AllowHelloAttempt(remoteAddress))
                    {
                        if (!IsServerEpochActive(epoch)) return;
                        lock (gate) { key = GetServerProtocolKey(); }
                        response = NewResponse(false, "Zu viele Anmeldeversuche von diesem Rechner. Bitte eine Minute warten.");
                    }
                    else
                    {
                        if (helloAttempt) W6320ProLicense.Refresh();
                        response = ProcessRequest(request, out key, epoch);
                    }
                    if (!IsServerEpochActive(epoch)) return;
                    PrepareResponse(request, response);
                    WriteWire(stream, response, key);
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (!IsServerEpochActive(epoch)) return;
                        // When the failure happened before a key was chosen, the error reply is
                        // signed with the server protocol key. Any failure while sending the error
                        // is ignored, and the `using` block closes the client.
                        if (key == null) lock (gate) { key = GetServerProtocolKey(); }
                        response = NewResponse(false, ex.Message);
                        PrepareResponse(request, response);
                        WriteWire(client.GetStream(), response, key);
                    }
                    catch { }
                }
            }
        }
    }
}
