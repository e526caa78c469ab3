/*
 * Runs a small HTTPS browser front end on top of the multi-user server. DispatchBrowser receives a
 * parsed BrowserRequest and checks Host, Origin, Sec-Fetch-Site and the method. It serves three
 * static files, then routes the /api/ calls. Login turns a pairing code into a signed HELLO
 * message handled in-process by ProcessRequest, and maps a random cookie token to the resulting
 * server session plus a CSRF token. Later API calls resolve that cookie under the gate lock and
 * send a HEARTBEAT first. They then wrap lock, unlock, save and logout as session-signed wire
 * messages. Every answer is JSON or a static file, which WriteBrowserReply writes with fixed
 * security headers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Security.Cryptography;
using System.Reflection;
using System.Globalization;

namespace ZenneRia
{
    internal static partial class W6100MultiUser
    {
        private static readonly W1101ClientLease clientLease = new W1101ClientLease();
        private static DateTime activeDemoExpiresUtc = DateTime.MinValue;
        private static string clientNetworkAuthorizationId = "";
        /// <summary>
        /// Lock taken by the browser handlers here before they read or change sessions,
        /// browserSessions, browserHosts and the loaded server data.
        /// </summary>
        private static readonly object gate = new object();
        private static readonly object clientRequestGate = new object();
        private static readonly object admissionGate = new object();
        private static readonly XmlSerializer wireSerializer = new XmlSerializer(typeof(W6100WireMessage));
        private static readonly XmlSerializer dataSerializer = new XmlSerializer(typeof(AppData));
        private static readonly XmlSerializer resultSerializer = new XmlSerializer(typeof(W6100ResultUpdateBatch));
        /// <summary>
        /// Both the initial and the maximum count equal MaximumConcurrentConnections, so all slots
        /// start free.
        /// </summary>
        private static readonly SemaphoreSlim connectionSlots = new SemaphoreSlim(MaximumConcurrentConnections, MaximumConcurrentConnections);
        private static readonly Dictionary<string, W6100SessionInfo> sessions =
            new Dictionary<string, W6100SessionInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, W6100LockInfo> recordLocks =
            new Dictionary<string, W6100LockInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Compared ordinally, so nonces that differ only in letter case count as different
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, DateTime> recentHelloNonces =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private static readonly Dictionary<string, W6100IpAdmissionInfo> ipAdmissions =
            new Dictionary<string, W6100IpAdmissionInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> clientHeldLockRevisions =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> discoveredServerIds =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, W6100KnownWorkstation> knownWorkstations =
            new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> localNotifications = new List<string>();
        private static string dataFile = "";
        private static string sharedFile = "";
        private static string settingsFile = "";
        private static string settingsProtectionMarkerFile = "";
        private static string serverPairingFile = "";
        private static string clientPairingFile = "";
        private static string workstationLedgerFile = "";
        private static string workstationLedgerMarkerFile = "";
        private static string installationId = "";
        private static string sessionId = "";
        private static string lastServerAddress = "";
        private static string lastServerId = "";
        private static string serverComputerName = "";
        private static string serverPairingCode = "";
        private static string activeServerLicenseId = "";
        private static string statusMessage = "Lokaler Einzelplatz";
        private static W6100NetworkRole configuredRole = W6100NetworkRole.Local;
        private static W6100NetworkRole activeRole = W6100NetworkRole.Local;
        private static DateTime lastLicenseRefreshUtc = DateTime.MinValue;
        private static string exclusiveMaintenanceOperation = "";
        private static string browserStatus = "Browserzugang ist noch nicht gestartet.";
        private static string browserCertificateFile = "";
        /// <summary>
        /// Host names without the port suffix; IsBrowserHostAllowed accepts only a Host header
        /// whose name part is in this set.
        /// </summary>
        private static readonly HashSet<string> browserHosts =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts with 16 of 16 slots free.
        /// </summary>
        private static readonly SemaphoreSlim browserConnections = new SemaphoreSlim(16, 16);
        /// <summary>
        /// Keyed by the 64-character hex cookie token with ordinal comparison, so the token must
        /// match exactly, including case. Each value points to a server session id, and
        /// PruneBrowserSessionsLocked drops entries whose session no longer exists.
        /// </summary>
        private static readonly Dictionary<string, BrowserSession> browserSessions =
            new Dictionary<string, BrowserSession>(StringComparer.Ordinal);
        /// <summary>
        /// Joins one browser cookie to a server session id and to the CSRF token that the browser
        /// must echo in X-W-CSRF on every POST.
        /// </summary>
        private sealed class BrowserSession
        {
            internal string SessionId;
            internal string Csrf;
        }
        /// <summary>
        /// Parsed HTTP request; Target is the raw request target including any query string, and
        /// Remote is the peer address used for login rate limiting.
        /// </summary>
        private sealed class BrowserRequest
        {
            internal string Method;
            internal string Target;
            internal readonly Dictionary<string, string> Headers =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            internal string Body;
            internal string Remote;
        }
        /// <summary>
        /// Defaults to 200 with a JSON content type; a null Cookie means no Set-Cookie header is
        /// written.
        /// </summary>
        private sealed class BrowserReply
        {
            internal int Status = 200;
            internal string ContentType = "application/json; charset=utf-8";
            internal string Cookie;
            internal byte[] Body;
        }
        /// <summary>
        /// Applies checks from cheapest to costliest: Host allow list, Origin and fetch-site,
        /// method, static files, the open info endpoint, POST header rules and login. Only after
        /// these does it take the gate lock for session-bound calls. Every rejection is a JSON
        /// reply, not an exception.
        /// </summary>
        private static BrowserReply DispatchBrowser(BrowserRequest request, long epoch)
        {
            string host;
            // A missing Host is treated like a disallowed one, so requests without the header get
            // 403 before anything else runs.
            if (!request.Headers.TryGetValue("Host", out host) || !IsBrowserHostAllowed(host))
                return BrowserJson(403, false, "Serveradresse ist nicht erlaubt.");
            string origin;
            if (request.Headers.TryGetValue("Origin", out origin)
                && !string.Equals(origin, "https://" + host, StringComparison.OrdinalIgnoreCase))
                return BrowserJson(403, false, "Fremder Ursprung wurde abgelehnt.");
            string fetchSite;
            if (request.Headers.TryGetValue("Sec-Fetch-Site", out fetchSite)
                && fetchSite == "cross-site")
                return BrowserJson(403, false, "Fremder Ursprung wurde abgelehnt.");
            if (request.Method != "GET" && request.Method != "POST")
                return BrowserJson(405, false, "Methode ist nicht erlaubt.");
            // Drops the query so "/api/competition?id=5" routes as "/api/competition";
            // BrowserQuery reads the query from Target later.
            string path = request.Target.Split('?')[0];
            if (request.Method == "GET"
                && (path == "/" || path == "/app.js" || path == "/app.css"))
                return BrowserStatic(path);
            if (!path.StartsWith("/api/", StringComparison.Ordinal))
                return BrowserJson(404, false, "Seite nicht gefunden.");
            // Answers without any session, so a browser can learn that pairing is required before
            // logging in.
            if (request.Method == "GET" && path == "/api/info")
            {
                return BrowserJson(new { enabled = true,
                    product = "BW",
                    productVersion = "2.0.0.0",
                    requiresPairing = true }, 200);
            }
            // Unlike GET, a POST must carry a matching Origin, and its Content-Type must be
            // application/json, parameters ignored. So "application/json; charset=utf-8" passes
            // and "text/plain" gets 415.
            if (request.Method == "POST")
            {
                if (!request.Headers.TryGetValue("Origin", out origin)
                        || !string.Equals(origin, "https://" + host, StringComparison.OrdinalIgnoreCase))
                    return BrowserJson(403, false, "Ursprungsprüfung fehlgeschlagen.");
                string cType;
                if (!request.Headers.TryGetValue("Content-Type", out cType)
                    || !cType.Split(';')[0].Trim()
                        .Equals("application/json", StringComparison.OrdinalIgnoreCase))
                    return BrowserJson(415, false, "JSON-Anfrage erforderlich.");
            }
            // Login is handled before the cookie check because a browser has no session yet at
            // that point.
            if (request.Method == "POST" && path == "/api/login")
            {
                return BrowserLogin(request, epoch);
            }
            W6320ProLicense.Refresh();
            lock (gate)
            {
                // Expiry runs before pruning and lookup, so a cookie whose server session just
                // timed out is removed and yields 401 in the same call.
                RemoveExpiredSessionsAndLocks(true);
                PruneBrowserSessionsLocked();
                BrowserSession browser;
                W6100SessionInfo session;
                if (!TryGetBrowserSessionLocked(request, out browser, out session))
                    return BrowserJson(401, false,
                        "Bitte erneut am BW1 anmelden. Ungespeicherte Eingaben bleiben im Browser erhalten.");
                if (request.Method == "POST")
                {
                    string csrf;
                    // ConstantEquals compares against the per-session token; a missing header and
                    // a wrong value both give 403.
                    if (!request.Headers.TryGetValue("X-W-CSRF", out csrf) || !ConstantEquals(csrf, browser.Csrf))
                        return BrowserJson(403, false, "Sicherheitskennung fehlt. Bitte Seite neu laden.");
                }
                // Every authenticated call, including GETs, first sends a HEARTBEAT through the
                // session. If it fails, the request stops with 403 and the server's message.
                W6100WireMessage heartbeat = BrowserWireRequestLocked(session, "HEARTBEAT", "", "", epoch);
                if (!heartbeat.Success)
                    return BrowserJson(403, false, heartbeat.Message);
                if (request.Method == "GET" && path == "/api/state")
                {
                    return BrowserStateLocked(browser);
                }
                if (request.Method == "GET" && path == "/api/competition")
                {
                    CompetitionRecord competition = BrowserCompetitionLocked(
                        BrowserQuery(request.Target, "id"));
                    return competition == null
                        ? BrowserJson(404, false, "Wettkampf wurde nicht gefunden.")
                        : BrowserCompetitionReplyLocked(competition);
                }
                // The only GET routes inside the session are state and competition; any other GET
                // under /api/ gets 405 here.
                if (request.Method != "POST")
                    return BrowserJson(405, false, "Diese Aktion benötigt POST.");
                // Parsed as a generic JSON object so that each route can pick its fields with
                // BrowserString; an empty result gives 400.
                var body = BrowserSerializer().Deserialize<Dictionary<string, object>>(request.Body);
                if (body == null)
                    return BrowserJson(400, false, "Anfrageinhalt fehlt.");
                if (path == "/api/heartbeat")
                    return BrowserJson(new { ok = true,
                        generation = generation,
                        message = BrowserText(heartbeat.Message) }, 200);
                if (path == "/api/logout")
                {
                    // Logout is sent as a wire message. Pruning then removes the browser entry
                    // once the server session is gone.
                    W6100WireMessage message = BrowserWireRequestLocked(session, "LOGOUT", "", "", epoch);
                    PruneBrowserSessionsLocked();
                    BrowserReply reply = BrowserJson(message.Success ? 200 : 409,
                        message.Success, message.Message);
                    // The cookie is cleared with Max-Age=0 even when logout fails with 409, so the
                    // browser forgets the token either way.
                    reply.Cookie = BrowserCookieName + "=; Path=/; Max-Age=0; Secure; HttpOnly; SameSite=Strict";
                    return reply;
                }
                if (path == "/api/lock" || path == "/api/unlock")
                {
                    string competitionId = BrowserString(body, "competitionId");
                    string participantId = BrowserString(body, "participantId");
                    // The lock key is built from both ids by ParticipantLockKey; LOCK or UNLOCK is
                    // chosen by path.
                    W6100WireMessage message = BrowserWireRequestLocked(session,
                        path == "/api/lock" ? "LOCK" : "UNLOCK",
                        ParticipantLockKey(competitionId, participantId), "", epoch);
                    // The participant is read back after the wire call to send current data. If
                    // the competition or participant is not found, participant is null, while ok
                    // and the status still follow the wire reply.
                    CompetitionRecord competition = BrowserCompetitionLocked(competitionId);
                    ParticipantResult participant = competition == null
                        ? null
                        : (competition.Participants ?? new List<ParticipantResult>()).FirstOrDefault(
                            delegate(ParticipantResult value) { return value != null && value.Id == participantId; });
                    return BrowserJson(new { ok = message.Success,
                        message = BrowserText(message.Message),
                        revision = message.RecordRevision,
                        participant = participant == null ? null : BrowserParticipant(participant) },
                        message.Success ? 200 : 409);
                }
                if (path == "/api/save")
                {
                    // The same body is parsed a second time, now as a typed result update, and
                    // wrapped as the only entry of a batch for SAVE_RESULTS.
                    W6100ResultUpdate update = BrowserSerializer().Deserialize<W6100ResultUpdate>(request.Body);
                    if (update == null)
                        return BrowserJson(400, false, "Ergebnisdatensatz fehlt.");
                    W6100ResultUpdateBatch batch = new W6100ResultUpdateBatch();
                    batch.Updates.Add(update);
                    W6100WireMessage message;
                    try
                    {
                        message = BrowserWireRequestLocked(session, "SAVE_RESULTS",
                            "", SerializeResultBatch(batch), epoch);
                    }
                    catch (Exception exception)
                    {
                        // Failures while serializing or processing the batch are returned as 409
                        // with the exception text, not thrown to the connection handler.
                        return BrowserJson(409, false, exception.Message);
                    }
                    if (!message.Success)
                        return BrowserJson(409, false, message.Message);
                    // After a successful save, the competition is reloaded so the browser receives
                    // fresh revisions and the new generation in one reply.
                    CompetitionRecord competition = BrowserCompetitionLocked(update.CompetitionId);
                    return BrowserJson(new { ok = true,
                        message = BrowserText(message.Message),
                        generation = generation,
                        competition = competition == null ? null : BrowserCompetition(competition) }, 200);
                }
                return BrowserJson(404, false, "Aktion nicht gefunden.");
            }
        }
        /// <summary>
        /// Rate limiting by remote address comes first, before the body is parsed, so malformed
        /// floods also count against the address.
        /// </summary>
        private static BrowserReply BrowserLogin(BrowserRequest request, long epoch)
        {
            if (!AllowHelloAttempt(request.Remote))
                return BrowserJson(429, false, "Zu viele Anmeldeversuche. Bitte eine Minute warten.");
            var body = BrowserSerializer().Deserialize<Dictionary<string, object>>(request.Body);
            if (body == null)
                return BrowserJson(400, false, "Anmeldedaten fehlen.");
            string code = NormalizePairingCode(BrowserString(body, "code"));
            string browserId = BrowserString(body, "installationId");
            string name = BrowserString(body, "name");
            // Input rules: the normalized code must have exactly PairingCodeLength characters, the
            // browser id exactly 32 hex digits, and the name 1 to 50 characters. Any violation
            // gives the same 400 message.
            if (code.Length != PairingCodeLength || browserId.Length != 32
                || browserId.Any(delegate(char c) { return !Uri.IsHexDigit(c); })
                || name.Length < 1 || name.Length > 50)
                return BrowserJson(400, false, "Arbeitsplatzname, Browserkennung oder Arbeitsplatz-Code ist ungültig.");
            W6320ProLicense.Refresh();
            lock (gate)
            {
                // The epoch passed in from the listener must still be the active server epoch;
                // otherwise 503.
                if (!IsServerEpochActiveLocked(epoch))
                    return BrowserJson(503, false, "BW1 ist nicht mehr aktiv.");
                if (!ConstantEquals(code, serverPairingCode))
                    return BrowserJson(403, false, "Arbeitsplatz-Code stimmt nicht.");
                RemoveExpiredSessionsAndLocks(true);
                PruneBrowserSessionsLocked();
                BrowserSession existing;
                W6100SessionInfo existingSession;
                // A browser that already holds a valid cookie gets its existing CSRF token back,
                // and no second server session is created.
                if (TryGetBrowserSessionLocked(request, out existing, out existingSession))
                    return BrowserJson(new { ok = true,
                            message = BrowserText("Bereits am BW1 angemeldet."),
                            csrf = existing.Csrf }, 200);
                // Builds the HELLO the way a workstation would, signed with the server protocol
                // key. The installation id is "browser-" plus the lower-cased id, so "ABC…" and
                // "abc…" map to the same installation. The computer name is prefixed with
                // "Browser-".
                W6100WireMessage hello = new W6100WireMessage
                {
                    Kind = "HELLO",
                    Protocol = ProtocolVersion,
                    ProductVersion = ProductVersion,
                    InstallationId = "browser-" + browserId.ToLowerInvariant(),
                    LicenseId = "",
                    ComputerName = "Browser-" + CleanComputerName(name),
                    Nonce = NewNonce(),
                    TimestampUtcTicks = DateTime.UtcNow.Ticks,
                    ServerId = ComputeServerId(GetServerProtocolKey())
                };
                Sign(hello, GetServerProtocolKey());
                byte[] ignored;
                // The reply's SessionId is what the cookie entry points to; the second output is
                // not needed here.
                W6100WireMessage reply = ProcessRequest(hello, out ignored, epoch);
                if (!reply.Success)
                    return BrowserJson(409, false, reply.Message);
                // Cookie token and CSRF token are independent random values, so knowing one gives
                // no hint of the other.
                string sessionToken = BrowserToken();
                string csrf = BrowserToken();
                browserSessions.Add(sessionToken, new BrowserSession
                {
                    SessionId = reply.SessionId,
                    Csrf = csrf
                });
                BrowserReply browserReply = BrowserJson(new { ok = true,
                        message = BrowserText("Am BW1 angemeldet."),
                        csrf = csrf }, 200);
                // No Max-Age or Expires is set, so browsers treat it as a session cookie; Secure,
                // HttpOnly and SameSite=Strict keep it off plain HTTP, script and cross-site
                // requests.
                browserReply.Cookie = BrowserCookieName + "=" + sessionToken
                    + "; Path=/; Secure; HttpOnly; SameSite=Strict";
                return browserReply;
            }
        }
        /// <summary>
        /// Must run under the gate lock. It fills the message from the stored session and uses the
        /// next sequence number, e.g. LastSequence 7 gives Sequence 8. ProtectPayload runs before
        /// Sign with the session MessageKey, so Sign sees the payload in its protected form.
        /// </summary>
        private static W6100WireMessage BrowserWireRequestLocked(
            W6100SessionInfo session, string kind, string key, string payload, long epoch)
        {
            W6100WireMessage request = new W6100WireMessage
            {
                Kind = kind,
                Protocol = ProtocolVersion,
                ProductVersion = ProductVersion,
                InstallationId = session.InstallationId,
                LicenseId = session.LicenseId,
                ComputerName = session.ComputerName,
                SessionId = session.SessionId,
                LockKey = key,
                Payload = payload,
                Nonce = NewNonce(),
                TimestampUtcTicks = DateTime.UtcNow.Ticks,
                Sequence = session.LastSequence + 1,
                ServerId = ComputeServerId(GetServerProtocolKey())
            };
            ProtectPayload(request, session.MessageKey);
            Sign(request, session.MessageKey);
            byte[] ignored;
            return ProcessRequest(request, out ignored, epoch);
        }
        private static void PruneBrowserSessionsLocked()
        {
            // Keys are copied to a list first because removing from a Dictionary while enumerating
            // it throws.
            foreach (string key in browserSessions.Where(
                    delegate(KeyValuePair<string, BrowserSession> x)
                    { return !sessions.ContainsKey(x.Value.SessionId); })
                .Select(delegate(KeyValuePair<string, BrowserSession> x) { return x.Key; })
                .ToList())
                browserSessions.Remove(key);
        }
        /// <summary>
        /// Succeeds only when the browser map and the server session map both hold the entry, so a
        /// server-side expiry logs the browser out too.
        /// </summary>
        private static bool TryGetBrowserSessionLocked(BrowserRequest request,
            out BrowserSession browser, out W6100SessionInfo session)
        {
            browser = null;
            session = null;
            string cookie;
            if (!request.Headers.TryGetValue("Cookie", out cookie))
                return false;
            string prefix = BrowserCookieName + "=";
            List<string> values = cookie.Split(';')
                .Select(delegate(string x) { return x.Trim(); })
                .Where(delegate(string x) { return x.StartsWith(prefix, StringComparison.Ordinal); })
                .ToList();
            // Zero or several cookies with this name are both rejected, so a duplicate cookie set
            // for another path cannot be used to pick one.
            if (values.Count != 1)
                return false;
            string token = values[0].Substring(prefix.Length);
            // The length check of 64 matches BrowserToken output (32 bytes as hex) and rejects odd
            // values before the lookup.
            return token.Length == 64 && browserSessions.TryGetValue(token, out browser)
                && sessions.TryGetValue(browser.SessionId, out session);
        }
        /// <summary>
        /// operatorCount is the size of the whole session map, not a count of browser sessions
        /// only. Competition dates use the invariant yyyy-MM-dd form so the browser gets the same
        /// text in any culture.
        /// </summary>
        private static BrowserReply BrowserStateLocked(BrowserSession browser)
        {
            EnsureServerDataLoaded();
            return BrowserJson(new
            {
                ok = true,
                csrf = browser.Csrf,
                product = "BW",
                productVersion = "2.0.0.0",
                status = BrowserText(W6320Activation.IsFullVersion
                    ? "Vollversion aktiv" : "45-Tage-Demo"),
                operatorCount = sessions.Count,
                licensedMaximum = LicensedMaximumClients,
                generation = generation,
                competitions = (serverData.Competitions ?? new List<CompetitionRecord>())
                    .Where(delegate(CompetitionRecord x) { return x != null; })
                    .Select(delegate(CompetitionRecord x) { return new
                    {
                        id = x.Id,
                        name = x.Name,
                        date = x.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        discipline = x.DisciplineName,
                        status = x.Status,
                        revision = x.Revision
                    }; }).ToArray()
            }, 200);
        }
        private static CompetitionRecord BrowserCompetitionLocked(string id)
        {
            EnsureServerDataLoaded();
            // Matching is ordinal and case-sensitive on the id; null entries in the list are
            // skipped.
            return (serverData.Competitions ?? new List<CompetitionRecord>()).FirstOrDefault(
                delegate(CompetitionRecord x)
                { return x != null && string.Equals(x.Id, id, StringComparison.Ordinal); });
        }
        private static BrowserReply BrowserCompetitionReplyLocked(CompetitionRecord competition)
        {
            // The ranking is built from the competition together with the full server data, so it
            // reflects all saved results at reply time.
            return BrowserJson(new { ok = true,
                competition = BrowserCompetition(competition),
                ranking = W1130Ranking.Build(competition, serverData),
                generation = generation }, 200);
        }
        /// <summary>
        /// Null participants are filtered out before projection, so BrowserParticipant never
        /// receives null.
        /// </summary>
        private static object BrowserCompetition(CompetitionRecord value)
        {
            return new { id = value.Id,
                name = value.Name,
                date = value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                discipline = value.DisciplineName,
                status = value.Status,
                seriesCount = value.SeriesCount,
                shotsPerSeries = value.ShotsPerSeries,
                maxPerShot = value.MaxPerShot,
                officialMaximumResult = value.OfficialMaximumResultSnapshot,
                bowRuleKey = value.BowRuleKey,
                bowRuleVersion = value.BowRuleVersion,
                federation = value.Federation,
                disciplineCode = value.DisciplineCode,
                participants = (value.Participants ?? new List<ParticipantResult>())
                    .Where(delegate(ParticipantResult x) { return x != null; })
                    .Select<ParticipantResult, object>(BrowserParticipant)
                    .ToArray() };
        }
        private static object BrowserParticipant(ParticipantResult value)
        {
            return new { id = value.Id,
                startNumber = value.StartNumber,
                fullName = value.FullName,
                club = value.Club,
                valueClass = value.ValueClass,
                execution = value.Execution,
                sight = value.Sight,
                team = value.Team,
                seriesValues = value.SeriesValues,
                total = value.Total,
                hasTotalCorrection = value.HasTotalCorrection,
                correctedTotal = value.CorrectedTotal,
                totalCorrectionReason = value.TotalCorrectionReason,
                tieDistanceMm = value.TieDistanceMm,
                tieDistanceEntered = value.TieDistanceEntered,
                manualPriority = value.ManualPriority,
                note = value.Note,
                revision = value.Revision,
                bowDetails = BW0300Scoring.CloneDetails(value.BowDetails) };
        }
        private static BrowserReply BrowserStatic(string path)
        {
            // "/" maps to index.html and the others drop the leading slash, e.g. "/app.js" becomes
            // resource "W1130.Browser.app.js". DispatchBrowser only passes these three paths.
            string file = path == "/" ? "index.html" : path.Substring(1);
            byte[] data;
            using (Stream stream = typeof(W6100MultiUser).Assembly.GetManifestResourceStream("W1130.Browser." + file))
            {
                if (stream != null)
                {
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        data = memory.ToArray();
                    }
                }
                else
                {
                    // If no embedded resource exists, the file is read from a BROWSER folder under
                    // the application base directory; if it is missing there too, 503.
                    string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        "BROWSER", file);
                    if (!File.Exists(local))
                        return BrowserJson(503, false, "Browseroberfläche fehlt im Programmpaket.");
                    data = File.ReadAllBytes(local);
                }
            }
            // Static files share the request size limit as a ceiling; anything larger is refused,
            // not sent.
            if (data.Length > MaximumRequestMessageBytes)
                return BrowserJson(503, false, "Browseroberfläche ist ungültig.");
            return new BrowserReply
            {
                ContentType = path == "/" ? "text/html; charset=utf-8"
                    : path.EndsWith(".js", StringComparison.Ordinal)
                        ? "application/javascript; charset=utf-8"
                        : "text/css; charset=utf-8",
                Body = data
            };
        }
        private static bool IsBrowserHostAllowed(string host)
        {
            // Long values are rejected before any string work. The header must end with ":" plus
            // BrowserPort, so a Host without the port never matches.
            if (host == null || host.Length > 260)
                return false;
            string portSuffix = ":" + BrowserPort;
            if (!host.EndsWith(portSuffix, StringComparison.Ordinal))
                return false;
            lock (gate)
                return browserHosts.Contains(host.Substring(0, host.Length - portSuffix.Length));
        }
        /// <summary>
        /// Returns the first pair whose key equals name exactly. Pairs without "=" or with an empty
        /// key are skipped, and the value is percent-decoded; "+" stays as it is. A missing query
        /// or key gives "".
        /// </summary>
        private static string BrowserQuery(string target, string name)
        {
            int start = target.IndexOf('?');
            if (start < 0)
                return "";
            foreach (string pair in target.Substring(start + 1).Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0 && pair.Substring(0, equals) == name)
                    return Uri.UnescapeDataString(pair.Substring(equals + 1));
            }
            return "";
        }
        /// <summary>
        /// Numbers, booleans, nulls and nested objects all read as "", so callers only need length
        /// checks.
        /// </summary>
        private static string BrowserString(Dictionary<string, object> body, string key)
        {
            object value;
            if (!body.TryGetValue(key, out value) || !(value is string))
                return "";
            return (string)value;
        }
        /// <summary>
        /// 32 random bytes become 64 lowercase hex characters, the length
        /// TryGetBrowserSessionLocked requires.
        /// </summary>
        private static string BrowserToken()
        {
            return BitConverter.ToString(RandomBytes(32)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// A new serializer is made per call; MaxJsonLength and RecursionLimit 32 limit how large
        /// and how deeply nested parsed or produced JSON may be.
        /// </summary>
        private static System.Web.Script.Serialization.JavaScriptSerializer BrowserSerializer()
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = MaximumDataBytes,
                RecursionLimit = 32
            };
        }
        /// <summary>
        /// Oversized replies throw instead of being cut short, so a reply is either sent whole or
        /// not at all.
        /// </summary>
        private static BrowserReply BrowserJson(object value, int status = 200)
        {
            byte[] body = Encoding.UTF8.GetBytes(BrowserSerializer().Serialize(value));
            if (body.Length > MaximumResponseMessageBytes)
                throw new InvalidDataException("Browserantwort ist zu groß.");
            return new BrowserReply { Status = status, Body = body };
        }
        private static string BrowserText(string text)
        {
            // Uses the browser language, or German when none is set.
            return W1130BrowserText.ForLanguage(text, browserLanguage ?? "de", "BW");
        }
        private static string NativeBrowserText(string text)
        {
            // Translates into the application's current language instead of the browser's.
            return W1130BrowserText.ForLanguage(text, W500Localization.CurrentLanguage, "BW");
        }
        private static BrowserReply BrowserJson(int status, bool ok, string message)
        {
            // Shorthand for the common reply shape with only ok and a translated message.
            return BrowserJson(new { ok = ok, message = BrowserText(message) }, status);
        }
        private static void WriteBrowserReply(Stream stream, BrowserReply reply)
        {
            // Statuses without their own phrase, such as 400, 405, 415 and 503, are sent as
            // "Request Rejected"; the numeric code is still exact.
            string reason = reply.Status == 200 ? "OK" : reply.Status == 401 ? "Unauthorized"
                : reply.Status == 403 ? "Forbidden" : reply.Status == 404 ? "Not Found"
                : reply.Status == 409 ? "Conflict" : reply.Status == 429 ? "Too Many Requests"
                : "Request Rejected";
            StringBuilder header = new StringBuilder("HTTP/1.1 " + reply.Status + " " + reason + "\r\n");
            header.Append("Content-Type: " + reply.ContentType + "\r\n");
            // Content-Length counts body bytes, not characters, matching the UTF-8 encoded body.
            header.Append("Content-Length: " + reply.Body.Length + "\r\n");
            // Each connection carries a single reply and then closes, so no request framing beyond
            // this one is needed.
            header.Append("Connection: close\r\n");
            header.Append("Cache-Control: no-store\r\n");
            header.Append("X-Content-Type-Options: nosniff\r\n");
            header.Append("X-Frame-Options: DENY\r\n");
            header.Append("Referrer-Policy: no-referrer\r\n");
            header.Append("Content-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data:; connect-src 'self'; object-src 'none'; base-uri 'none'; frame-ancestors 'none'; form-action 'self'\r\n");
            if (reply.Cookie != null)
                header.Append("Set-Cookie: " + reply.Cookie + "\r\n");
            header.Append("\r\n");
            // The header is encoded as ASCII and written before the body; Flush sends both before
            // the connection closes.
            byte[] headerBytes = Encoding.ASCII.GetBytes(header.ToString());
            stream.Write(headerBytes, 0, headerBytes.Length);
            stream.Write(reply.Body, 0, reply.Body.Length);
            stream.Flush();
        }
    }
}
