/*
 * Handles server-side requests from networked workstations and applies their result saves.
 * ProcessRequest checks a wire message's size limits outside the lock, then does everything else
 * while holding gate: the server epoch, maintenance mode, the signature, freshness, server
 * identity and the request kind. HELLO is checked against the server protocol key and a cache of
 * used nonces, and HandleHello creates a session whose random message key signs all later
 * requests. Later requests also need a strictly rising sequence number and must pass the rate
 * limit. SAVE_RESULTS runs ApplyClientResultUpdates on a clone of serverData, then stores the
 * clone, swaps it in and raises generation, so a batch is committed whole or not at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ZenneRia
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// The out parameter responseKey is the key the reply belongs to. Before a session is
        /// found, and for HELLO, it is the server protocol key. Once a session is found it is that
        /// session's message key. epoch identifies the server run the caller belongs to; a request
        /// tagged with a run that is no longer active is rejected.
        /// </summary>
        private static W6100WireMessage ProcessRequest(W6100WireMessage request, out byte[] responseKey, long epoch)
        {
            lock (gate)
            {
                // An out parameter must be assigned on every path, so a cloned key is stored
                // before the epoch check can return early. For an active epoch it is then replaced
                // by GetServerProtocolKey.
                responseKey = serverProtocolKey == null ? null : (byte[])serverProtocolKey.Clone();
                if (!IsServerEpochActiveLocked(epoch))
                    return NewResponse(false, "BW-Server ist nicht mehr aktiv. Bitte erneut verbinden.");
                responseKey = GetServerProtocolKey();
            }

            // These size and shape checks read only the request and no shared state, so they run
            // before gate is taken.
            if (request == null) return NewResponse(false, "Leere Anfrage.");
            if ((request.Protocol ?? "").Length > 64
                || (request.ProductVersion ?? "").Length > 32)
                return NewResponse(false, "Ungültiger Aufbau der BW-Netzwerkanfrage.");
            if (!string.Equals(request.Protocol, ProtocolVersion, StringComparison.Ordinal))
                return NewResponse(false, "BW-Netzwerkgeneration passt nicht. Server: " + ProtocolVersion + ", Arbeitsplatz: " + request.Protocol + ".");

            // LicenseId may be empty only on HELLO, because HandleHello overwrites it with the
            // server's own license id. Any other kind, or a HELLO that does send a LicenseId, must
            // pass IsValidIdentifier with a limit of 96. A non-empty Payload must also be flagged
            // as protected.
            if (!IsAllowedRequestKind(request.Kind)
                || (request.ComputerName ?? "").Length > 64
                || !IsValidIdentifier(request.InstallationId, 64)
                || ((request.Kind != "HELLO" || !string.IsNullOrEmpty(request.LicenseId)) && !IsValidIdentifier(request.LicenseId, 96))
                || (request.SessionId ?? "").Length > 64
                || (request.CorrelationId ?? "").Length > 64
                || (request.LockKey ?? "").Length > 160
                || (request.Message ?? "").Length > 1000
                || (request.Signature ?? "").Length > 128
                || !IsValidServerId(request.ServerId)
                || request.Sequence < 0
                || (!string.IsNullOrEmpty(request.Payload) && !request.PayloadProtected))
                return NewResponse(false, "Ungültiger Aufbau der BW-Netzwerkanfrage.");

            // The lock was released after the first epoch check, so the server may have stopped or
            // restarted in between, and the check is repeated before any shared state is used.
            lock (gate)
            {
                if (!IsServerEpochActiveLocked(epoch))
                    return NewResponse(false, "BW-Server ist nicht mehr aktiv. Bitte erneut verbinden.");
                // Expired sessions and locks are purged before the lookups below, so a timed-out
                // session is not found and stale locks no longer count against the limits.
                RemoveExpiredSessionsAndLocks(true);
                if (exclusiveMaintenanceActive)
                    return NewResponse(false, "SERVER-WARTUNG AKTIV: " + exclusiveMaintenanceOperation + ". Bitte nach Abschluss neu anmelden.");

                // Both the HELLO path and the session path compare request.ServerId with this
                // value, which is derived from the current protocol key.
                string expectedServerId = ComputeServerId(GetServerProtocolKey());
                // For HELLO the checks run in this order: signature with the server key,
                // freshness, server identity, nonce syntax, then replay against recentHelloNonces.
                if (request.Kind == "HELLO")
                {
                    byte[] helloKey = GetServerProtocolKey();
                    responseKey = helloKey;
                    if (!Verify(request, helloKey))
                        return NewResponse(false, "BW-Protokollprüfung fehlgeschlagen.");
                    if (!IsFreshMessage(request))
                        return NewResponse(false, "BW-Anmeldung ist abgelaufen. Bitte erneut verbinden.");
                    if (!string.Equals(request.ServerId, expectedServerId, StringComparison.Ordinal))
                        return NewResponse(false, "Serveridentität stimmt nicht.");
                    if (!IsValidNonce(request.Nonce))
                        return NewResponse(false, "Ungültige Anmeldekennung.");

                    RemoveExpiredHelloNonces();
                    if (recentHelloNonces.ContainsKey(request.Nonce))
                        return NewResponse(false, "Diese Anmeldung wurde bereits verwendet.");

                    // The nonce is recorded before the payload is unprotected and before the
                    // license check. A HELLO that is later refused still uses up its nonce, so the
                    // same message cannot be sent again.
                    recentHelloNonces[request.Nonce] = DateTime.UtcNow;
                    UnprotectPayload(request, helloKey);
                    if (serverAuthorizationRevoked || W1101LicenseMove.IsDeactivated)
                        return LicenseDeactivatedResponse();
                    return HandleHello(request);
                }

                W6100SessionInfo session;
                // Every kind other than HELLO must name a session that still exists in sessions.
                if (string.IsNullOrWhiteSpace(request.SessionId)
                    || !sessions.TryGetValue(request.SessionId, out session))
                    return NewResponse(false, "Sitzung ist nicht mehr gültig. Bitte neu am Server anmelden.");

                // The session key is cloned and must be exactly 32 bytes, the size HandleHello
                // creates with RandomBytes(32). A null key also fails here.
                responseKey = session.MessageKey == null ? null : (byte[])session.MessageKey.Clone();
                if (responseKey == null || responseKey.Length != 32
                    || !Verify(request, responseKey))
                    return NewResponse(false, "Sitzungssignatur ist ungültig.");
                if (!IsFreshMessage(request) || !IsValidNonce(request.Nonce))
                    return NewResponse(false, "Nachricht ist abgelaufen oder ungültig.");
                if (!string.Equals(request.ServerId, expectedServerId, StringComparison.Ordinal))
                    return NewResponse(false, "Serveridentität stimmt nicht.");
                // Sequence numbers must strictly rise. If LastSequence is 5, a request with 5 is
                // refused and one with 6 is accepted. LastSequence is only advanced after every
                // check below passes, so a refused request does not use up a number.
                if (request.Sequence <= session.LastSequence)
                    return NewResponse(false, "Wiederholte oder verspätete Netzwerknachricht wurde abgelehnt.");
                if (!AllowSessionRequest(session, request.Kind))
                    return NewResponse(false, "Zu viele Netzwerkanfragen. Bitte kurz warten.");

                // The payload is unprotected only after the signature, freshness, sequence and
                // rate checks have passed.
                UnprotectPayload(request, responseKey);
                // Installation and license ids are compared ignoring case. HandleHello stored the
                // server's license id in the session, so a workstation must echo that id back.
                if (!string.Equals(session.InstallationId, request.InstallationId, StringComparison.OrdinalIgnoreCase))
                    return NewResponse(false, "Arbeitsplatzkennung passt nicht zur Sitzung.");
                if (!string.Equals(session.LicenseId, request.LicenseId, StringComparison.OrdinalIgnoreCase))
                    return NewResponse(false, "BW-Lizenzkennung passt nicht zur Sitzung. Der Mehrplatzbetrieb wurde gesperrt.");
                // When authorization is revoked, the session's record locks are released but the
                // session itself stays registered, with LastSeenUtc refreshed.
                if (serverAuthorizationRevoked || W1101LicenseMove.IsDeactivated)
                {
                    session.LastSeenUtc = DateTime.UtcNow;
                    ReleaseSessionLocks(session.SessionId);
                    return LicenseDeactivatedResponse();
                }
                // Unlike the revocation branch above, this refusal leaves the session's locks in
                // place.
                if (LicensedMaximumClients < 1
                    || !IsActiveServerAuthorizationValidLocked(session.LicenseId))
                    return LicenseDeactivatedResponse();

                session.LastSequence = request.Sequence;
                session.LastSeenUtc = DateTime.UtcNow;

                // A heartbeat extends every lock held by this session to 20 seconds from now.
                // Queued notifications are joined with newlines and then cleared, so each one is
                // delivered once.
                if (request.Kind == "HEARTBEAT")
                {
                    foreach (W6100LockInfo lockInfo in recordLocks.Values.Where(x => x.SessionId == session.SessionId))
                        lockInfo.LeaseUntilUtc = DateTime.UtcNow.AddSeconds(20);
                    W6100WireMessage ok = NewResponse(true, "Verbunden");
                    ok.Generation = generation;
                    if (session.Notifications.Count > 0)
                    {
                        ok.Payload = string.Join("\n", session.Notifications.ToArray());
                        session.Notifications.Clear();
                    }
                    return ok;
                }

                if (request.Kind == "LOGOUT")
                {
                    string name = session.ComputerName;
                    // The session is removed before its locks are released and before the
                    // broadcast and the status update.
                    sessions.Remove(session.SessionId);
                    ReleaseSessionLocks(session.SessionId);
                    Broadcast(name + " hat sich abgemeldet.", session.SessionId);
                    UpdateServerStatus();
                    return NewResponse(true, "Abgemeldet");
                }

                // Sends the whole serialized store together with the current generation, so the
                // workstation can tell later changes apart.
                if (request.Kind == "GET_DATA")
                {
                    EnsureServerDataLoaded();
                    W6100WireMessage ok = NewResponse(true, "Datenstand vom Server");
                    ok.Payload = SerializeData(serverData);
                    ok.Generation = generation;
                    return ok;
                }

                if (request.Kind == "GET_MEMBERS")
                {
                    // The server is always listed first, followed by every session's computer name
                    // in alphabetical order, one per line.
                    W6100WireMessage ok = NewResponse(true, "Aktuell im System angemeldet");
                    List<string> names = new List<string>();
                    names.Add("SERVER: " + ComputerName);
                    names.AddRange(sessions.Values.OrderBy(x => x.ComputerName)
                        .Select(x => "Arbeitsplatz: " + x.ComputerName));
                    ok.Payload = string.Join("\n", names.ToArray());
                    return ok;
                }

                if (request.Kind == "SAVE_RESULTS")
                {
                    // Saves from one session are allowed at most once every 2 seconds. LastSaveUtc
                    // starts at DateTime.MinValue, so the first save always passes. It is only
                    // updated after a real commit, so a save with no changes does not start the
                    // wait.
                    if (DateTime.UtcNow - session.LastSaveUtc < TimeSpan.FromSeconds(2))
                        return NewResponse(false, "Ergebnisdaten werden zu schnell hintereinander gesendet. Bitte kurz warten.");
                    EnsureServerDataLoaded();
                    W6100ResultUpdateBatch batch = DeserializeResultBatch(request.Payload);
                    // ApplyClientResultUpdates changes only this clone and throws on the first bad
                    // update. The exception leaves ProcessRequest, serverData is untouched, and
                    // the lock statement releases gate.
                    AppData candidate = CloneData(serverData);
                    int changed = ApplyClientResultUpdates(candidate, batch, session.SessionId);
                    // With nothing changed, the current server state is sent back without saving
                    // or raising generation.
                    if (changed == 0)
                    {
                        W6100WireMessage ok = NewResponse(true, BW0300KrhText.T("networkNoChanges"));
                        ok.Payload = SerializeData(serverData);
                        ok.Generation = generation;
                        return ok;
                    }
                    // Serialize and validate the complete authoritative store before touching the current on-disk data. A
                    // later invalid record must not leave earlier records of the same batch committed.
                    string updatedPayload = SerializeData(candidate);
                    // Both files are written before serverData is replaced. If SavePair throws,
                    // the in-memory store and generation stay as they were.
                    W6100DataSafety.SavePair(candidate, dataFile, sharedFile);
                    serverData = candidate;
                    session.LastSaveUtc = DateTime.UtcNow;
                    // The new generation is always larger than the old one and usually follows the
                    // clock. From 100 it jumps to the current tick count. If the clock has gone
                    // back below the stored value, it becomes generation + 1.
                    generation = Math.Max(generation + 1, DateTime.UtcNow.Ticks);
                    Broadcast(session.ComputerName + " hat Ergebnisdaten gespeichert.", session.SessionId);
                    W6100WireMessage ok2 = NewResponse(true, "Ergebnisdaten am Server gespeichert");
                    ok2.Payload = updatedPayload;
                    ok2.Generation = generation;
                    return ok2;
                }

                if (request.Kind == "LOCK")
                {
                    string message;
                    int expectedRevision;
                    // TryValidateParticipantLockKey also returns the record revision the
                    // workstation must send back with its later save.
                    if (!TryValidateParticipantLockKey(request.LockKey, out expectedRevision, out message))
                        return NewResponse(false, message);
                    // Both limits apply only to keys not yet in recordLocks, so asking again for a
                    // key that is already held is never blocked by them.
                    if (recordLocks.Count >= MaximumTotalLocks && !recordLocks.ContainsKey(request.LockKey))
                        return NewResponse(false, "Zu viele gleichzeitige Datensatzsperren.");
                    if (recordLocks.Values.Count(x => x.SessionId == session.SessionId) >= MaximumLocksPerSession
                        && !recordLocks.ContainsKey(request.LockKey))
                        return NewResponse(false, "Dieser Arbeitsplatz hält bereits die maximal zulässige Anzahl von Datensatzsperren.");
                    bool locked = AcquireLock(request.LockKey, session.SessionId, session.ComputerName, out message);
                    W6100WireMessage ok = NewResponse(locked, message);
                    // The revision is sent back only when the lock was granted, and 0 otherwise.
                    ok.RecordRevision = locked ? expectedRevision : 0;
                    return ok;
                }

                if (request.Kind == "UNLOCK")
                {
                    if (!IsValidLockKeySyntax(request.LockKey))
                        return NewResponse(false, "Ungültiger Sperrschlüssel.");
                    W6100LockInfo info;
                    // Only the session that holds the lock can remove it. Unlocking an unknown
                    // key, or another session's key, changes nothing and still reports success.
                    if (recordLocks.TryGetValue(request.LockKey, out info) && info.SessionId == session.SessionId)
                        recordLocks.Remove(request.LockKey);
                    return NewResponse(true, "Datensatz freigegeben.");
                }

                // Reached only if a kind passes IsAllowedRequestKind without having a branch
                // above.
                return NewResponse(false, "Unbekannter BW-Vorgang: " + request.Kind);
            }
        }


        private static bool IsAllowedRequestKind(string kind)
        {
            // Uses exact, case-sensitive string equality, so "hello" is refused.
            return kind == "HELLO" || kind == "HEARTBEAT" || kind == "LOGOUT"
                || kind == "GET_DATA" || kind == "GET_MEMBERS" || kind == "SAVE_RESULTS"
                || kind == "LOCK" || kind == "UNLOCK";
        }

        private static bool CanAdmitAdditionalClient(int licensedAdditionalClients, int activeClientCount)
        {
            // The licensed count must be between 1 and 10, and there must be room for one more.
            // With a license of 3 and 2 active clients a new client is admitted; with 3 active it
            // is not. A license of 11 never admits anyone.
            return licensedAdditionalClients >= 1
                && licensedAdditionalClients <= 10
                && activeClientCount >= 0
                && activeClientCount < licensedAdditionalClients;
        }

        /// <summary>
        /// Runs with gate already held by ProcessRequest. It either refuses the workstation or
        /// creates a session and returns its message key to the workstation.
        /// </summary>
        private static W6100WireMessage HandleHello(W6100WireMessage request)
        {
            // Copies the license fields once, so the check and the session both use the same
            // values.
            int licensedAdditionalClients = LicensedMaximumClients;
            string serverLicenseId = activeServerLicenseId;
            if (licensedAdditionalClients < 1
                || !IsActiveServerAuthorizationValidLocked(serverLicenseId))
                return NewResponse(false, "Der Server besitzt keine gültige Pro-Freischaltung. Der Mehrplatzbetrieb bleibt gesperrt.");
            if (!IsValidIdentifier(request.InstallationId, 64))
                return NewResponse(false, "Arbeitsplatzkennung fehlt oder ist ungültig. Bitte die Netzwerkeinstellung dieses Arbeitsplatzes zurücksetzen.");

            // Never trust a license identity supplied by the connecting workstation; the server's
            // active license identity is used for the workstation ledger and the session.
            request.LicenseId = serverLicenseId;

            // The cleaned name is used for every comparison and is what gets stored in the ledger
            // and the session.
            string computerName = CleanComputerName(request.ComputerName);
            // The installation-to-workstation binding is kept in the persisted workstation ledger.
            W6100KnownWorkstation owner;
            bool registerNewWorkstation = false;
            // A known installation id must stay bound to the same license and the same computer
            // name; the name is compared ignoring case.
            if (knownWorkstations.TryGetValue(request.InstallationId, out owner))
            {
                // A ledger entry under the demo authorization, for the same computer, is moved to
                // the full license. If saving the ledger fails, the entry is set back to the demo
                // id and the HELLO is refused.
                if (owner != null
                    && string.Equals(owner.LicenseId, DemoNetworkAuthorizationId, StringComparison.Ordinal)
                    && !string.Equals(request.LicenseId, DemoNetworkAuthorizationId, StringComparison.Ordinal)
                    && string.Equals(owner.ComputerName, computerName, StringComparison.OrdinalIgnoreCase))
                {
                    // A demo binding of the same computer is taken over by the full license.
                    string previousDemoLicenseId = owner.LicenseId;
                    owner.LicenseId = request.LicenseId;
                    try
                    {
                        SaveWorkstationLedger();
                    }
                    catch (Exception upgradeError)
                    {
                        owner.LicenseId = previousDemoLicenseId;
                        return NewResponse(false, "Die bestehende Demo-Arbeitsplatzbindung konnte nicht zur Vollversion übernommen werden: " + upgradeError.Message);
                    }
                }

                // Checked after any demo upgrade. A null ledger entry, or a mismatch in license or
                // computer, is refused.
                if (owner == null
                    || !string.Equals(owner.LicenseId, request.LicenseId, StringComparison.Ordinal)
                    || !string.Equals(owner.ComputerName, computerName, StringComparison.OrdinalIgnoreCase))
                    return NewResponse(false, "Diese BW-Installationskennung ist dauerhaft einem anderen Rechner oder einer anderen Lizenzfamilie zugeordnet. Eine kopierte Installation wurde gesperrt.");
            }
            else
            {
                registerNewWorkstation = true;
            }

            // A session that already has this installation id always leads to a refusal. A
            // mismatch in license or computer gets the stronger message; otherwise the workstation
            // is told to log out the existing session first.
            W6100SessionInfo copiedSession = sessions.Values.FirstOrDefault(x =>
                string.Equals(x.InstallationId, request.InstallationId, StringComparison.OrdinalIgnoreCase));
            if (copiedSession != null)
            {
                if (!string.Equals(copiedSession.LicenseId, request.LicenseId, StringComparison.Ordinal)
                    || !string.Equals(copiedSession.ComputerName, computerName, StringComparison.OrdinalIgnoreCase))
                    return NewResponse(false, "BW-Installations- und Lizenzkennung passen nicht zusammen. Der Mehrplatzbetrieb wurde gesperrt.");
            }

            if (copiedSession != null)
                return NewResponse(false, "Diese BW-Installationskennung ist bereits aktiv angemeldet. Bitte zuerst den vorhandenen Arbeitsplatz abmelden oder kurz auf dessen automatische Abmeldung warten.");
            // Every session counts against the licensed limit, whatever its license id.
            if (!CanAdmitAdditionalClient(licensedAdditionalClients, sessions.Count))
                return NewResponse(false, "Die freigeschaltete Arbeitsplatzgrenze ist erreicht. Dieser Arbeitsplatz wurde nicht angemeldet.");

            // A new workstation is added to the ledger only after the duplicate and capacity
            // checks pass, so a refused HELLO takes no ledger slot. If the save fails, the entry
            // is removed again.
            if (registerNewWorkstation)
            {
                if (knownWorkstations.Count >= MaximumKnownWorkstations)
                    return NewResponse(false, "Die sichere Liste bekannter BW-Arbeitsplätze ist voll. Bitte den Hersteller-Support kontaktieren.");
                knownWorkstations.Add(request.InstallationId, new W6100KnownWorkstation
                {
                    LicenseId = request.LicenseId,
                    ComputerName = computerName
                });
                try
                {
                    SaveWorkstationLedger();
                }
                catch (Exception registryError)
                {
                    knownWorkstations.Remove(request.InstallationId);
                    return NewResponse(false, "Die Arbeitsplatzkennung konnte am Server nicht sicher gespeichert werden: " + registryError.Message);
                }
            }

            DateTime now = DateTime.UtcNow;
            // The session id is a GUID in "N" format, 32 hex digits without dashes. LastSequence
            // starts at 0, so the first signed request must use 1 or higher. LastSaveUtc starts at
            // MinValue, so the first save is not throttled.
            W6100SessionInfo session = new W6100SessionInfo
            {
                SessionId = Guid.NewGuid().ToString("N"),
                InstallationId = request.InstallationId,
                LicenseId = request.LicenseId,
                ComputerName = computerName,
                ConnectedUtc = now,
                LastSeenUtc = now,
                MessageKey = RandomBytes(32),
                LastSequence = 0,
                RequestWindowUtc = now,
                RequestsInWindow = 0,
                LastSaveUtc = DateTime.MinValue
            };
            sessions.Add(session.SessionId, session);
            Broadcast(session.ComputerName + " hat sich angemeldet.", session.SessionId);
            UpdateServerStatus();
            W6100WireMessage response = NewResponse(true, "Am BW-Server angemeldet");
            response.SessionId = session.SessionId;
            // The new session key reaches the workstation only inside the grant built by
            // CreateW1NetworkGrant.
            response.Payload = CreateW1NetworkGrant(session.MessageKey);
            response.LicenseId = serverLicenseId;
            response.Generation = generation;
            return response;
        }

        /// <summary>
        /// Applies the workstation's result updates to the given copy of the authoritative server data
        /// and returns the number of changed records.
        /// </summary>
        private static int ApplyClientResultUpdates(AppData authoritative, W6100ResultUpdateBatch batch, string ownerSessionId)
        {
            // The whole batch is rejected if the data, the batch or its update list is null, or if
            // the number of updates is outside 1 to MaximumResultUpdates.
            if (authoritative == null || batch == null || batch.Updates == null) throw new InvalidDataException("Ungültiges Ergebnisdatenpaket.");
            if (batch.Updates.Count < 1 || batch.Updates.Count > MaximumResultUpdates) throw new InvalidDataException("Pro Speichervorgang sind ein bis vier Ergebnisdatensätze zulässig.");
            // Duplicates are detected ignoring case, while the record lookups below match ids
            // exactly. So "A|p1" and "a|P1" count as a duplicate.
            HashSet<string> targetKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int changed = 0;
            foreach (W6100ResultUpdate update in batch.Updates)
            {
                if (update == null || !IsValidIdentifier(update.CompetitionId, 64)
                    || !IsValidIdentifier(update.ParticipantId, 64))
                    throw new InvalidDataException("Ein Ergebnisdatensatz besitzt keine gültige Kennung.");
                string duplicateKey = update.CompetitionId + "|" + update.ParticipantId;
                if (!targetKeys.Add(duplicateKey))
                    throw new InvalidDataException("Ein Ergebnisdatensatz wurde doppelt gesendet.");

                // Null competition or participant lists are treated as empty, which ends in the
                // "no longer exists" exception.
                CompetitionRecord competition = (authoritative.Competitions ?? new List<CompetitionRecord>())
                    .FirstOrDefault(x => x != null && string.Equals(x.Id, update.CompetitionId, StringComparison.Ordinal));
                ParticipantResult target = competition == null ? null : (competition.Participants ?? new List<ParticipantResult>())
                    .FirstOrDefault(x => x != null && string.Equals(x.Id, update.ParticipantId, StringComparison.Ordinal));
                if (competition == null || target == null)
                    throw new InvalidOperationException("Der Ergebnisdatensatz existiert am Server nicht mehr. Bitte den aktuellen Serverstand übernehmen.");
                string lockKey = ParticipantLockKey(competition.Id, target.Id);
                W6100LockInfo lockInfo;
                // Each update needs a lock on its participant key, held by this session, whose
                // lease has not yet expired.
                if (!recordLocks.TryGetValue(lockKey, out lockInfo)
                    || !string.Equals(lockInfo.SessionId, ownerSessionId, StringComparison.OrdinalIgnoreCase)
                    || lockInfo.LeaseUntilUtc < DateTime.UtcNow)
                    throw new InvalidOperationException("Der Datensatz " + target.FullName + " wurde ohne aktive Sperre gesendet. Bitte erneut öffnen.");
                // Optimistic check: the revision the workstation read must still be the current
                // one.
                if (update.ExpectedRevision != target.Revision)
                    throw new InvalidOperationException("Der Datensatz " + target.FullName + " wurde inzwischen geändert. Bitte neu laden und die Eingabe wiederholen.");

                // Validation runs before the change check, so even an unchanged update must stay
                // within the limits.
                ValidateResultUpdate(competition, update);
                // An unchanged record only has its lock lease extended and is not counted. The
                // lease lives in the live recordLocks table, not in the clone.
                if (!ResultUpdateChangesTarget(target, update))
                {
                    lockInfo.LeaseUntilUtc = DateTime.UtcNow.AddSeconds(20);
                    continue;
                }
                if (string.Equals(competition.Status, "Abgeschlossen", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(BW0300KrhText.T("closed"));
                BW0300KrhCore.ValidateCasebook(competition);
                bool hasConfirmedCorrection = competition.KrhCasebook != null
                    && competition.KrhCasebook.Entries.Any(e => e.ParticipantId == target.Id
                        && e.Kind == BW0300KrhKind.Correction && e.Confirmed);
                // Any total correction, whether sent or already stored, a change of manual
                // priority, or a confirmed correction entry for this participant blocks a network
                // edit.
                if (update.HasTotalCorrection || target.HasTotalCorrection
                    || update.ManualPriority != target.ManualPriority || hasConfirmedCorrection)
                    throw new InvalidOperationException(BW0300KrhText.T("protectedCorrection"));

                // A deep copy is taken before the record is changed, so the history entry can
                // compare the old and new states.
                ParticipantResult before = CloneResultForHistory(target);
                decimal total = update.SeriesValues.Sum();
                target.SeriesValues = new List<decimal>(update.SeriesValues);
                target.HasTotalCorrection = update.HasTotalCorrection;
                target.CorrectedTotal = update.HasTotalCorrection ? update.CorrectedTotal : 0m;
                target.CalculatedTotalAtCorrection = update.HasTotalCorrection ? total : 0m;
                target.TotalCorrectionReason = update.HasTotalCorrection ? (update.TotalCorrectionReason ?? "").Trim() : "";
                target.TotalCorrectedAt = update.HasTotalCorrection ? DateTime.Now : DateTime.MinValue;
                target.TieDistanceMm = update.TieDistanceMm;
                target.TieDistanceEntered = update.TieDistanceEntered;
                target.ManualPriority = update.ManualPriority;
                target.Note = (update.Note ?? "").Trim();
                target.BowDetails = BW0300Scoring.CloneDetails(update.BowDetails);
                BW0300Scoring.Validate(competition, target);
                // A history entry is written only when the result snapshot really differs.
                if (!string.Equals(BW0300KrhCore.ResultSnapshot(before), BW0300KrhCore.ResultSnapshot(target), StringComparison.Ordinal))
                    BW0300KrhCore.RecordResultEntry(
                        competition,
                        before,
                        target,
                        BW0300KrhText.T("networkEntryActor") + " [" + ownerSessionId + "]",
                        BW0300KrhText.T("networkEntryReason"));

                target.ModifiedAt = DateTime.Now;
                // A revision below 1 is raised to 1 before adding 1, so 0 or 1 both become 2, and
                // 5 becomes 6. The competition revision follows the same rule.
                target.Revision = Math.Max(1, target.Revision) + 1;
                // A change to a checked ("Geprüft") competition puts it back to in-progress ("In
                // Bearbeitung").
                if (string.Equals(competition.Status, "Geprüft", StringComparison.OrdinalIgnoreCase))
                    competition.Status = "In Bearbeitung";
                competition.ModifiedAt = DateTime.Now;
                competition.Revision = Math.Max(1, competition.Revision) + 1;
                lockInfo.LeaseUntilUtc = DateTime.UtcNow.AddSeconds(20);
                changed++;
            }
            return changed;
        }

        private static ParticipantResult CloneResultForHistory(ParticipantResult value)
        {
            // Deep copy made by an XmlSerializer round trip. Only the members the serializer
            // writes, such as public read/write properties, are copied.
            XmlSerializer serializer = new XmlSerializer(typeof(ParticipantResult));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.Serialize(stream, value);
                stream.Position = 0;
                return (ParticipantResult)serializer.Deserialize(stream);
            }
        }

        private static bool ResultUpdateChangesTarget(ParticipantResult target, W6100ResultUpdate update)
        {
            // Null input counts as a change, so the caller goes on to its stricter checks.
            if (target == null || update == null || update.SeriesValues == null) return true;
            if (!(target.SeriesValues ?? new List<decimal>()).SequenceEqual(update.SeriesValues)) return true;
            if (!BW0300Scoring.DetailsEqual(target.BowDetails, update.BowDetails)) return true;
            if (target.HasTotalCorrection != update.HasTotalCorrection) return true;
            // Correction fields are compared only when the update carries a correction. The stored
            // calculated total must equal the sum of the new series.
            if (update.HasTotalCorrection)
            {
                decimal calculated = update.SeriesValues.Sum();
                if (target.CorrectedTotal != update.CorrectedTotal
                    || target.CalculatedTotalAtCorrection != calculated
                    || !string.Equals((target.TotalCorrectionReason ?? "").Trim(), (update.TotalCorrectionReason ?? "").Trim(), StringComparison.Ordinal))
                    return true;
            }
            // Notes are compared after trimming, so differences only in leading or trailing spaces
            // do not count as a change.
            if (target.TieDistanceMm != update.TieDistanceMm
                || target.TieDistanceEntered != update.TieDistanceEntered
                || target.ManualPriority != update.ManualPriority
                || !string.Equals((target.Note ?? "").Trim(), (update.Note ?? "").Trim(), StringComparison.Ordinal))
                return true;
            return false;
        }

        private static void ValidateResultUpdate(CompetitionRecord competition, W6100ResultUpdate update)
        {
            int seriesCount = competition.SeriesCount;
            int shotsPerSeries = competition.ShotsPerSeries;
            decimal maxShot = competition.MaxPerShot;
            // The server's own competition limits must be sane: 1 to 60 series, 1 to 100 shots per
            // series, and a maximum per shot above 0 and at most 100.
            if (seriesCount < 1 || seriesCount > 60 || shotsPerSeries < 1 || shotsPerSeries > 100
                || maxShot <= 0 || maxShot > 100)
                throw new InvalidDataException("Die Wettkampf-Wertungsgrenzen am Server sind ungültig.");
            if (update.SeriesValues == null || update.SeriesValues.Count != seriesCount)
                throw new InvalidDataException("Die Anzahl der Serien passt nicht zum Wettkampf.");
            // With 10 shots of at most 10.9 each, a series may score up to 109. With 6 series the
            // calculated maximum is 654.
            decimal maxSeries = shotsPerSeries * maxShot;
            if (update.SeriesValues.Any(x => x < 0 || x > maxSeries))
                throw new InvalidDataException("Ein Serienwert liegt außerhalb der zulässigen Wettkampfgrenzen.");
            decimal calculatedMax = seriesCount * maxSeries;
            // A positive OfficialMaximumResultSnapshot replaces the calculated maximum.
            decimal maxAllowed = competition.OfficialMaximumResultSnapshot > 0 ? competition.OfficialMaximumResultSnapshot : calculatedMax;
            decimal calculatedTotal = update.SeriesValues.Sum();
            // The series total is checked only when there is no correction. A corrected total is
            // instead checked to be between 0 and the maximum.
            if (!update.HasTotalCorrection && calculatedTotal > maxAllowed)
                throw new InvalidDataException("Das berechnete Gesamtergebnis liegt außerhalb der zulässigen Wettkampfgrenzen.");
            if (update.HasTotalCorrection)
            {
                if (update.CorrectedTotal < 0 || update.CorrectedTotal > maxAllowed)
                    throw new InvalidDataException("Das korrigierte Gesamtergebnis liegt außerhalb der zulässigen Wettkampfgrenzen.");
            }
            string reason = (update.TotalCorrectionReason ?? "").Trim();
            // A reason is required when there is a correction, and is limited to 500 characters
            // after trimming in every case.
            if (reason.Length > 500 || (update.HasTotalCorrection && reason.Length == 0))
                throw new InvalidDataException("Für eine Gesamtkorrektur ist eine Begründung mit höchstens 500 Zeichen erforderlich.");
            if (update.TieDistanceMm < 0 || update.TieDistanceMm > 9999)
                throw new InvalidDataException("Der Stech-/Abstandswert liegt außerhalb des zulässigen Bereichs.");
            if (update.ManualPriority < 0 || update.ManualPriority > 999)
                throw new InvalidDataException("Die manuelle Priorität liegt außerhalb des zulässigen Bereichs.");
            if ((update.Note ?? "").Length > 2000)
                throw new InvalidDataException("Die Ergebnisnotiz darf höchstens 2000 Zeichen enthalten.");
            // A temporary result built from the update is run through the scoring rules, without
            // touching the stored record.
            BW0300Scoring.Validate(competition, new ParticipantResult
            {
                Id = update.ParticipantId,
                SeriesValues = new List<decimal>(update.SeriesValues),
                HasTotalCorrection = update.HasTotalCorrection,
                CorrectedTotal = update.CorrectedTotal,
                CalculatedTotalAtCorrection = update.HasTotalCorrection ? update.SeriesValues.Sum() : 0m,
                TotalCorrectionReason = update.TotalCorrectionReason ?? "",
                TieDistanceMm = update.TieDistanceMm,
                TieDistanceEntered = update.TieDistanceEntered,
                ManualPriority = update.ManualPriority,
                Note = update.Note ?? "",
                BowDetails = BW0300Scoring.CloneDetails(update.BowDetails)
            });
        }
    }
}
