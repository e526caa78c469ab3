/*
 * Tests the multi-user server end to end: a class fixture switches BW1 to server on loopback and
 * seeds one competition with one participant, the tests speak raw HTTPS to the browser API, and
 * one test runs a BW2 workstation in a second application domain. Each browser test logs in first,
 * then sends the session cookie and the CSRF token from the login reply with every later request,
 * and logs out in a finally block. The fixture is built before the first test and disposed after
 * the last, so every test sees the same competition and participant ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace ZenneRia.Tests
{
    /// <summary>
    /// BW1 switched to server on loopback for the whole class, with one competition of two series
    /// and one participant. W6100MultiUser initializes once per process, so it gets the program's
    /// own data files as the dashboard and the MainForm tests give it; the competition is removed
    /// and the station set back to single station afterwards.
    /// </summary>
    public sealed class W6100ServerFixture : IDisposable
    {
        /// <summary>
        /// Ids of the seeded competition and participant; the tests address the server's data
        /// through them and Dispose removes the competition by its id.
        /// </summary>
        internal readonly string CompetitionId;
        internal readonly string ParticipantId;

        public W6100ServerFixture()
        {
            string subfolder = W1703EditionConfig.DataSubfolder;
            W6100MultiUser.Initialize(W1703DataSeparation.WCompetitionFile(subfolder), W1703DataSeparation.SharedFile(subfolder));
            string message;
            // The assert message carries the reason SetServerEnabled gave, and the browser server
            // is checked only after the switch has succeeded.
            Assert.True(W6100MultiUser.SetServerEnabled(true, out message), message);
            Assert.True(W6100MultiUser.BrowserRunning, W6100MultiUser.BrowserStatus);
            long generation;
            // The generation read here is handed back to SaveAuthoritativeData, so each change is
            // a load and save pair; Dispose repeats the same pair.
            AppData data = W6100MultiUser.LoadAuthoritativeData(out generation);
            var competition = new CompetitionRecord { Name = "Vereinsmeisterschaft", Date = new DateTime(2027, 3, 6), Status = "In Bearbeitung", SeriesCount = 2, ShotsPerSeries = 3, MaxPerShot = 10m };
            // The participant starts at revision 1; the tests compare this counter with the lock
            // reply and expect it to rise by one per accepted save.
            var participant = new ParticipantResult { StartNumber = "1", FirstName = "Anna", LastName = "Berg", Club = "SV Test", Revision = 1 };
            competition.Participants.Add(participant);
            data.Competitions.Add(competition);
            W6100MultiUser.SaveAuthoritativeData(data, generation);
            CompetitionId = competition.Id;
            ParticipantId = participant.Id;
        }

        public void Dispose()
        {
            long generation;
            AppData data = W6100MultiUser.LoadAuthoritativeData(out generation);
            // Only the fixture's own competition is removed, so other saved competitions stay; the
            // server switch-off result is not asserted.
            data.Competitions.RemoveAll(x => x.Id == CompetitionId);
            W6100MultiUser.SaveAuthoritativeData(data, generation);
            string message;
            W6100MultiUser.SetServerEnabled(false, out message);
        }
    }

    /// <summary>
    /// A BW2 workstation in its own application domain and program folder with the BW2 role
    /// marker, so that its network state and data are its own, as on a second computer.
    /// </summary>
    public sealed class W6100Workstation : MarshalByRefObject
    {
        /// <summary>
        /// Joins the server with its pairing code, asks for the participant lock as the result
        /// screen does and signs off again; gives "True: reason" or "False: reason".
        /// </summary>
        public string Lock(string pairingCode, string competitionId, string participantId)
        {
            // This runs inside the BW2 domain, whose static fields are separate from the test
            // domain's, so this Initialize sets up a second, independent W6100MultiUser.
            string subfolder = W1703EditionConfig.DataSubfolder, message;
            W6100MultiUser.Initialize(W1703DataSeparation.WCompetitionFile(subfolder), W1703DataSeparation.SharedFile(subfolder));
            // The prefixes "Code: " and "Anmeldung: " tell the caller which step failed, and such
            // results never start with "False: ".
            if (!W6100MultiUser.SetClientPairingCode(pairingCode, out message)) return "Code: " + message;
            // The test network's loopback has no broadcast, so the server is given as the last
            // known one, which the program dials when its search finds none.
            const BindingFlags Any = BindingFlags.Static | BindingFlags.NonPublic;
            Type network = typeof(W6100MultiUser);
            network.GetField("lastServerAddress", Any).SetValue(null, "127.0.0.1");
            // The server id is produced by the program's own private ComputeServerId from
            // clientProtocolKey, so it comes from the same routine and key as in the program.
            network.GetField("lastServerId", Any).SetValue(null, network.GetMethod("ComputeServerId", Any).Invoke(null, new[] { network.GetField("clientProtocolKey", Any).GetValue(null) }));
            if (!W6100MultiUser.SetClientEnabled(true, out message)) return "Anmeldung: " + message;
            // The maintenance tick that found no connection while this one was made runs its own
            // connect once the gate is free; the session must survive it.
            W6100MultiUser.ConnectAutomatically(out message);
            // The bool concatenates to "True" or "False", giving "False: reason"; the finally
            // signs the client off even when the lock call throws.
            try { return W6100MultiUser.TryAcquireParticipantLock(competitionId, participantId, out message) + ": " + message; }
            finally { W6100MultiUser.SetClientEnabled(false, out message); }
        }
    }

    /// <summary>
    /// Shares the xUnit collection with the dashboard tests so their tests run one after another,
    /// never in parallel, on the one process-wide state.
    /// </summary>
    [Collection("MainForm")]
    public class W6100MultiUserTests : IClassFixture<W6100ServerFixture>
    {
        private readonly W6100ServerFixture server;

        public W6100MultiUserTests(W6100ServerFixture server) { this.server = server; }

        /// <summary>
        /// Status is the HTTP code, Cookie the name=value pair of the first Set-Cookie header or
        /// null, Json the parsed response body.
        /// </summary>
        private sealed class Reply
        {
            internal int Status;
            internal string Cookie;
            internal Dictionary<string, object> Json;
        }

        /// <summary>
        /// One HTTPS request to the browser server on 127.0.0.1:52201, as a browser sends it. The
        /// server certificate must be the one BW1 made; every wait is bounded.
        /// </summary>
        private static Reply Https(string method, string path, object body = null, string cookie = null, string csrf = null)
        {
            using (var tcp = new TcpClient())
            {
                // Wait returns false after 5 seconds without a connection, which fails the
                // assertion instead of hanging.
                Assert.True(tcp.ConnectAsync("127.0.0.1", W6100MultiUser.BrowserPort).Wait(5000), "Keine Verbindung zum Browserzugang.");
                tcp.ReceiveTimeout = 15000;
                tcp.SendTimeout = 15000;
                // Validation ignores the chain errors and compares the SHA-256 of the raw
                // certificate: BitConverter gives "AB-01-…", which becomes "AB:01:…" and must
                // equal the server's fingerprint string.
                using (var ssl = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) =>
                    certificate != null && BitConverter.ToString(SHA256.Create().ComputeHash(certificate.GetRawCertData())).Replace("-", ":") == W6100MultiUser.BrowserCertificateFingerprint))
                {
                    // TLS 1.2 only, no client certificates, no revocation check.
                    ssl.AuthenticateAsClient("127.0.0.1", null, SslProtocols.Tls12, false);
                    byte[] content = Encoding.UTF8.GetBytes(body == null ? "" : new JavaScriptSerializer().Serialize(body));
                    var head = new StringBuilder(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:52201\r\n");
                    // Only POST sends Origin, Content-Type and Content-Length; a GET has an empty
                    // body.
                    if (method == "POST") head.Append("Origin: https://127.0.0.1:52201\r\nContent-Type: application/json\r\nContent-Length: " + content.Length + "\r\n");
                    if (cookie != null) head.Append("Cookie: " + cookie + "\r\n");
                    if (csrf != null) head.Append("X-W-CSRF: " + csrf + "\r\n");
                    // The head is ASCII and the body UTF-8, so Content-Length counts the UTF-8
                    // bytes of the JSON.
                    byte[] request = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()).Concat(content).ToArray();
                    ssl.Write(request, 0, request.Length);
                    var received = new MemoryStream();
                    // Reads until the server ends the stream; a connection left open would end
                    // this read with an exception after the 15 s receive timeout.
                    ssl.CopyTo(received);
                    string text = Encoding.UTF8.GetString(received.ToArray());
                    // The blank line separates head and body; without it split is -1 and the
                    // Substring calls throw.
                    int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    string[] headers = text.Substring(0, split).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string setCookie = headers.FirstOrDefault(x => x.StartsWith("Set-Cookie: ", StringComparison.Ordinal));
                    // For "HTTP/1.1 409 Conflict" the status is 409; "Set-Cookie: BW1130Browser=x;
                    // Path=/" yields the cookie "BW1130Browser=x".
                    return new Reply
                    {
                        Status = int.Parse(headers[0].Split(' ')[1]),
                        Cookie = setCookie == null ? null : setCookie.Substring("Set-Cookie: ".Length).Split(';')[0],
                        Json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text.Substring(split + 4))
                    };
                }
            }
        }

        private static Reply Login(string code, string browserId)
        {
            return Https("POST", "/api/login", new { code = code, installationId = browserId, name = "Test" });
        }

        private static void AssertOk(Reply reply)
        {
            object message;
            // TryGetValue leaves message null when the body has none, so the failure text still
            // shows the status.
            reply.Json.TryGetValue("message", out message);
            Assert.True(reply.Status == 200, reply.Status + ": " + message);
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens; a fresh id makes each login a new
        /// browser.
        /// </summary>
        private static string NewBrowserId() { return Guid.NewGuid().ToString("N"); }

        private Reply Lock(Reply login)
        {
            // Lock and save carry the session cookie plus the login reply's "csrf" value in
            // X-W-CSRF.
            return Https("POST", "/api/lock", new { competitionId = server.CompetitionId, participantId = server.ParticipantId }, login.Cookie, (string)login.Json["csrf"]);
        }

        private Reply Save(Reply login, int expectedRevision, params decimal[] series)
        {
            // JavaScriptSerializer writes the anonymous type's names as written, so save sends
            // PascalCase fields while lock sends camelCase.
            return Https("POST", "/api/save", new { CompetitionId = server.CompetitionId, ParticipantId = server.ParticipantId, ExpectedRevision = expectedRevision, SeriesValues = series }, login.Cookie, (string)login.Json["csrf"]);
        }

        private static void Logout(Reply login)
        {
            // The reply is ignored, since this runs in finally blocks.
            Https("POST", "/api/logout", new { }, login.Cookie, (string)login.Json["csrf"]);
        }

        private ParticipantResult ServerParticipant()
        {
            // Single throws if the competition or participant is missing or present twice.
            return W6100MultiUser.LoadAuthoritativeData().Competitions.Single(x => x.Id == server.CompetitionId).Participants.Single(x => x.Id == server.ParticipantId);
        }

        [Fact]
        public void BrowserPairsReadsLocksAndSavesResultIntoServerData()
        {
            Reply login = Login(W6100MultiUser.ServerPairingCodeDisplay, NewBrowserId());
            AssertOk(login);
            Assert.StartsWith("BW1130Browser=", login.Cookie);
            try
            {
                Reply state = Https("GET", "/api/state", null, login.Cookie);
                AssertOk(state);
                // JavaScriptSerializer turns a JSON array into an ArrayList of dictionaries.
                Assert.Contains(((ArrayList)state.Json["competitions"]).Cast<Dictionary<string, object>>(), x => (string)x["id"] == server.CompetitionId);

                Reply locked = Lock(login);
                AssertOk(locked);
                int revision = (int)locked.Json["revision"];
                Assert.Equal(ServerParticipant().Revision, revision);

                Reply saved = Save(login, revision, 27m, 29m);
                AssertOk(saved);
                ParticipantResult stored = ServerParticipant();
                Assert.Equal(new[] { 27m, 29m }, stored.SeriesValues);
                // One accepted save raises the revision by one, for example from 1 to 2.
                Assert.Equal(revision + 1, stored.Revision);
            }
            finally { Logout(login); }
        }

        [Fact]
        public void WrongPairingCodeIsRefused()
        {
            string right = W6100MultiUser.ServerPairingCodeDisplay.Replace("-", "");
            // Changing the first character always gives a wrong code: "A…" becomes "B…", anything
            // else becomes "A…".
            string wrong = (right[0] == 'A' ? "B" : "A") + right.Substring(1);
            Reply login = Login(wrong, NewBrowserId());
            Assert.Equal(403, login.Status);
            Assert.Contains("Code stimmt nicht", (string)login.Json["message"]);
            Assert.Null(login.Cookie);
        }

        [Fact]
        public void SaveWithoutLockOrWithStaleRevisionIsRefused()
        {
            Reply login = Login(W6100MultiUser.ServerPairingCodeDisplay, NewBrowserId());
            AssertOk(login);
            try
            {
                int revision = ServerParticipant().Revision;
                // Saving with the current revision but before locking is refused with 409.
                Reply unlocked = Save(login, revision, 1m, 2m);
                Assert.Equal(409, unlocked.Status);
                Assert.Contains("ohne aktive Sperre", (string)unlocked.Json["message"]);

                Reply locked = Lock(login);
                AssertOk(locked);
                // One below the revision from the lock reply is stale, so the save is refused and
                // the stored values are not 1 and 2.
                Reply stale = Save(login, (int)locked.Json["revision"] - 1, 1m, 2m);
                Assert.Equal(409, stale.Status);
                Assert.Contains("inzwischen geändert", (string)stale.Json["message"]);
                Assert.NotEqual(new[] { 1m, 2m }, ServerParticipant().SeriesValues);
            }
            finally { Logout(login); }
        }

        /// <summary>
        /// A browser holds the participant; a BW2 workstation that joins the server and selects
        /// the same participant gets the server's refusal as reason, not an exception.
        /// </summary>
        [Fact]
        public void WorkstationGetsTheServersRefusalWhileABrowserHoldsTheParticipant()
        {
            Reply login = Login(W6100MultiUser.ServerPairingCodeDisplay, NewBrowserId());
            AssertOk(login);
            // A unique temp folder per run keeps the BW2 program folder apart from earlier runs.
            string folder = Path.Combine(Path.GetTempPath(), "bw2-" + NewBrowserId());
            AppDomain station = null;
            try
            {
                AssertOk(Lock(login));
                Directory.CreateDirectory(Path.Combine(folder, "ROLLE"));
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BW.exe"), Path.Combine(folder, "BW.exe"));
                // The copied BW.exe and the role marker make the new folder look like a BW2
                // installation.
                File.WriteAllText(Path.Combine(folder, "ROLLE", "BW-ROLLE.ini"), "FORMAT=FENRIDOR-BW-ROLLE-1\nROLLE=BW2\n");
                station = AppDomain.CreateDomain("BW2", null, new AppDomainSetup { ApplicationBase = folder });
                // Because W6100Workstation derives from MarshalByRefObject, this returns a proxy
                // and the Lock call runs in the BW2 domain.
                var workstation = (W6100Workstation)station.CreateInstanceFromAndUnwrap(typeof(W6100Workstation).Assembly.Location, typeof(W6100Workstation).FullName);
                string result = workstation.Lock(W6100MultiUser.ServerPairingCodeDisplay, server.CompetitionId, server.ParticipantId);
                Assert.StartsWith("False: ", result);
                Assert.Contains("wird gerade am Arbeitsplatz", result);
            }
            finally
            {
                // The domain is unloaded before the browser logs out; folder deletion errors are
                // ignored.
                if (station != null) AppDomain.Unload(station);
                Logout(login);
                try { Directory.Delete(folder, true); } catch { }
            }
        }
    }
}
