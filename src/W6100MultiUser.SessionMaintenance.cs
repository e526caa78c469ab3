/*
 * Coordinates the network sessions that share competition results between a server and its client
 * workstations. On the client side, edits to participant records the client holds locks on are
 * gathered into size-capped update batches. Each request is sent over TCP with its own signature,
 * sequence number and verified response, and lock revisions are kept in step with the server's
 * authoritative data. On the server side, the code grants short per-record leases, expires idle
 * sessions and their locks, trims sessions above the licensed count and queues notifications per
 * session. A guarded maintenance tick drives both roles. Most shared fields are used under gate,
 * connection counters under admissionGate, and client requests under clientRequestGate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;
namespace ZenneRia
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// Builds one update per held lock whose competition and participant still exist in the
        /// incoming data. Each update carries the revision the client last saw as ExpectedRevision,
        /// so the server can detect a conflicting edit. The series list is copied into a new list.
        /// </summary>
        private static W6100ResultUpdateBatch BuildClientResultUpdateBatch(AppData incoming)
        {
            W6100ResultUpdateBatch batch = new W6100ResultUpdateBatch();
            Dictionary<string, int> snapshot;
            // The dictionary is copied while gate is held, and the loop then runs on the copy.
            // This lets validation happen without holding gate, and later changes to
            // clientHeldLockRevisions cannot disturb the enumeration.
            lock (gate) snapshot = new Dictionary<string, int>(clientHeldLockRevisions, StringComparer.OrdinalIgnoreCase);
            // Take applies before parsing and lookup, so keys that are skipped below still count
            // toward MaximumResultUpdates.
            foreach (KeyValuePair<string, int> pair in snapshot.Take(MaximumResultUpdates))
            {
                string competitionId;
                string participantId;
                if (!TryParseParticipantLockKey(pair.Key, out competitionId, out participantId)) continue;
                // Ids are matched ordinally, and a null Competitions or Participants list is
                // treated as empty instead of throwing.
                CompetitionRecord competition = (incoming.Competitions ?? new List<CompetitionRecord>()).FirstOrDefault(x => x != null && string.Equals(x.Id, competitionId, StringComparison.Ordinal));
                ParticipantResult participant = competition == null ? null : (competition.Participants ?? new List<ParticipantResult>()).FirstOrDefault(x => x != null && string.Equals(x.Id, participantId, StringComparison.Ordinal));
                // A held key whose record is missing locally is skipped silently. Its lock entry
                // stays, but nothing is sent for it.
                if (competition == null || participant == null) continue;
                W6100ResultUpdate update = new W6100ResultUpdate
                {
                    CompetitionId = competitionId,
                    ParticipantId = participantId,
                    ExpectedRevision = pair.Value,
                    SeriesValues = new List<decimal>(participant.SeriesValues ?? new List<decimal>()),
                    HasTotalCorrection = participant.HasTotalCorrection,
                    CorrectedTotal = participant.CorrectedTotal,
                    TotalCorrectionReason = participant.TotalCorrectionReason ?? "",
                    TieDistanceMm = participant.TieDistanceMm,
                    TieDistanceEntered = participant.TieDistanceEntered,
                    ManualPriority = participant.ManualPriority,
                    Note = participant.Note ?? "",
                    BowDetails = BW0300Scoring.CloneDetails(participant.BowDetails)
                };
                // Validation runs before the update is added. If it throws, the exception leaves
                // the method and no batch is returned at all.
                ValidateResultUpdate(competition, update);
                batch.Updates.Add(update);
            }
            return batch;
        }

        /// <summary>
        /// After authoritative data arrives, sets each held key to the participant's current
        /// Revision so the next batch sends a matching ExpectedRevision. Keys that no longer parse,
        /// or whose participant is gone, are dropped. ToList copies the keys so entries can be
        /// removed during the loop. Example: PARTICIPANT:c1:p7 held at 3 becomes 5 when the
        /// server's p7 is at revision 5.
        /// </summary>
        private static void UpdateClientLockRevisions(AppData authoritative)
        {
            foreach (string key in clientHeldLockRevisions.Keys.ToList())
            {
                string competitionId;
                string participantId;
                if (!TryParseParticipantLockKey(key, out competitionId, out participantId)) { clientHeldLockRevisions.Remove(key); continue; }
                CompetitionRecord competition = (authoritative.Competitions ?? new List<CompetitionRecord>()).FirstOrDefault(x => x != null && string.Equals(x.Id, competitionId, StringComparison.Ordinal));
                ParticipantResult participant = competition == null ? null : (competition.Participants ?? new List<ParticipantResult>()).FirstOrDefault(x => x != null && string.Equals(x.Id, participantId, StringComparison.Ordinal));
                if (participant == null) clientHeldLockRevisions.Remove(key);
                else clientHeldLockRevisions[key] = participant.Revision;
            }
        }

        /// <summary>
        /// The limit is checked on the serialized bytes, before Base64 encoding. A 262144-byte
        /// batch, the largest allowed, becomes 349528 Base64 characters.
        /// </summary>
        private static string SerializeResultBatch(W6100ResultUpdateBatch value)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                resultSerializer.Serialize(ms, value);
                if (ms.Length > 262144L) throw new InvalidDataException("MILELOR-Ergebnisdatenpaket ist zu groß.");
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Null turns into an empty string, so its decoded length of 0 is rejected with
        /// InvalidDataException. Malformed Base64 throws from Convert.FromBase64String before any
        /// size check.
        /// </summary>
        private static W6100ResultUpdateBatch DeserializeResultBatch(string value)
        {
            byte[] raw = Convert.FromBase64String(value ?? "");
            if (raw.Length == 0 || raw.Length > 262144) throw new InvalidDataException("MILELOR-Ergebnisdatenpaket ist ungültig oder zu groß.");
            using (MemoryStream ms = new MemoryStream(raw, false)) return (W6100ResultUpdateBatch)resultSerializer.Deserialize(ms);
        }

        /// <summary>
        /// Makes a deep copy by serializing and then deserializing through dataSerializer. Data
        /// larger than MaximumDataBytes is refused before it is read back, and Position must be
        /// reset to 0 or Deserialize would start reading at the end of the stream.
        /// </summary>
        private static AppData CloneData(AppData value)
        {
            if (value == null) throw new InvalidDataException("Der MILELOR-Datenstand ist leer.");
            using (MemoryStream ms = new MemoryStream()) { dataSerializer.Serialize(ms, value); if (ms.Length > MaximumDataBytes) throw new InvalidDataException("MILELOR-Datenbestand ist größer als 8 MiB."); ms.Position = 0; return (AppData)dataSerializer.Deserialize(ms); }
        }

        /// <summary>
        /// Loads the server data once and caches it in serverData until StopServer sets it back to
        /// null. A null result from LoadPair throws, so callers can rely on serverData being
        /// non-null after this returns.
        /// </summary>
        private static void EnsureServerDataLoaded()
        {
            if (serverData != null) return;
            serverData = W6100DataSafety.LoadPair(dataFile, sharedFile);
            if (serverData == null) throw new InvalidDataException("Der autoritative Server-Datenstand ist leer.");
        }

        /// <summary>
        /// Checks the key's syntax and that the record still exists on the server, and returns that
        /// participant's current revision. On any failure recordRevision stays 0 and message
        /// explains the rejection.
        /// </summary>
        private static bool TryValidateParticipantLockKey(string key, out int recordRevision, out string message)
        {
            string competitionId; string participantId;
            recordRevision = 0;
            if (!TryParseParticipantLockKey(key, out competitionId, out participantId)) { message = "Ungültiger Sperrschlüssel."; return false; }
            EnsureServerDataLoaded();
            CompetitionRecord c = (serverData.Competitions ?? new List<CompetitionRecord>()).FirstOrDefault(x => x != null && string.Equals(x.Id, competitionId, StringComparison.Ordinal));
            ParticipantResult p = c == null ? null : (c.Participants ?? new List<ParticipantResult>()).FirstOrDefault(x => x != null && string.Equals(x.Id, participantId, StringComparison.Ordinal));
            if (p == null) { message = "Der zu sperrende Ergebnisdatensatz existiert am Server nicht mehr."; return false; }
            recordRevision = p.Revision; message = "Datensatz kann reserviert werden."; return true;
        }

        /// <summary>
        /// Checks only the format of the key; it does not look up the record.
        /// </summary>
        private static bool IsValidLockKeySyntax(string key)
        {
            string competition; string participant;
            return TryParseParticipantLockKey(key, out competition, out participant);
        }

        /// <summary>
        /// Expected format is PARTICIPANT:&lt;competitionId&gt;:&lt;participantId&gt;. Identifiers
        /// cannot contain ':', so splitting into exactly three parts is unambiguous. Example:
        /// "PARTICIPANT:c-1:p.7" gives ("c-1", "p.7"), while "PARTICIPANT:a:b:c" and
        /// "participant:a:b" both fail. Both out values are "" on failure.
        /// </summary>
        private static bool TryParseParticipantLockKey(string key, out string competitionId, out string participantId)
        {
            competitionId = ""; participantId = "";
            string[] parts = (key ?? "").Split(':');
            if (parts.Length != 3 || !string.Equals(parts[0], "PARTICIPANT", StringComparison.Ordinal)) return false;
            if (!IsValidIdentifier(parts[1], 64) || !IsValidIdentifier(parts[2], 64)) return false;
            competitionId = parts[1]; participantId = parts[2]; return true;
        }

        /// <summary>
        /// Allows 1 to maximumLength characters: letters, digits, '-', '_' or '.'.
        /// char.IsLetterOrDigit also accepts non-ASCII letters and digits. Whitespace-only values
        /// are rejected by the first check and inner spaces by the second.
        /// </summary>
        private static bool IsValidIdentifier(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength) return false;
            return value.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.');
        }

        /// <summary>
        /// First sweeps expired sessions and leases without notifying anyone, so a lock left by a
        /// vanished client does not block. A lock held by another session is refused. The same
        /// session simply gets its lease renewed.
        /// </summary>
        private static bool AcquireLock(string key, string ownerSessionId, string ownerComputer, out string message)
        {
            RemoveExpiredSessionsAndLocks(false);
            W6100LockInfo existing;
            if (recordLocks.TryGetValue(key, out existing) && existing.SessionId != ownerSessionId)
            {
                message = "Dieser Schütze wird gerade am Arbeitsplatz '" + existing.ComputerName + "' bearbeitet. Nur dieser Datensatz ist gesperrt; alle anderen Schützen können geöffnet werden.";
                return false;
            }
            // Client leases last 20 seconds and must be reacquired to survive the next sweep.
            // SERVER-LOKAL gets DateTime.MaxValue, which the sweep's LeaseUntilUtc < now test
            // never removes.
            recordLocks[key] = new W6100LockInfo { LockKey = key, SessionId = ownerSessionId, ComputerName = ownerComputer, LeaseUntilUtc = ownerSessionId == "SERVER-LOKAL" ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(20) };
            message = "Datensatz für " + ownerComputer + " reserviert.";
            return true;
        }

        /// <summary>
        /// The Interlocked flag makes a tick that overlaps a running one return at once, and
        /// finally always clears the flag. Each tick refreshes the licence when due, then either
        /// enforces server rules or sends a client heartbeat or reconnect attempt.
        /// </summary>
        private static void MaintenanceTick(object state)
        {
            if (Interlocked.Exchange(ref maintenanceRunning, 1) != 0) return;
            try
            {
                bool licenseAccessEstablished;
                // True once at least 12 seconds have passed since the last refresh. The timestamp
                // is updated only after Refresh returns, so a throwing Refresh is retried on the
                // next tick.
                lock (gate) licenseAccessEstablished = DateTime.UtcNow - lastLicenseRefreshUtc >= TimeSpan.FromSeconds(12);
                if (licenseAccessEstablished) { W6320ProLicense.Refresh(); lock (gate) lastLicenseRefreshUtc = DateTime.UtcNow; }
                if (IsServer)
                {
                    bool license = false;
                    lock (gate)
                    {
                        RemoveExpiredSessionsAndLocks(true);
                        int clientLimit = LicensedMaximumClients;
                        // When not deactivated but the authorization is revoked or invalid, tries
                        // to get a new network authorization. On success every record lock is
                        // cleared, so each client must reacquire its locks.
                        if (!W1101LicenseMove.IsDeactivated && (serverAuthorizationRevoked || !IsActiveServerAuthorizationValidLocked(activeServerLicenseId)))
                        {
                            string newAuthorizationId; DateTime newDemoExpiry; string ignoredMessage;
                            if (TryGetW1NetworkAuthorization(out newAuthorizationId, out newDemoExpiry, out ignoredMessage))
                            { activeServerLicenseId = newAuthorizationId; activeDemoExpiresUtc = newDemoExpiry; serverAuthorizationRevoked = false; recordLocks.Clear(); UpdateServerStatus(); }
                        }
                        // Deactivation takes precedence. Next, an invalid authorization only sets
                        // license, so NotifyLicenseDeactivated runs after gate is released. Only a
                        // valid server trims surplus sessions.
                        if (serverAuthorizationRevoked || W1101LicenseMove.IsDeactivated)
                        { serverAuthorizationRevoked = true; recordLocks.Clear(); statusMessage = "BW1-Lizenz deaktiviert – BW2-Freigaben gesperrt."; }
                        else if (!IsActiveServerAuthorizationValidLocked(activeServerLicenseId)) license = true;
                        else if (sessions.Count > clientLimit)
                        {
                            // Example: a limit of 3 with 5 sessions gives exceeding = 2. The two
                            // least recently seen sessions, with ties broken by earliest
                            // connection, are removed and their locks released.
                            int exceeding = sessions.Count - clientLimit;
                            foreach (W6100SessionInfo old in sessions.Values.OrderBy(x => x.LastSeenUtc).ThenBy(x => x.ConnectedUtc).Take(exceeding).ToList())
                            { sessions.Remove(old.SessionId); ReleaseSessionLocks(old.SessionId); }
                            Broadcast(W6320LicenseText.T("Die aktive Pro-Stufe wurde geändert. Überzählige Arbeitsplätze wurden sicher abgemeldet."), "");
                            UpdateServerStatus();
                        }
                    }
                    if (license) NotifyLicenseDeactivated();
                }
                else
                {
                    // The role is read under gate, but the heartbeat runs outside it because
                    // ClientRequest takes its own locks and does network I/O.
                    W6100NetworkRole role; lock (gate) role = configuredRole;
                    if (role == W6100NetworkRole.Client && IsClient)
                    {
                        W6100WireMessage pong = ClientRequest("HEARTBEAT", "", "");
                        lock (gate)
                        {
                            generation = pong.Generation;
                            // The payload is treated as newline-separated notification texts, and
                            // empty lines are dropped.
                            if (!string.IsNullOrWhiteSpace(pong.Payload)) localNotifications.AddRange(pong.Payload.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                        }
                    }
                    else if (role == W6100NetworkRole.Client)
                    { ExpireClientAuthorizationIfNecessary(); string ignoredMessage; ConnectAutomatically(out ignoredMessage); }
                }
            }
            catch (Exception ex)
            {
                // Any failure lands here. A client clears its session, key, sequence and held
                // locks and becomes Unavailable, so ClientRequestCore refuses further requests
                // until a new login.
                bool wasServer; lock (gate)
                {
                    wasServer = configuredRole == W6100NetworkRole.Server || activeRole == W6100NetworkRole.Server;
                    if (configuredRole == W6100NetworkRole.Client)
                    {
                        clientLease.MarkDisconnected();
                        if (activeRole == W6100NetworkRole.Client) localNotifications.Add(ComputerName + ", Verbindung verloren.");
                        activeRole = W6100NetworkRole.Unavailable; sessionId = ""; clientSessionKey = null; requestSequence = 0; clientHeldLockRevisions.Clear(); statusMessage = "VERBINDUNG VERLOREN – automatische Neuanmeldung läuft: " + ex.Message;
                    }
                }
                ExpireClientAuthorizationIfNecessary();
                // StopServer takes gate itself, so it runs outside the lock. Afterwards the role
                // stays configured as Server but inactive, with a locked status message.
                if (wasServer)
                {
                    StopServer(); lock (gate) { configuredRole = W6100NetworkRole.Server; activeRole = W6100NetworkRole.Unavailable; statusMessage = W6320LicenseText.T("SERVER GESPERRT – die Pro-Freischaltung konnte nicht sicher geprüft werden."); }
                }
            }
            finally { Interlocked.Exchange(ref maintenanceRunning, 0); }
        }
        /// <summary>
        /// Changes sessions and recordLocks without taking a lock itself; the maintenance call
        /// holds gate around it. Sessions idle for more than 18 seconds are removed with their
        /// locks. With notify set, every other session is told of the loss. Example: a session last
        /// seen 19 seconds ago is dropped.
        /// </summary>
        private static void RemoveExpiredSessionsAndLocks(bool notify)
        {
            DateTime now = DateTime.UtcNow;
            List<W6100SessionInfo> expired = sessions.Values.Where(x => now - x.LastSeenUtc > TimeSpan.FromSeconds(18)).ToList();
            foreach (W6100SessionInfo old in expired)
            {
                sessions.Remove(old.SessionId); ReleaseSessionLocks(old.SessionId); if (notify) Broadcast(old.ComputerName + ", Verbindung verloren.", old.SessionId);
            }
            // Lease expiry is separate from session expiry, so a live session's lock still lapses
            // once its 20-second lease passes unrenewed.
            foreach (string key in recordLocks.Where(x => x.Value.LeaseUntilUtc < now).Select(x => x.Key).ToList()) recordLocks.Remove(key);
            if (expired.Count > 0) UpdateServerStatus();
        }

        private static void ReleaseSessionLocks(string ownerSessionId)
        {
            foreach (string key in recordLocks.Where(x => x.Value.SessionId == ownerSessionId).Select(x => x.Key).ToList()) recordLocks.Remove(key);
        }
        /// <summary>
        /// Each session queue keeps at most MaximumNotificationsPerSession entries by dropping the
        /// oldest. The excluded session is matched case-insensitively. The local list is capped at
        /// 200 and always receives the text.
        /// </summary>
        private static void Broadcast(string text, string excludedSession)
        {
            foreach (W6100SessionInfo session in sessions.Values)
            {
                if (string.Equals(session.SessionId, excludedSession, StringComparison.OrdinalIgnoreCase)) continue;
                while (session.Notifications.Count >= MaximumNotificationsPerSession) session.Notifications.RemoveAt(0);
                session.Notifications.Add(text);
            }
            while (localNotifications.Count >= 200) localNotifications.RemoveAt(0);
            localNotifications.Add(text);
        }
        /// <summary>
        /// Example: with 2 sessions and a licence for 5, the text reads "BW1-SERVER AKTIV · 2 von 5
        /// …". Invariant culture keeps the digits unformatted.
        /// </summary>
        private static void UpdateServerStatus()
        {
            statusMessage = serverAuthorizationRevoked ? "BW1-Lizenz deaktiviert – BW2-Freigaben gesperrt." :
                "BW1-SERVER AKTIV · " + sessions.Count.ToString(CultureInfo.InvariantCulture) + " von " + LicensedMaximumClients.ToString(CultureInfo.InvariantCulture) + " BW2-Arbeitsplätzen angemeldet";
        }
        private static void UpdateServerStatusIfActive()
        {
            if (activeRole == W6100NetworkRole.Server) UpdateServerStatus();
        }

        /// <summary>
        /// Serializes all client requests, so sequence numbers are sent in increasing order. Only
        /// transport failures mark the connection lost. Rejections and verification errors pass
        /// through unchanged.
        /// </summary>
        private static W6100WireMessage ClientRequest(string kind, string lockKey, string payload)
        {
            lock (clientRequestGate)
            {
                try { return ClientRequestCore(kind, lockKey, payload); }
                catch (IOException) { MarkClientTransportLost(); throw; }
                catch (SocketException) { MarkClientTransportLost(); throw; }
                catch (TimeoutException) { MarkClientTransportLost(); throw; }
            }
        }

        /// <summary>
        /// Copies the address, ids, a clone of the session key and the next sequence number under
        /// gate, then does the network work outside it. A failure response throws with the server's
        /// message, and only a successful exchange renews the lease's verified state.
        /// </summary>
        private static W6100WireMessage ClientRequestCore(string kind, string lockKey, string payload)
        {
            string address; string expectedServerId; string expectedSessionId; byte[] key; long currentSequence;
            lock (gate)
            {
                if (activeRole != W6100NetworkRole.Client || string.IsNullOrWhiteSpace(sessionId) || !clientLease.WritesAllowed) throw new InvalidOperationException(statusMessage);
                address = lastServerAddress; expectedServerId = lastServerId; expectedSessionId = sessionId;
                // The sequence is consumed even if the send fails later. After a reset to 0, the
                // first request carries 1.
                key = clientSessionKey == null ? null : (byte[])clientSessionKey.Clone(); currentSequence = ++requestSequence;
            }
            if (key == null || key.Length != 32) throw new InvalidOperationException("Sitzungsschlüssel fehlt. Bitte erneut am Server anmelden.");
            W6100WireMessage request = NewMessage(kind); request.SessionId = expectedSessionId; request.ServerId = expectedServerId; request.Sequence = currentSequence; request.LockKey = lockKey ?? ""; request.Payload = payload ?? "";
            W6100WireMessage response = Send(address, request, key, expectedServerId);
            if (!response.Success) throw new InvalidOperationException(response.Message);
            lock (gate) clientLease.MarkVerifiedConnection();
            return response;
        }

        /// <summary>
        /// Opens one TCP connection per request, with a 4-second connect wait and 15-second send
        /// and receive timeouts. The response is checked in this order: signature, freshness and
        /// nonce, CorrelationId equal to the request nonce, and ServerId. Only then is the payload
        /// unprotected or a deactivation acted on, so an unverified message can never trigger
        /// either.
        /// </summary>
        private static W6100WireMessage Send(string address, W6100WireMessage request, byte[] key, string expectedServerId)
        {
            if (string.IsNullOrWhiteSpace(address)) throw new InvalidOperationException("Keine Serveradresse vorhanden.");
            if (key == null || key.Length != 32) throw new InvalidOperationException("MILELOR-Netzwerkschlüssel fehlt.");
            using (TcpClient client = new TcpClient())
            {
                IAsyncResult connection = client.BeginConnect(address, TcpPort, null, null);
                if (!connection.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(4))) throw new TimeoutException("MILELOR-Server antwortet nicht.");
                client.EndConnect(connection);
                client.ReceiveTimeout = 15000; client.SendTimeout = 15000; client.ReceiveBufferSize = BrowserBodyLimit; client.SendBufferSize = BrowserBodyLimit;
                NetworkStream stream = client.GetStream();
                WriteWire(stream, request, key);
                W6100WireMessage response = ReadWire(stream, MaximumResponseMessageBytes);
                if (!Verify(response, key)) throw new InvalidDataException("Antwortsignatur des MILELOR-Servers ist ungültig.");
                if (!IsFreshMessage(response) || !IsValidNonce(response.Nonce)) throw new InvalidDataException("Die Antwort des MILELOR-Servers ist abgelaufen oder ungültig.");
                if (!string.Equals(response.CorrelationId, request.Nonce, StringComparison.Ordinal)) throw new InvalidDataException("Die Antwort gehört nicht zu dieser Anfrage.");
                if (!string.Equals(response.ServerId, expectedServerId, StringComparison.Ordinal)) throw new InvalidDataException("Die Identität des MILELOR-Servers stimmt nicht.");
                UnprotectPayload(response, key);
                if (string.Equals(response.Kind, "LICENSE_DEACTIVATED", StringComparison.Ordinal)) ApplyVerifiedServerDeactivation(response.Message);
                return response;
            }
        }

        /// <summary>
        /// Broadcasts the discovery request and collects replies for about a second. A reply must
        /// have six '|' fields, with field 0 the protocol version, field 2 a name, field 3 the TCP
        /// port, field 4 the server id and field 5 a signature over the first five fields. Each
        /// accepted reply's address is mapped to its server id in discoveredServerIds.
        /// </summary>
        private static List<string> DiscoverServers(bool requireAuthentication)
        {
            Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            byte[] key; lock (gate) { key = clientProtocolKey == null ? null : (byte[])clientProtocolKey.Clone(); discoveredServerIds.Clear(); }
            // Without a 32-byte key, signatures cannot be checked, so authenticated discovery
            // returns nothing rather than accept unsigned replies.
            if (requireAuthentication && (key == null || key.Length != 32)) return new List<string>();
            try
            {
                using (UdpClient udp = new UdpClient())
                {
                    udp.EnableBroadcast = true; udp.Client.ReceiveTimeout = 900;
                    byte[] raw = Encoding.UTF8.GetBytes(DiscoveryRequest);
                    foreach (IPAddress broadcast in GetBroadcastAddresses())
                    {
                        // Send errors are ignored per address, so one failing interface does not
                        // stop the broadcast on the others.
                        try { udp.Send(raw, raw.Length, new IPEndPoint(broadcast, DiscoveryPort)); } catch { }
                    }
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(1000);
                    // Receive blocks for up to 900 ms, so a call that starts just before the
                    // deadline can push the total toward 1.9 seconds. A timeout raises
                    // SocketException, which ends collection.
                    while (DateTime.UtcNow < deadline)
                    {
                        try
                        {
                            IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                            byte[] data = udp.Receive(ref sender);
                            string[] parts = Encoding.UTF8.GetString(data).Split('|');
                            if (parts.Length != 6) continue;
                            string signedPart = string.Join("|", parts.Take(5).ToArray());
                            int advertised;
                            if (parts[0] != ProtocolVersion || !int.TryParse(parts[3], out advertised) || advertised != TcpPort || !IsValidServerId(parts[4])) continue;
                            if (requireAuthentication && !ConstantEquals(parts[5], SignText(signedPart, key))) continue;
                            // If the same address replies more than once, the last accepted name
                            // and server id win.
                            string address = sender.Address.ToString(); found[address] = CleanComputerName(parts[2]);
                            lock (gate) discoveredServerIds[address] = parts[4];
                        }
                        catch (SocketException) { break; }
                    }
                }
            }
            catch { }
            return found.Keys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static IEnumerable<IPAddress> GetBroadcastAddresses()
        {
            yield return IPAddress.Broadcast;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork || address.IPv4Mask == null) continue;
                    byte[] ip = address.Address.GetAddressBytes(); byte[] mask = address.IPv4Mask.GetAddressBytes();
                    byte[] broadcast = new byte[4]; for (int i = 0; i < 4; i++) broadcast[i] = (byte)(ip[i] | (mask[i] ^ 255));
                    yield return new IPAddress(broadcast);
                }
            }
        }

        private static bool IsPrivateOrLocalAddress(IPAddress address)
        {
            if (address == null) return false;
            if (IPAddress.IsLoopback(address)) return true;
            if (address.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }

        /// <summary>
        /// LOGOUT has to go out before the clearing below, because ClientRequestCore needs the
        /// session id and key. Its failure is ignored since local state is reset anyway.
        /// </summary>
        private static void DisconnectClient(bool notifyServer)
        {
            try { if (notifyServer && IsClient) ClientRequest("LOGOUT", "", ""); } catch { }
            lock (gate)
            {
                sessionId = ""; clientSessionKey = null; requestSequence = 0; clientHeldLockRevisions.Clear();
                // Editions that require the client role become Unavailable. Others fall back to
                // the Server role.
                if (activeRole == W6100NetworkRole.Client) activeRole = W1703EditionConfig.RequiresClientRole ? W6100NetworkRole.Unavailable : W6100NetworkRole.Server;
                if (W1703EditionConfig.RequiresClientRole) { clientLease.MarkDisconnected(); W6320Activation.ClearInheritedAuthorization(); clientNetworkAuthorizationId = ""; }
            }
        }

        /// <summary>
        /// StopServer increments serverEpoch, so listener code checking with an older epoch sees
        /// false. The listener overloads also require that the given instance is still the current
        /// one, and the Locked variant expects gate to be held.
        /// </summary>
        private static bool IsServerEpochActive(long epoch) { lock (gate) return IsServerEpochActiveLocked(epoch); }
        private static bool IsServerEpochActive(TcpListener listener, long epoch) { lock (gate) return IsServerEpochActiveLocked(epoch) && tcpListener == listener; }
        private static bool IsServerEpochActive(UdpClient listener, long epoch) { lock (gate) return IsServerEpochActiveLocked(epoch) && discoveryListener == listener; }
        private static bool IsServerEpochActiveLocked(long epoch) { return epoch == serverEpoch && !stopping && !shutdownInProgress && activeRole == W6100NetworkRole.Server; }

        /// <summary>
        /// Under gate, marks the server as stopping and bumps the epoch before closing the
        /// listeners, whose close errors are ignored. It then clears sessions, locks, hello nonces,
        /// cached data, the licence id and the exclusive-maintenance state.
        /// </summary>
        private static void StopServer()
        {
            lock (gate)
            {
                StopBrowserServerLocked();
                stopping = true;
                serverEpoch++;
                try { if (tcpListener != null) tcpListener.Stop(); } catch { }
                try { if (discoveryListener != null) discoveryListener.Close(); } catch { }
                tcpListener = null; discoveryListener = null; sessions.Clear(); recordLocks.Clear(); recentHelloNonces.Clear();
                serverData = null; activeServerLicenseId = ""; activeRole = W6100NetworkRole.Unavailable;
                exclusiveMaintenanceActive = false; exclusiveMaintenanceOperation = ""; exclusiveMaintenanceStartGeneration = 0;
            }
        }

        /// <summary>
        /// Counts concurrent connections per address under admissionGate, purging stale entries
        /// first. A new address starts its HelloWindowUtc now. When the count has reached
        /// MaximumConnectionsPerAddress the call returns false, and each true result must be
        /// matched by one ExitConnection.
        /// </summary>
        private static bool TryEnterConnection(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return false;
            lock (admissionGate)
            {
                DateTime now = DateTime.UtcNow;
                CleanupIpAdmissions(now);
                W6100IpAdmissionInfo information;
                if (!ipAdmissions.TryGetValue(address, out information))
                {
                    information = new W6100IpAdmissionInfo { HelloWindowUtc = now };
                    ipAdmissions.Add(address, information);
                }
                if (information.ActiveConnections >= MaximumConnectionsPerAddress) return false;
                information.ActiveConnections++;
                information.LastSeenUtc = now;
                return true;
            }
        }

        /// <summary>
        /// The count never drops below zero, and an address already purged is ignored. LastSeenUtc
        /// is updated so cleanup timing follows the last activity.
        /// </summary>
        private static void ExitConnection(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return;
            lock (admissionGate)
            {
                W6100IpAdmissionInfo information;
                if (!ipAdmissions.TryGetValue(address, out information)) return;
                if (information.ActiveConnections > 0) information.ActiveConnections--;
                information.LastSeenUtc = DateTime.UtcNow;
            }
        }
    }
}
