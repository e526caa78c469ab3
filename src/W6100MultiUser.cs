/*
 * Controls which network role this installation runs in: a local single seat, the BW1 server, or
 * the BW2 client that depends on BW1. It also controls the license-backed grant that a server
 * passes to its clients. Initialize sets the file paths and loads settings, and
 * ApplyInstalledNetworkRole derives the role from the edition and license. StartConfiguredRole,
 * SetServerEnabled or SetClientEnabled then bring that role up. Roles, status text, client lease,
 * sessions and locks are shared static state, read and written under the gate lock.
 * CreateW1NetworkGrant writes a five-line grant that AcceptW1NetworkGrant parses and verifies on
 * the client. Exclusive maintenance is a begin, then complete-or-cancel sequence.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

#pragma warning disable 1591
namespace ZenneRia
{
internal static partial class W6100MultiUser {
    /// <summary>
    /// Stands in for a license id while BW1 runs as a time-limited demo. Ordinal comparisons
    /// against this value choose the demo branch when building, accepting and validating grants.
    /// </summary>
    private const string DemoNetworkAuthorizationId = "BW-DEMO-45-TAGE";
    /// <summary>
    /// Written as the first line of every grant. AcceptW1NetworkGrant rejects any payload whose
    /// first line differs.
    /// </summary>
    private const string NetworkGrantFormat = "BW-NETWORK-GRANT-1";
    /// <summary>
    /// Set by NotifyLicenseDeactivated and cleared whenever SetServerEnabled authorizes the server
    /// again. While it is true, IsActiveServerAuthorizationValidLocked returns false.
    /// </summary>
    private static bool serverAuthorizationRevoked;
    internal const string ProtocolVersion = "BW-MEHRPLATZ-5";
    internal const int TcpPort = 52200;
    internal const int DiscoveryPort = 52201;
    /// <summary>
    /// Byte caps: 2097152 is 2 MiB for requests, 16 MiB for responses and 8 MiB for data.
    /// </summary>
    private const int MaximumRequestMessageBytes = 2097152;
    private const int MaximumResponseMessageBytes = 16777216;
    private const int MaximumDataBytes = 8388608;
    private const int MaximumResultUpdates = 4;
    private const int MaximumLocksPerSession = 4;
    private const int MaximumTotalLocks = 44;
    private const int MaximumNotificationsPerSession = 100;
    private const int MaximumRequestsPerMinute = 120;
    private const int MaximumConcurrentConnections = 16;
    private const int MaximumConnectionsPerAddress = 6;
    private const int MaximumHelloAttemptsPerMinute = 24;
    private const int MaximumKnownWorkstations = 256;
    private const int InitialReceiveTimeoutMilliseconds = 6000;
    private const int PairingCodeLength = 16;
    private const string PairingAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const string DiscoveryRequest = "BW6100-SERVER-SUCHEN";
    private const string ProtocolContext = "ZenneRia|Mehrplatz|Generation3";
    private static TcpListener tcpListener;
    private static UdpClient discoveryListener;
    private static Timer maintenanceTimer;
    private static Mutex networkStateLifetimeMutex;
    private static bool ownsNetworkStateLifetimeMutex;
    private static bool stopping;
    private static bool shutdownInProgress;
    private static bool settingsIntegrityFailure;
    private static bool legacySettingsMigrationInProgress;
    private static bool serverPairingCreatedThisStart;
    private static bool legacyLedgerMigrationInProgress;
    /// <summary>
    /// Incremented on each server start. The listener threads receive the value current when they
    /// were started.
    /// </summary>
    private static long serverEpoch;
    /// <summary>
    /// Data generation. A server start seeds it from UTC ticks, and exclusive maintenance compares
    /// against it to prove that a newer data state was committed.
    /// </summary>
    private static long generation;
    private static long settingsGeneration;
    private static long workstationLedgerGeneration;
    private static long requestSequence;
    private static int maintenanceRunning;
    private static byte[] serverProtocolKey;
    private static byte[] clientProtocolKey;
    private static byte[] clientSessionKey;
    private static AppData serverData;
    private static bool exclusiveMaintenanceActive;
    private static long exclusiveMaintenanceStartGeneration;
    internal const int BrowserPort = 52201;
    private const string BrowserProduct = "BW";
    private const string BrowserCookieName = "BW1130Browser";
    private const int BrowserBodyLimit = 65536;
    /// <summary>
    /// Each thread sees its own copy of this field, which starts as null on every thread.
    /// </summary>
    [ThreadStatic]
    private static string browserLanguage;
    private static TcpListener browserListener;
    private static X509Certificate2 browserCertificate;

    /// <summary>
    /// True only while this process is an active client and the lease still allows writes.
    /// Connected alone is not enough.
    /// </summary>
    internal static bool ClientConnectionHealthy {
        get {
            lock (gate) {
                return activeRole == W6100NetworkRole.Client && clientLease.WritesAllowed;
            }
        }
    }
    /// <summary>
    /// Editions that do not require the client role may always write. BW2 may write only through a
    /// healthy connection to BW1.
    /// </summary>
    internal static bool ClientWritesAllowed {
        get { return !W1703EditionConfig.RequiresClientRole || ClientConnectionHealthy; }
    }
    internal static TimeSpan ClientLicenseGraceRemaining {
        get {
            lock (gate) {
                return clientLease.GraceRemaining;
            }
        }
    }
    internal static bool ClientLicenseRevoked {
        get {
            lock (gate) {
                return clientLease.Revoked;
            }
        }
    }
    /// <summary>
    /// Both the running role and the stored license id must still pass validation, so a revoked or
    /// expired license turns this false even while listeners run.
    /// </summary>
    internal static bool ServerAuthorizationActive {
        get {
            lock (gate) {
                return activeRole == W6100NetworkRole.Server && IsActiveServerAuthorizationValidLocked(activeServerLicenseId);
            }
        }
    }

    /// <summary>
    /// Non-client editions, and clients that are already healthy, pass at once. Otherwise a pairing
    /// code is required. SetClientEnabled is tried, and health is checked again afterwards, because
    /// the lease and not the call result decides whether input is allowed. The connect error is
    /// appended after the fixed startup text.
    /// </summary>
    internal static bool RequireClientConnectionAtStartup(out string message) {
        message = "";
        if (!W1703EditionConfig.RequiresClientRole) return true;
        if (ClientConnectionHealthy) return true;
        if (!HasClientPairingCode) {
            message = "BW2 benötigt den Arbeitsplatz-Code von BW1 und eine erreichbare BW1. BW2 kann nicht allein starten.";
            return false;
        }
        if (SetClientEnabled(true, out message) && ClientConnectionHealthy) return true;
        message = "BW2 kann nicht allein starten. Bitte BW1 starten und die Netzwerkverbindung prüfen.\r\n\r\n" + message;
        return false;
    }

    /// <summary>
    /// Derives the role from the edition and license. A client edition is always Client, and a
    /// server edition becomes Server only with a valid authorization, otherwise Local. Settings are
    /// saved only when the stored role differs. Client and Server start as Unavailable until a
    /// start routine succeeds, while Local is active at once. Nothing runs after a settings
    /// integrity failure.
    /// </summary>
    private static void ApplyInstalledNetworkRole() {
        if (settingsIntegrityFailure) return;
        string authorizationId;
        DateTime demoExpiresUtc;
        string error;
        bool serverAuthorized = !W1703EditionConfig.RequiresClientRole && TryGetW1NetworkAuthorization(out authorizationId, out demoExpiresUtc, out error);
        W6100NetworkRole installedRole = W1703EditionConfig.RequiresClientRole ? W6100NetworkRole.Client : (serverAuthorized ? W6100NetworkRole.Server : W6100NetworkRole.Local);
        if (configuredRole != installedRole) {
            configuredRole = installedRole;
            SaveSettings();
        }
        activeRole = installedRole == W6100NetworkRole.Local ? W6100NetworkRole.Local : W6100NetworkRole.Unavailable;
        if (installedRole == W6100NetworkRole.Client) {
            // Drops any grant inherited from an earlier run, so the client stays locked until BW1
            // sends a newly verified grant.
            W6320Activation.ClearInheritedAuthorization();
            statusMessage = "BW2 wartet auf die verifizierte Freigabe von BW1 – Eingaben gesperrt.";
        }
    }

    /// <summary>
    /// Marks the server authorization revoked and drops every record lock at once, so the next
    /// validity check refuses clients.
    /// </summary>
    internal static void NotifyLicenseDeactivated() {
        lock (gate) {
            serverAuthorizationRevoked = true;
            recordLocks.Clear();
            statusMessage = "BW1-Lizenz deaktiviert – BW2-Freigaben gesperrt.";
        }
    }

    /// <summary>
    /// The Kind value lets clients tell a deactivated license apart from an ordinary refusal. The
    /// message states that no grace period applies.
    /// </summary>
    private static W6100WireMessage LicenseDeactivatedResponse() {
        W6100WireMessage response = NewResponse(false, "BW1 hat die Lizenz deaktiviert. Die BW2-Vollfreigabe ist sofort beendet; die 60-Minuten-Frist gilt hier nicht.");
        response.Kind = "LICENSE_DEACTIVATED";
        return response;
    }

    /// <summary>
    /// Used after the server reports a verified deactivation. The lease is revoked rather than
    /// merely disconnected, and the session key, held locks and authorization id are discarded. The
    /// inherited license is cleared after the gate is released.
    /// </summary>
    private static void ApplyVerifiedServerDeactivation(string message) {
        lock (gate) {
            clientLease.Revoke();
            activeRole = W6100NetworkRole.Unavailable;
            sessionId = "";
            clientSessionKey = null;
            clientHeldLockRevisions.Clear();
            clientNetworkAuthorizationId = "";
            statusMessage = message;
        }
        W6320Activation.ClearInheritedAuthorization();
    }

    /// <summary>
    /// Affects client editions only. The lease is marked disconnected rather than revoked, so the
    /// status text depends on whether a revocation happened earlier. The expiry check then runs
    /// outside the gate.
    /// </summary>
    private static void MarkClientTransportLost() {
        lock (gate) {
            if (!W1703EditionConfig.RequiresClientRole) return;
            clientLease.MarkDisconnected();
            activeRole = W6100NetworkRole.Unavailable;
            sessionId = "";
            clientSessionKey = null;
            clientHeldLockRevisions.Clear();
            statusMessage = clientLease.Revoked ? "BW1-Lizenz deaktiviert – BW2-Freigabe gesperrt." : "VERBINDUNG ZU BW1 VERLOREN – Eingaben pausiert; automatische Wiederverbindung läuft.";
        }
        ExpireClientAuthorizationIfNecessary();
    }

    /// <summary>
    /// Clears the inherited authorization once the lease no longer provides one. The authorization
    /// id is reset only when the role is no longer Client.
    /// </summary>
    private static void ExpireClientAuthorizationIfNecessary() {
        if (!W1703EditionConfig.RequiresClientRole) return;
        bool expired;
        lock (gate) {
            expired = !clientLease.AuthorizationAvailable;
            if (expired && activeRole != W6100NetworkRole.Client) {
                clientNetworkAuthorizationId = "";
                if (clientLease.Revoked) statusMessage = "BW1-Lizenz deaktiviert – BW2-Freigabe gesperrt.";
            }
        }
        if (expired) W6320Activation.ClearInheritedAuthorization();
    }

    /// <summary>
    /// Checks run in this order: the edition must allow the server role, the license must not be
    /// deactivated, and license integrity must hold. A full version then needs both a license id
    /// and signed source text. Otherwise only a time-limited base edition with a known data file
    /// may serve as a demo, until its expiry.
    /// </summary>
    private static bool TryGetW1NetworkAuthorization(out string authorizationId, out DateTime demoExpiresUtc, out string error) {
        authorizationId = "";
        demoExpiresUtc = DateTime.MinValue;
        error = "";
        if (!W1703EditionConfig.RequiresServerRole) {
            error = "BW2 kann keine BW1-Serverrolle übernehmen.";
            return false;
        }
        if (W1101LicenseMove.IsDeactivated) {
            error = "Die BW1-Lizenz wurde deaktiviert. BW2-Freigaben bleiben gesperrt.";
            return false;
        }
        if (W6320ProLicense.HasIntegrityFailure) {
            error = W6320ProLicense.IntegrityFailureMessage;
            return false;
        }
        if (W6320Activation.IsFullVersion) {
            authorizationId = W6320Activation.EffectiveLicenseId;
            if (!string.IsNullOrWhiteSpace(authorizationId) && !string.IsNullOrWhiteSpace(W6320Activation.SignedSourceTextForNetwork)) return true;
            error = "Die signierte BW1-Freischaltung ist unvollständig.";
            return false;
        }
        if (!W1703EditionConfig.BaseTimeLimited || string.IsNullOrWhiteSpace(dataFile)) {
            error = "BW1 besitzt keine gültige Netzwerkfreigabe.";
            return false;
        }
        // The demo license state is read from a file in the same folder as the competition data
        // file.
        W1703LicenseStatus status = W1703LicenseManager.Evaluate(Path.Combine(Path.GetDirectoryName(dataFile), "lizenz-w1703.dat"));
        if (status.IsExpired) {
            error = "Die 45-Tage-Demo von BW1 ist abgelaufen.";
            return false;
        }
        authorizationId = DemoNetworkAuthorizationId;
        demoExpiresUtc = status.ExpiresUtc;
        return true;
    }

    /// <summary>
    /// Callers hold gate, as the suffix indicates. The argument must equal activeServerLicenseId. A
    /// demo id stays valid only while no full version exists and activeDemoExpiresUtc is in the
    /// future. A full id must still match the effective license and still have signed source text.
    /// </summary>
    private static bool IsActiveServerAuthorizationValidLocked(string authorizationId) {
        if (serverAuthorizationRevoked || W1101LicenseMove.IsDeactivated || W6320ProLicense.HasIntegrityFailure || string.IsNullOrWhiteSpace(authorizationId) || !string.Equals(authorizationId, activeServerLicenseId, StringComparison.Ordinal)) return false;
        if (string.Equals(authorizationId, DemoNetworkAuthorizationId, StringComparison.Ordinal)) {
            return W1703EditionConfig.BaseTimeLimited && !W6320Activation.IsFullVersion && activeDemoExpiresUtc > DateTime.UtcNow;
        }
        return W6320Activation.IsFullVersion && string.Equals(authorizationId, W6320Activation.EffectiveLicenseId, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(W6320Activation.SignedSourceTextForNetwork);
    }

    /// <summary>
    /// Builds five newline-separated lines: the format tag, the Base64 session key, the Base64
    /// UTF-8 signed source (empty for a demo), the demo expiry ticks (0 for a full license) and the
    /// licensed client count. It throws when a full license has no signed source.
    /// </summary>
    private static string CreateW1NetworkGrant(byte[] sessionKey) {
        bool demo = string.Equals(activeServerLicenseId, DemoNetworkAuthorizationId, StringComparison.Ordinal);
        string signedSource = demo ? "" : W6320Activation.SignedSourceTextForNetwork;
        if (!demo && string.IsNullOrWhiteSpace(signedSource)) throw new InvalidDataException("Die BW1-Freigabe fehlt.");
        return NetworkGrantFormat + "\n"
            + Convert.ToBase64String(sessionKey) + "\n"
            + Convert.ToBase64String(Encoding.UTF8.GetBytes(signedSource)) + "\n"
            + (demo ? activeDemoExpiresUtc.Ticks : 0L).ToString(CultureInfo.InvariantCulture) + "\n"
            + LicensedMaximumClients.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses a grant in the layout that CreateW1NetworkGrant writes. For example, a demo grant
    /// offering 3 workstations, or an expiry more than 45 days ahead, is rejected. Full grants must
    /// carry ticks of 0 and verified signed source that matches the license id and workstation
    /// count. The license id is stored only after every check passes.
    /// </summary>
    private static byte[] AcceptW1NetworkGrant(W6100WireMessage response) {
        string[] parts = (response.Payload ?? "").Split(new char[] { '\n' });
        if (parts.Length != 5 || parts[0] != NetworkGrantFormat) throw new InvalidDataException("Die verifizierte BW1-Freigabe hat ein unbekanntes Format.");
        byte[] sessionKey = Convert.FromBase64String(parts[1]);
        if (sessionKey.Length != 32) throw new InvalidDataException("Der BW1-Sitzungsschlüssel ist ungültig.");
        int workstations;
        long demoExpiryTicks;
        // NumberStyles.None rejects signs, spaces and separators, so "-1" or " 2" fail to parse.
        // The workstation count must fall between 1 and 10.
        if (!int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out workstations) || workstations < 1 || workstations > 10
            || !long.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out demoExpiryTicks)) {
            throw new InvalidDataException("Die BW1-Arbeitsplatzfreigabe ist ungültig.");
        }
        // The decoder built with throwOnInvalidBytes set to true throws on malformed UTF-8 instead
        // of substituting characters.
        string signedSource = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(parts[2]));
        if (string.Equals(response.LicenseId, DemoNetworkAuthorizationId, StringComparison.Ordinal)) {
            bool demoValid = W1703EditionConfig.BaseTimeLimited && signedSource.Length == 0
                && demoExpiryTicks > DateTime.UtcNow.Ticks
                && demoExpiryTicks <= DateTime.UtcNow.AddDays(45d).Ticks
                && workstations <= 2;
            if (!demoValid) throw new InvalidDataException("Die 45-Tage-Freigabe von BW1 ist abgelaufen oder ungültig.");
            W6320Activation.ClearInheritedAuthorization();
        } else {
            string error;
            if (demoExpiryTicks != 0L || !W6320Activation.ApplyInheritedFromW1(signedSource, response.InstallationId, out error)) {
                throw new InvalidDataException("Die BWLIZ von BW1 konnte nicht verifiziert werden.");
            }
            if (!string.Equals(response.LicenseId, W6320Activation.EffectiveLicenseId, StringComparison.Ordinal) || W6320Activation.EffectiveAdditionalWorkstations != workstations) {
                // Clears the inherited license again, because ApplyInheritedFromW1 has already
                // applied it even though it does not match this grant.
                W6320Activation.ClearInheritedAuthorization();
                throw new InvalidDataException("Die Netzfreigabe stimmt nicht mit der signierten BWLIZ überein.");
            }
        }
        lock (gate) {
            clientNetworkAuthorizationId = response.LicenseId;
        }
        return sessionKey;
    }

    internal static string ProductVersion {
        get { return "BW-A02000"; }
    }
    internal static int LicensedMaximumClients {
        // Clamps the licensed count to the range 0 to 10. For example, 12 becomes 10 and -1
        // becomes 0.
        get { return Math.Max(0, Math.Min(10, W6320ProLicense.AdditionalWorkstations)); }
    }
    internal static W6100NetworkRole ActiveRole {
        get {
            lock (gate) {
                return activeRole;
            }
        }
    }
    internal static W6100NetworkRole ConfiguredRole {
        get {
            lock (gate) {
                return configuredRole;
            }
        }
    }
    internal static bool IsClient {
        get { return ActiveRole == W6100NetworkRole.Client; }
    }
    internal static bool IsServer {
        get { return ActiveRole == W6100NetworkRole.Server; }
    }
    internal static bool ClientModeSelected {
        get { return W1703EditionConfig.RequiresClientRole; }
    }
    internal static string ComputerName {
        get { return Environment.MachineName; }
    }
    internal static long KnownGeneration {
        get {
            lock (gate) {
                return generation;
            }
        }
    }
    internal static string StatusMessage {
        get {
            lock (gate) {
                return statusMessage;
            }
        }
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this reads as a full version, or a time-limited
    /// base edition whose demo expiry is still in the future.
    /// </summary>
    internal static bool ServerFunctionActivated {
        get {
            return W1703EditionConfig.RequiresServerRole && !W1101LicenseMove.IsDeactivated
                && (W6320Activation.IsFullVersion || W1703EditionConfig.BaseTimeLimited && activeDemoExpiresUtc > DateTime.UtcNow);
        }
    }
    internal static bool HasClientPairingCode {
        get {
            lock (gate) {
                // A loaded pairing code is represented by a protocol key of exactly 32 bytes.
                return clientProtocolKey != null && clientProtocolKey.Length == 32;
            }
        }
    }
    internal static string ServerPairingCodeDisplay {
        get {
            lock (gate) {
                // Shown only while this process is actively serving. In any other role it returns
                // an empty string.
                if (!IsServer || string.IsNullOrWhiteSpace(serverPairingCode)) return "";
                return FormatPairingCode(serverPairingCode);
            }
        }
    }
    internal static int ConnectedClientCount {
        get {
            lock (gate) {
                // Expired sessions are pruned first, so the count reflects only live sessions.
                RemoveExpiredSessionsAndLocks(false);
                return sessions.Count;
            }
        }
    }

    /// <summary>
    /// Refuses in the client role, when maintenance is already running, or while a server still has
    /// logged-in sessions. It records the current generation so that CompleteExclusiveMaintenance
    /// can demand a newer one.
    /// </summary>
    internal static bool TryBeginExclusiveMaintenance(string operation, out string message) {
        lock (gate) {
            RemoveExpiredSessionsAndLocks(false);
            if (configuredRole == W6100NetworkRole.Client || activeRole == W6100NetworkRole.Client) {
                message = "Diese Wartungsfunktion ist am Ergebnis-Arbeitsplatz gesperrt und darf nur am Server oder lokalen Einzelplatz ausgefuehrt werden.";
                return false;
            }
            if (exclusiveMaintenanceActive) {
                message = "Es laeuft bereits eine exklusive BW-Datenwartung: " + exclusiveMaintenanceOperation;
                return false;
            }
            if (activeRole == W6100NetworkRole.Server && sessions.Count > 0) {
                message = "Die Datenwartung wurde nicht begonnen. Es sind noch " + sessions.Count.ToString() + " Arbeitsplaetze am Server angemeldet. Bitte dort speichern und abmelden.";
                return false;
            }
            exclusiveMaintenanceActive = true;
            // A blank operation name falls back to a default label. Other names are trimmed.
            exclusiveMaintenanceOperation = string.IsNullOrWhiteSpace(operation) ? "BW-Datenwartung" : operation.Trim();
            exclusiveMaintenanceStartGeneration = generation;
            message = "";
            return true;
        }
    }

    /// <summary>
    /// Requires active maintenance and a generation that has advanced. For example, if maintenance
    /// began at 1000 and generation is still 1000, this throws. It then clears sessions, locks,
    /// hello nonces and held lock revisions. That clearing happens before the server-data check, so
    /// if that check throws, the collections are already empty while maintenance stays marked
    /// active.
    /// </summary>
    internal static void CompleteExclusiveMaintenance(AppData authoritative) {
        if (authoritative == null) throw new ArgumentNullException("authoritative");
        lock (gate) {
            if (!exclusiveMaintenanceActive) throw new InvalidOperationException("Es ist keine exklusive BW-Datenwartung aktiv.");
            if (generation <= exclusiveMaintenanceStartGeneration) throw new InvalidOperationException("Die Wartungsdaten wurden nicht als neue autoritative Datengeneration gespeichert.");
            sessions.Clear();
            recordLocks.Clear();
            recentHelloNonces.Clear();
            clientHeldLockRevisions.Clear();
            if (activeRole == W6100NetworkRole.Server && serverData == null) throw new InvalidOperationException("Der neue autoritative Server-Datenstand fehlt nach dem Wartungs-Commit.");
            localNotifications.Add("Exklusive Datenwartung abgeschlossen: " + exclusiveMaintenanceOperation);
            exclusiveMaintenanceActive = false;
            exclusiveMaintenanceOperation = "";
            exclusiveMaintenanceStartGeneration = 0L;
            UpdateServerStatusIfActive();
        }
    }

    /// <summary>
    /// Resets the maintenance state without any checks, so calling it when nothing is active
    /// changes nothing.
    /// </summary>
    internal static void CancelExclusiveMaintenance() {
        lock (gate) {
            exclusiveMaintenanceActive = false;
            exclusiveMaintenanceOperation = "";
            exclusiveMaintenanceStartGeneration = 0L;
            UpdateServerStatusIfActive();
        }
    }

    internal static AppData CloneForTransaction(AppData value) {
        return CloneData(value);
    }

    /// <summary>
    /// Runs once: a non-empty dataFile makes later calls return. The license is initialized before
    /// the mutex is taken, and the paths are set before the settings load and the role is derived.
    /// On any failure every field goes back to an uninitialized Local state and the exception is
    /// rethrown, so a later call can try again.
    /// </summary>
    internal static void Initialize(string competitionFile, string masterFile) {
        lock (gate) {
            if (!string.IsNullOrWhiteSpace(dataFile)) return;
            string competitionPath = competitionFile ?? "";
            string masterPath = masterFile ?? "";
            string folder = Path.GetDirectoryName(competitionPath);
            // A null or bare file name yields no folder, so initialization stops before touching
            // any files.
            if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException("BW-Mehrplatz: Datenordner fehlt.");
            try {
                Directory.CreateDirectory(folder);
                W6320ProLicense.Initialize(folder);
                installationId = W6320ProLicense.InstallationId;
                AcquireNetworkStateLifetimeMutex();
                dataFile = competitionPath;
                sharedFile = masterPath;
                settingsFile = Path.Combine(folder, "netzwerk-w6100.ini");
                settingsProtectionMarkerFile = Path.Combine(folder, "netzwerk-w6100.protected");
                serverPairingFile = Path.Combine(folder, "server-paarung-w6120.dat");
                clientPairingFile = Path.Combine(folder, "arbeitsplatz-paarung-w6120.dat");
                workstationLedgerFile = Path.Combine(folder, "arbeitsplatz-kennungen-w6320.dat");
                workstationLedgerMarkerFile = Path.Combine(folder, "arbeitsplatz-kennungen-w6320.protected");
                LoadSettings();
                ApplyInstalledNetworkRole();
                LoadClientPairingCode();
                // The first maintenance tick comes after 3000 ms and then repeats every 3000 ms.
                maintenanceTimer = new Timer(MaintenanceTick, null, 3000, 3000);
            } catch {
                ReleaseNetworkStateLifetimeMutex();
                if (maintenanceTimer != null) {
                    maintenanceTimer.Dispose();
                    maintenanceTimer = null;
                }
                dataFile = "";
                sharedFile = "";
                settingsFile = "";
                settingsProtectionMarkerFile = "";
                serverPairingFile = "";
                clientPairingFile = "";
                workstationLedgerFile = "";
                workstationLedgerMarkerFile = "";
                installationId = "";
                sessionId = "";
                clientProtocolKey = null;
                clientSessionKey = null;
                knownWorkstations.Clear();
                serverPairingCreatedThisStart = false;
                legacyLedgerMigrationInProgress = false;
                workstationLedgerGeneration = 0L;
                configuredRole = W6100NetworkRole.Local;
                activeRole = W6100NetworkRole.Local;
                settingsIntegrityFailure = false;
                legacySettingsMigrationInProgress = false;
                settingsGeneration = 0L;
                statusMessage = "BW-Mehrplatz ist nicht initialisiert.";
                throw;
            }
        }
    }

    /// <summary>
    /// The role is read under gate but the enable calls run outside it, because they take their own
    /// locks. A Local role starts nothing, and the result messages are discarded.
    /// </summary>
    internal static void StartConfiguredRole() {
        W6100NetworkRole role;
        lock (gate) {
            if (settingsIntegrityFailure) return;
            role = configuredRole;
        }
        string message;
        if (role == W6100NetworkRole.Server) {
            SetServerEnabled(true, out message);
            return;
        }
        if (role == W6100NetworkRole.Client) SetClientEnabled(true, out message);
    }

    /// <summary>
    /// Has three paths: disabling, refreshing the authorization of a server that is already
    /// running, and a full start with listeners and threads.
    /// </summary>
    internal static bool SetServerEnabled(bool enabled, out string message) {
        if (enabled && W1703EditionConfig.RequiresClientRole) {
            message = "BW2 kann keine BW1-Serverrolle übernehmen.";
            return false;
        }
        // Refuses to stop while sessions exist. If saving the Local role raised an integrity
        // failure, the server is stopped and marked Unavailable. On any other failure the previous
        // roles and status are restored.
        if (!enabled) {
            lock (gate) {
                RemoveExpiredSessionsAndLocks(false);
                if (activeRole == W6100NetworkRole.Server && sessions.Count > 0) {
                    message = "SERVER DARF NICHT ABGESCHALTET WERDEN, SOLANGE ARBEITSPLÄTZE ANGEMELDET SIND.\r\n\r\nEs sind aktuell " + sessions.Count.ToString() + " Arbeitsplätze angemeldet.";
                    return false;
                }
                W6100NetworkRole previousConfiguredRole = configuredRole;
                W6100NetworkRole previousActiveRole = activeRole;
                bool previousIntegrityFailure = settingsIntegrityFailure;
                string previousStatus = statusMessage;
                shutdownInProgress = true;
                try {
                    configuredRole = W6100NetworkRole.Local;
                    settingsIntegrityFailure = false;
                    statusMessage = "Lokaler Einzelplatz";
                    SaveSettings();
                    StopServer();
                    activeRole = W6100NetworkRole.Local;
                    shutdownInProgress = false;
                } catch (Exception ex) {
                    if (settingsIntegrityFailure) {
                        StopServer();
                        configuredRole = previousConfiguredRole;
                        activeRole = W6100NetworkRole.Unavailable;
                        settingsIntegrityFailure = true;
                        statusMessage = "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe";
                    } else {
                        configuredRole = previousConfiguredRole;
                        activeRole = previousActiveRole;
                        settingsIntegrityFailure = previousIntegrityFailure;
                        statusMessage = previousStatus;
                    }
                    shutdownInProgress = false;
                    message = "Der Serverbetrieb konnte nicht sicher beendet werden: " + ex.Message;
                    return false;
                }
            }
            message = "Serverbetrieb beendet.";
            return true;
        }
        try {
            // The license is refreshed before authorization is checked. On failure, a configured
            // server is marked Unavailable with the error text.
            W6320ProLicense.Refresh();
        } catch (Exception ex) {
            message = W6320LicenseText.T("Die BW-Lizenz konnte nicht sicher geprüft werden: ") + ex.Message;
            lock (gate) {
                if (configuredRole == W6100NetworkRole.Server) {
                    activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = message;
                }
            }
            return false;
        }
        string authorizationId;
        DateTime demoExpiresUtc;
        if (!TryGetW1NetworkAuthorization(out authorizationId, out demoExpiresUtc, out message)) {
            lock (gate) {
                if (configuredRole == W6100NetworkRole.Server) {
                    activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = message;
                }
            }
            return false;
        }
        lock (gate) {
            // A running server only takes the new license id and expiry and saves them, without
            // restarting its listeners.
            if (activeRole == W6100NetworkRole.Server) {
                activeServerLicenseId = authorizationId;
                activeDemoExpiresUtc = demoExpiresUtc;
                serverAuthorizationRevoked = false;
                configuredRole = W6100NetworkRole.Server;
                settingsIntegrityFailure = false;
                try {
                    SaveSettings();
                } catch (Exception ex) {
                    if (settingsIntegrityFailure) {
                        StopServer();
                        activeRole = W6100NetworkRole.Unavailable;
                        statusMessage = "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe";
                    }
                    message = "Die Serverrolle konnte nicht sicher gespeichert werden: " + ex.Message;
                    return false;
                }
                message = statusMessage;
                return true;
            }
        }
        // Drops any client connection first, so this process does not act as client and server at
        // the same time.
        DisconnectClient(true);
        try {
            lock (gate) {
                stopping = false;
                shutdownInProgress = false;
                // Each start gets a new epoch value, which both threads receive through
                // startedEpoch.
                long startedEpoch = ++serverEpoch;
                EnsureServerPairingCode();
                LoadWorkstationLedger();
                serverData = W6100DataSafety.LoadPair(dataFile, sharedFile);
                // A null result from the paired data files aborts the start, and the catch below
                // stops the listeners.
                if (serverData == null) throw new InvalidDataException("Der autoritative Server-Datenstand ist leer.");
                tcpListener = new TcpListener(IPAddress.Any, TcpPort);
                // Allows a backlog of at most 16 pending TCP connections.
                tcpListener.Start(16);
                discoveryListener = new UdpClient(DiscoveryPort);
                discoveryListener.EnableBroadcast = true;
                activeRole = W6100NetworkRole.Server;
                configuredRole = W6100NetworkRole.Server;
                activeServerLicenseId = authorizationId;
                activeDemoExpiresUtc = demoExpiresUtc;
                serverAuthorizationRevoked = false;
                settingsIntegrityFailure = false;
                // Seeded from the current UTC ticks and never below 1.
                generation = Math.Max(1L, DateTime.UtcNow.Ticks);
                statusMessage = "SERVER AKTIV · Es sind aktuell 0 Arbeitsplätze angemeldet";
                SaveSettings();
                // The listeners are copied into locals so each thread keeps the instance it was
                // started with, even if the fields are replaced later.
                TcpListener startedTcpListener = tcpListener;
                UdpClient startedDiscoveryListener = discoveryListener;
                Thread serverThread = new Thread(new ThreadStart(() => ServerLoop(startedTcpListener, startedEpoch)));
                serverThread.IsBackground = true;
                serverThread.Name = "W6100-TCP-Server";
                Thread discoveryThread = new Thread(new ThreadStart(() => DiscoveryLoop(startedDiscoveryListener, startedEpoch)));
                discoveryThread.IsBackground = true;
                discoveryThread.Name = "W6100-Discovery";
                serverThread.Start();
                discoveryThread.Start();
                try {
                    // A failure of browser access does not fail the server start. It is recorded
                    // only in browserStatus.
                    StartBrowserServerLocked(startedEpoch);
                } catch (Exception ex) {
                    browserStatus = "Browserzugang nicht verfügbar: " + ex.Message;
                }
                message = statusMessage;
                return true;
            }
        } catch (Exception ex) {
            // Stops whatever was started. The configured role stays Server and the active role
            // becomes Unavailable. The role is saved unless settings integrity failed, and any
            // save error is appended to the status text.
            StopServer();
            lock (gate) {
                configuredRole = W6100NetworkRole.Server;
                activeRole = W6100NetworkRole.Unavailable;
                statusMessage = settingsIntegrityFailure ? "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe" : "SERVER NICHT VERFÜGBAR: " + ex.Message;
                if (!settingsIntegrityFailure) {
                    try {
                        SaveSettings();
                    } catch (Exception saveError) {
                        statusMessage = statusMessage + " · Netzwerkrolle konnte nicht gespeichert werden: " + saveError.Message;
                    }
                }
                message = statusMessage;
            }
            return false;
        }
    }

    internal static bool SetClientEnabled(bool enabled, out string message) {
        // clientRequestGate serializes enabling and disabling of the client.
        lock (clientRequestGate) {
            return SetClientEnabledCore(enabled, out message);
        }
    }
}
}
#pragma warning restore 1591
