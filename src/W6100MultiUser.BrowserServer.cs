/*
 * Persists the network settings as a DPAPI-protected payload mirrored into four anchors: primary
 * file, backup, protection marker and an independent high-water file. Each anchor is promoted in a
 * fixed order and read back, and all four are rolled back and compared with snapshots if any step
 * fails. The file also runs an HTTPS browser endpoint. Its first start gathers loopback,
 * machine-name and private IPv4 host names, loads or creates a self-signed certificate with a
 * DPAPI-protected key, and trims the host set to the names that certificate carries. An
 * epoch-bound accept loop filters and throttles connections and hands each one to the thread pool,
 * where a strictly parsed request is dispatched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZenneRia {
internal static partial class W6100MultiUser {
    private static void SaveSettings() {
        // With no settings path configured the save is a silent no-op, so no file is touched and
        // the in-memory generation stays unchanged.
        if (string.IsNullOrWhiteSpace(settingsFile)) return;
        // Once an earlier step has latched the integrity failure, every later save throws, so the
        // damaged files stay on disk as they are instead of being replaced.
        if (settingsIntegrityFailure) throw new InvalidDataException(W6320LicenseText.T("Beschädigte Netzwerkeinstellungen dürfen nicht unbemerkt überschrieben werden."));
        string legacyBackup = settingsFile + ".bak";
        string highWater = SettingsHighWaterPath();
        // Any one of the four anchors counts as committed state; this flag is only consulted on
        // the generation-zero branch below.
        bool committedStateExists = File.Exists(settingsFile) || File.Exists(legacyBackup) || File.Exists(settingsProtectionMarkerFile) || File.Exists(highWater);
        // A positive generation means this process already holds committed state, so the files on
        // disk must still validate against exactly that generation before they may be replaced.
        if (settingsGeneration > 0) {
            if (!TryValidateCommittedSettingsState(settingsGeneration)) {
                // A mismatch latches the failure flag and forces the role to Unavailable before
                // throwing, so the caller cannot keep running on state that no longer matches the
                // disk.
                settingsIntegrityFailure = true;
                activeRole = W6100NetworkRole.Unavailable;
                throw new InvalidDataException(W6320LicenseText.T("Beschädigte Netzwerkeinstellungen dürfen nicht unbemerkt überschrieben werden."));
            }
        } else {
            // Ein bereits vorhandener Hauptanker, Legacy-Stand, Schutzvermerk oder
            // unabhängiger Höchststand beweist, dass der Anker nicht gelöscht wurde.
            if (committedStateExists && !legacySettingsMigrationInProgress) {
                settingsIntegrityFailure = true;
                activeRole = W6100NetworkRole.Unavailable;
                throw new InvalidDataException(W6320LicenseText.T("Beschädigte Netzwerkeinstellungen dürfen nicht unbemerkt überschrieben werden."));
            }
            // Wird der erste neue Anker ohne Legacy-Migration geschrieben, muss der
            // Initialisierungsanker in der Lizenz existieren.
            if (!legacySettingsMigrationInProgress && !W6320ProLicense.HasNetworkStateInitializationBarrier) {
                settingsIntegrityFailure = true;
                activeRole = W6100NetworkRole.Unavailable;
                throw new InvalidDataException("Der irreversible Initialisierungsanker der Netzwerkeinstellungen fehlt.");
            }
        }
        // checked makes a generation at long.MaxValue throw instead of wrapping negative; normally
        // generation 4 yields 5, which goes into the payload, the marker and the high-water file
        // alike.
        long next = checked(settingsGeneration + 1);
        // Line-oriented key=value text behind a version header; the values are inserted as they
        // stand.
        string payload = "BW-NETZWERK-EINSTELLUNGEN-2\n" +
            "InstallationId=" + installationId + "\n" +
            "Generation=" + next.ToString(CultureInfo.InvariantCulture) + "\n" +
            "Mode=" + configuredRole + "\n" +
            "LastServer=" + lastServerAddress + "\n" +
            "LastServerId=" + lastServerId + "\n";
        // The strict encoder throws on unpaired surrogates instead of substituting, so malformed
        // text aborts before any file is written.
        byte[] payloadBytes = new UTF8Encoding(false, true).GetBytes(payload);
        // CurrentUser scope binds the payload to this Windows account, and the same entropy must
        // be supplied when it is read back.
        byte[] protectedPayload = ProtectedData.Protect(payloadBytes, NetworkSettingsEntropy(), DataProtectionScope.CurrentUser);
        // The hash covers the protected bytes, not the plaintext, so marker and high-water entries
        // can be checked against file contents without decrypting them.
        string payloadSha256 = Sha256Hex(protectedPayload);
        byte[] marker = CreateSettingsProtectionMarkerBytes(configuredRole, next, payloadSha256);
        byte[] highWaterBytes = CreateSettingsHighWaterBytes(configuredRole, next, payloadSha256);
        // A fresh token per save keeps the temporary and rollback names of this attempt apart from
        // leftovers of earlier or parallel attempts.
        string token = Guid.NewGuid().ToString("N");
        string temporary = settingsFile + "." + token + ".tmp";
        string rollback = settingsFile + "." + token + ".rollback";
        string backupTemporary = legacyBackup + "." + token + ".tmp";
        string backupRollback = legacyBackup + "." + token + ".rollback";
        string markerTemporary = settingsProtectionMarkerFile + "." + token + ".tmp";
        string markerRollback = settingsProtectionMarkerFile + "." + token + ".rollback";
        string highWaterTemporary = Path.Combine(Path.GetDirectoryName(highWater), "hwt-" + token + ".tmp");
        string highWaterRollback = Path.Combine(Path.GetDirectoryName(highWater), "hwr-" + token + ".rbk");
        // Existence is captured before any change; PromotePreparedFile uses it to decide whether
        // an old file must be moved aside, and rollback uses it to choose between restoring and
        // deleting.
        bool hadSettings = File.Exists(settingsFile);
        bool hadBackup = File.Exists(legacyBackup);
        bool hadMarker = File.Exists(settingsProtectionMarkerFile);
        bool hadHighWater = File.Exists(highWater);
        bool promotedSettings = false, promotedBackup = false, promotedMarker = false, promotedHighWater = false;
        byte[] previousSettings = null, previousBackup = null, previousMarker = null, previousHighWater = null;
        // Full prior contents are snapshotted, capped at BrowserBodyLimit, so a rollback can later
        // be verified byte for byte; an unreadable or oversized anchor aborts before anything is
        // written.
        if ((hadSettings && !TryReadFileBytesOnce(settingsFile, BrowserBodyLimit, out previousSettings))
            || (hadBackup && !TryReadFileBytesOnce(legacyBackup, BrowserBodyLimit, out previousBackup))
            || (hadMarker && !TryReadFileBytesOnce(settingsProtectionMarkerFile, BrowserBodyLimit, out previousMarker))
            || (hadHighWater && !TryReadFileBytesOnce(highWater, BrowserBodyLimit, out previousHighWater))) {
            settingsIntegrityFailure = true;
            activeRole = W6100NetworkRole.Unavailable;
            throw new InvalidDataException(W6320LicenseText.T("Beschädigte Netzwerkeinstellungen dürfen nicht unbemerkt überschrieben werden."));
        }
        try {
            // The high-water directory is created explicitly because it is derived separately from
            // the settings file and may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(highWater));
            // All four new versions are written to temporaries first, so a failure here leaves
            // every committed file untouched and only the finally cleanup runs.
            WriteBytesDurably(temporary, protectedPayload);
            WriteBytesDurably(backupTemporary, protectedPayload);
            WriteBytesDurably(markerTemporary, marker);
            WriteBytesDurably(highWaterTemporary, highWaterBytes);
            // Reihenfolge: Primärpfad, Backup, technischer Schutzvermerk, dann unabhängiger Höchststand.
            PromotePreparedFile(temporary, settingsFile, rollback, hadSettings);
            promotedSettings = true;
            // After each promotion the file is read back and its role, generation and hash
            // compared, so a wrong write stops the sequence before the next anchor is moved.
            W6100NetworkRole r0; string g0, h0;
            if (!SettingsFileMatchesAnchor(settingsFile, configuredRole, next, payloadSha256, out r0, out g0, out h0)) throw new InvalidDataException("Die Rückleseprüfung der Netzwerkeinstellungen ist fehlgeschlagen.");
            PromotePreparedFile(backupTemporary, legacyBackup, backupRollback, hadBackup);
            promotedBackup = true;
            if (!SettingsFileMatchesAnchor(legacyBackup, configuredRole, next, payloadSha256, out r0, out g0, out h0)) throw new InvalidDataException("Die Rückleseprüfung der gespiegelten Netzwerkeinstellungen ist fehlgeschlagen.");
            PromotePreparedFile(markerTemporary, settingsProtectionMarkerFile, markerRollback, hadMarker);
            promotedMarker = true;
            long mg; string mh; bool mfail;
            // The marker read-back also rejects the case where the reader itself reports a
            // failure, even if the parsed values happen to match.
            if (!TryReadSettingsProtectionMarker(out r0, out mg, out mh, out mfail) || mfail || r0 != configuredRole || mg != next || !string.Equals(mh, payloadSha256, StringComparison.Ordinal)) throw new InvalidDataException("Die Rückleseprüfung des Schutzvermerks der Netzwerkeinstellungen ist fehlgeschlagen.");
            PromotePreparedFile(highWaterTemporary, highWater, highWaterRollback, hadHighWater);
            promotedHighWater = true;
            // The last check reruns the full committed-state validation for the new generation,
            // proving all four anchors agree with each other and not just one by one.
            if (!TryReadSettingsHighWater(highWater, out r0, out mg, out mh) || r0 != configuredRole || mg != next || !string.Equals(mh, payloadSha256, StringComparison.Ordinal) || !TryValidateCommittedSettingsState(next)) throw new InvalidDataException("Die Rückleseprüfung des unabhängigen Netzwerk-Sicherheitsankers ist fehlgeschlagen.");
            // The in-memory generation advances only after every anchor validated; on any
            // exception it keeps the old value, matching the rolled-back files.
            settingsGeneration = next;
            legacySettingsMigrationInProgress = false;
            // Rollback copies are needed only until commit; deletion failures are ignored because
            // the new state is already consistent.
            try { if (File.Exists(rollback)) File.Delete(rollback); } catch { }
            try { if (File.Exists(backupRollback)) File.Delete(backupRollback); } catch { }
            try { if (File.Exists(markerRollback)) File.Delete(markerRollback); } catch { }
            try { if (File.Exists(highWaterRollback)) File.Delete(highWaterRollback); } catch { }
        } catch (Exception ex) {
            // Rollback runs in reverse promotion order, high-water first, each step in its own try
            // so one failure does not skip the rest; only the first error is kept.
            Exception rollbackEx = null;
            try { RollbackPromotedFile(highWater, highWaterRollback, hadHighWater, promotedHighWater); } catch (Exception e) { rollbackEx = e; }
            try { RollbackPromotedFile(settingsProtectionMarkerFile, markerRollback, hadMarker, promotedMarker); } catch (Exception e) { if (rollbackEx == null) rollbackEx = e; }
            try { RollbackPromotedFile(legacyBackup, backupRollback, hadBackup, promotedBackup); } catch (Exception e) { if (rollbackEx == null) rollbackEx = e; }
            try { RollbackPromotedFile(settingsFile, rollback, hadSettings, promotedSettings); } catch (Exception e) { if (rollbackEx == null) rollbackEx = e; }
            // Even when no rollback step threw, every anchor is compared with its snapshot; a
            // primary that exists again but with different bytes still counts as a failed
            // rollback.
            if (rollbackEx == null) {
                if (!PreviousFileStateMatches(settingsFile, hadSettings, previousSettings)
                    || !PreviousFileStateMatches(legacyBackup, hadBackup, previousBackup)
                    || !PreviousFileStateMatches(settingsProtectionMarkerFile, hadMarker, previousMarker)
                    || !PreviousFileStateMatches(highWater, hadHighWater, previousHighWater)) rollbackEx = new InvalidDataException("Die Rückleseprüfung des zurückgesetzten Netzwerkzustands ist fehlgeschlagen.");
            }
            // Only when the old state cannot be proven restored is the subsystem latched unusable;
            // a verified rollback rethrows the original exception with its stack and leaves the
            // settings usable.
            if (rollbackEx != null) {
                settingsIntegrityFailure = true;
                activeRole = W6100NetworkRole.Unavailable;
                throw new InvalidDataException("Die Netzwerkeinstellungen konnten weder gespeichert noch sicher zurückgesetzt werden: " + rollbackEx.Message, ex);
            }
            throw;
        } finally {
            // Temporaries are removed on every path; after a successful promotion they no longer
            // exist, so this matters when a write or promotion failed part way.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            try { if (File.Exists(backupTemporary)) File.Delete(backupTemporary); } catch { }
            try { if (File.Exists(markerTemporary)) File.Delete(markerTemporary); } catch { }
            try { if (File.Exists(highWaterTemporary)) File.Delete(highWaterTemporary); } catch { }
        }
    }
    /// <summary>
    /// The stored status text is passed through NativeBrowserText on every read, so it is kept in
    /// one form and converted only when requested.
    /// </summary>
    internal static string BrowserStatus { get { lock (gate) return NativeBrowserText(browserStatus); } }
    /// <summary>
    /// Both conditions are needed: a listener that outlived the server role reports false.
    /// </summary>
    internal static bool BrowserRunning { get { lock (gate) return browserListener != null && IsServer; } }
    internal static string BrowserCertificateFile { get { lock (gate) return browserCertificateFile; } }
    /// <summary>
    /// SHA-256 over the certificate's DER bytes, printed as uppercase hex pairs joined by colons,
    /// for example AB:0F:...; an empty string when no certificate is loaded.
    /// </summary>
    internal static string BrowserCertificateFingerprint { get { lock (gate) { if (browserCertificate == null) return ""; using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(browserCertificate.RawData)).Replace("-", ":"); } } }
    internal static string[] BrowserAddresses { get { lock (gate) return browserHosts.Where(x => x != "localhost" && x != "127.0.0.1").OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Select(x => "https://" + x + ":" + BrowserPort.ToString() + "/").ToArray(); } }
    /// <summary>
    /// Starting is idempotent: a running listener returns true with the current status, and a
    /// failed start is recorded in browserStatus so later status reads show the error.
    /// </summary>
    internal static bool TryStartBrowser(out string message) {
        lock (gate) {
            if (!IsServer) {
                message = NativeBrowserText("Zuerst BW1 als Server starten.");
                return false;
            }
            if (browserListener != null) {
                message = NativeBrowserText(browserStatus);
                return true;
            }
            try {
                // The server epoch read under the lock ties the new accept loop to this server
                // run, so it ends once that epoch is no longer active.
                StartBrowserServerLocked(serverEpoch);
                message = NativeBrowserText(browserStatus);
                return true;
            } catch (Exception err) {
                browserStatus = "Browserzugang nicht verfügbar: " + err.Message;
                message = NativeBrowserText(browserStatus);
                return false;
            }
        }
    }
    internal static void EnsureBrowserServer() { string ignored; TryStartBrowser(out ignored); }
    /// <summary>
    /// Only the public certificate is exported, never the private key; any write exception becomes
    /// a false result with a message instead of propagating.
    /// </summary>
    internal static bool ExportBrowserCertificate(string path, out string message) {
        try {
            lock (gate) {
                if (browserCertificate == null) { message = NativeBrowserText("Browser-Zertifikat ist noch nicht verfügbar."); return false; }
                if (string.IsNullOrWhiteSpace(path)) { message = NativeBrowserText("Zielpfad fehlt."); return false; }
                File.WriteAllBytes(path, browserCertificate.Export(X509ContentType.Cert));
                message = NativeBrowserText("Öffentliches Browser-Zertifikat gespeichert.");
                return true;
            }
        } catch (Exception err) { message = NativeBrowserText("Zertifikat konnte nicht gespeichert werden: " + err.Message); return false; }
    }
    private static void StartBrowserServerLocked(long epoch) {
        if (browserListener != null) return;
        // The host set is rebuilt on every start from loopback, the lowercased machine name and
        // IPv4 addresses of interfaces that are up and accepted by IsPrivateOrLocalAddress.
        browserHosts.Clear();
        browserHosts.Add("localhost");
        browserHosts.Add("127.0.0.1");
        if (!string.IsNullOrWhiteSpace(Environment.MachineName)) browserHosts.Add(Environment.MachineName.ToLowerInvariant());
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            foreach (var a in nic.GetIPProperties().UnicastAddresses) {
                if (a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && IsPrivateOrLocalAddress(a.Address)) browserHosts.Add(a.Address.ToString());
            }
        }
        // The certificate must be ready before listening, because loading it also trims
        // browserHosts to the certified names.
        EnsureBrowserCertificateLocked();
        // The listener binds all IPv4 interfaces with a backlog of 16; remote addresses are
        // filtered per connection in the accept loop.
        var listener = new TcpListener(IPAddress.Any, BrowserPort);
        listener.Start(16);
        browserListener = listener;
        // Listener and certificate are captured in locals so the accept thread keeps using the
        // instances of this start even after the fields are cleared or replaced.
        var certificate = browserCertificate;
        new Thread(() => BrowserAcceptLoop(listener, certificate, epoch)) { IsBackground = true, Name = "BW1130-HTTPS" }.Start();
        browserStatus = "HTTPS-Browserzugang aktiv · Port " + BrowserPort.ToString();
    }
    private static void StopBrowserServerLocked() {
        // Stopping the listener makes the blocking AcceptTcpClient throw, which the accept loop
        // treats as its end.
        try { if (browserListener != null) browserListener.Stop(); } catch { }
        browserListener = null;
        browserSessions.Clear();
        browserStatus = "Browserzugang beendet.";
    }
    private static void EnsureBrowserCertificateLocked() {
        // Key file and exported public certificate are placed next to the data file, so a missing
        // data path makes the browser endpoint impossible to start.
        if (string.IsNullOrWhiteSpace(dataFile)) throw new InvalidOperationException("MILELOR-Datenordner fehlt.");
        string dir = Path.GetDirectoryName(dataFile);
        string keyFile = Path.Combine(dir, "bw-browser-key.dat");
        browserCertificateFile = Path.Combine(dir, "MILELOR-Browser-Zertifikat.cer");
        // The entropy is derived from ProtocolContext, so a different context makes the stored key
        // undecryptable and Unprotect throws.
        var entropy = Encoding.UTF8.GetBytes(ProtocolContext + "|HTTPS-1");
        if (File.Exists(keyFile)) {
            var protectedKey = File.ReadAllBytes(keyFile);
            // The size cap is enforced before decryption.
            if (protectedKey.Length > 32768) throw new InvalidDataException("Browser-Zertifikatsdatei ist ungültig.");
            var raw = ProtectedData.Unprotect(protectedKey, entropy, DataProtectionScope.CurrentUser);
            try {
                // UserKeySet keeps the private key out of the machine's key store, and the
                // decrypted PFX is wiped afterwards.
                browserCertificate = new X509Certificate2(raw, "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.UserKeySet);
                // An expired or keyless certificate throws instead of being regenerated; the
                // existing key file is left in place, so every start fails the same way.
                if (!browserCertificate.HasPrivateKey || browserCertificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow) throw new InvalidDataException("Browser-Zertifikat ist abgelaufen oder unvollständig.");
            } finally { Array.Clear(raw, 0, raw.Length); }
        } else {
            // A new certificate uses a 2048-bit RSA key and SHA-256, is marked as an end entity
            // limited to server authentication, and is valid from one day back for five years.
            using (var rsa = RSA.Create()) {
                rsa.KeySize = 2048;
                var request = new CertificateRequest("CN=MILELOR-Browser-" + Environment.MachineName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                var usages = new OidCollection(); usages.Add(new Oid("1.3.6.1.5.5.7.3.1")); // serverAuth
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(usages, true));
                var san = new SubjectAlternativeNameBuilder();
                // IP literals become iPAddress entries and every other host becomes a dNSName
                // entry, covering exactly the hosts collected for this start.
                foreach (string host in browserHosts) { IPAddress ip; if (IPAddress.TryParse(host, out ip)) san.AddIpAddress(ip); else san.AddDnsName(host); }
                request.CertificateExtensions.Add(san.Build());
                using (var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5))) {
                    var raw = cert.Export(X509ContentType.Pfx, "");
                    try {
                        var protectedKey = ProtectedData.Protect(raw, entropy, DataProtectionScope.CurrentUser);
                        // The protected key is written under a temporary name and then moved, so
                        // the key file only appears once it is complete.
                        string tempKey = keyFile + ".new"; File.WriteAllBytes(tempKey, protectedKey); File.Move(tempKey, keyFile);
                        browserCertificate = new X509Certificate2(raw, "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.UserKeySet);
                    } finally { Array.Clear(raw, 0, raw.Length); }
                }
            }
        }
        // The public certificate file is rewritten on every load, so the exported copy always
        // matches the loaded certificate.
        File.WriteAllBytes(browserCertificateFile, browserCertificate.Export(X509ContentType.Cert));
        var ext = browserCertificate.Extensions.Cast<X509Extension>().FirstOrDefault(x => x.Oid.Value == "2.5.29.17");
        if (ext == null) throw new InvalidDataException("Browser-Zertifikat besitzt keine Serveradressen.");
        var certifiedHosts = ReadBrowserCertificateNames(ext.RawData);
        // Invalidate a short-lived pre-certificate candidate view. Browser request routing must
        // never accept a hostname/address merely because this machine could have certified it.
        browserHosts.RemoveWhere(x => !certifiedHosts.Contains(x));
        if (browserHosts.Count < 1) throw new InvalidDataException("Browser-Zertifikat passt nicht zum Rechnernamen.");
    }
    /// <summary>
    /// Walks the subjectAltName SEQUENCE (0x30) entry by entry, keeping dNSName [2] (0x82) as ASCII
    /// and iPAddress [7] (0x87) only when four bytes long; 30 11 82 09 localhost 87 04 7F 00 00 01
    /// yields localhost and 127.0.0.1.
    /// </summary>
    private static HashSet<string> ReadBrowserCertificateNames(byte[] raw) {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int offset = 0;
        if (raw == null || raw.Length < 2 || raw[offset++] != 0x30) return result;
        int outerLength = BrowserDerLength(raw, ref offset);
        int end = offset + outerLength;
        if (end > raw.Length) return result;
        while (offset < end) {
            int tag = raw[offset++]; int length = BrowserDerLength(raw, ref offset);
            // A negative or overrunning length stops parsing and returns the names collected so
            // far, while malformed length bytes throw from BrowserDerLength.
            if (length < 0 || offset + length > end) return result;
            if (tag == 0x82) result.Add(Encoding.ASCII.GetString(raw, offset, length));
            if (tag == 0x87 && length == 4) result.Add(new IPAddress(raw.Skip(offset).Take(length).ToArray()).ToString());
            offset += length;
        }
        return result;
    }
    /// <summary>
    /// Short form: a first byte below 0x80 is the length itself. Long form: 0x81 to 0x83 is
    /// followed by one to three big-endian bytes, e.g. 82 01 2C gives 300. Indefinite 0x80 and
    /// longer forms throw, and three bytes keep the value within int.
    /// </summary>
    private static int BrowserDerLength(byte[] raw, ref int offset) {
        if (offset >= raw.Length) throw new InvalidDataException("Ungültiges Zertifikat.");
        int first = raw[offset++]; if (first < 0x80) return first;
        int count = first & 0x7F;
        if (count < 1 || count > 3 || offset + count > raw.Length) throw new InvalidDataException("Ungültiges Zertifikat.");
        int value = 0; for (int i = 0; i < count; i++) value = (value << 8) | raw[offset++];
        return value;
    }
    /// <summary>
    /// The epoch is only checked between accepts; stopping the listener is what interrupts a
    /// pending AcceptTcpClient and ends the loop.
    /// </summary>
    private static void BrowserAcceptLoop(TcpListener listener, X509Certificate2 certificate, long epoch) {
        while (IsServerEpochActive(epoch)) {
            TcpClient client;
            try {
                client = listener.AcceptTcpClient();
            } catch { break; }
            var address = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
            // The cast is valid because a TcpListener on IPAddress.Any yields IP endpoints;
            // non-private peers are closed without a reply.
            if (!IsPrivateOrLocalAddress(address)) { client.Close(); continue; }
            string remote = address.ToString();
            // A per-address slot is taken first, then a global slot via a non-blocking Wait(0);
            // every rejection releases exactly what was taken so far.
            if (!TryEnterConnection(remote)) { client.Close(); continue; }
            if (!browserConnections.Wait(0)) { ExitConnection(remote); client.Close(); continue; }
            TcpClient accepted = client;
            // If queueing fails the work item never runs, so its cleanup is repeated inline to
            // avoid leaking both slots.
            if (!ThreadPool.QueueUserWorkItem(_ => {
                try { HandleBrowserConnection(accepted, remote, certificate, epoch); }
                finally { accepted.Close(); ExitConnection(remote); browserConnections.Release(); }
            })) { accepted.Close(); ExitConnection(remote); browserConnections.Release(); }
        }
    }
    private static void HandleBrowserConnection(TcpClient client, string remote, X509Certificate2 certificate, long epoch) {
        // Besides per-operation timeouts, the 15-second timer closes the socket regardless of
        // progress, bounding the total lifetime of one connection.
        client.ReceiveTimeout = InitialReceiveTimeoutMilliseconds; client.SendTimeout = InitialReceiveTimeoutMilliseconds;
        // Reset before each request so replies to requests without a language header use German.
        browserLanguage = "de";
        try {
            using (new System.Threading.Timer(_ => { try { client.Close(); } catch { } }, null, 15000, Timeout.Infinite))
            using (var ssl = new SslStream(client.GetStream(), false)) {
                ssl.ReadTimeout = InitialReceiveTimeoutMilliseconds; ssl.WriteTimeout = InitialReceiveTimeoutMilliseconds;
                // TLS 1.2 only, with no client certificate and no revocation check; handshake or
                // write errors fall through to the outer catch and close silently.
                ssl.AuthenticateAsServer(certificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
                BrowserReply reply;
                try {
                    var request = ReadBrowserRequest(ssl, remote);
                    string lang; browserLanguage = request.Headers.TryGetValue("X-W-Language", out lang) ? lang : "de";
                    // The epoch is rechecked after reading, because the server may have stopped
                    // while the request was arriving; that case answers 503.
                    if (!IsServerEpochActive(epoch)) reply = BrowserJson(503, false, "BW1 ist nicht mehr aktiv.");
                    else reply = DispatchBrowser(request, epoch);
                } catch (Exception err) { reply = BrowserJson(400, false, "Anfrage konnte nicht verarbeitet werden: " + err.Message); }
                WriteBrowserReply(ssl, reply);
            }
        } catch { }
    }
    /// <summary>
    /// The head is read byte by byte so no body bytes are consumed before Content-Length is known;
    /// reading stops at the first CRLFCRLF.
    /// </summary>
    private static BrowserRequest ReadBrowserRequest(Stream stream, string remote) {
        byte[] buffer = new byte[16384]; int count = 0;
        for (;;) {
            int b = stream.ReadByte(); if (b < 0) throw new EndOfStreamException();
            buffer[count++] = (byte)b;
            // The size check runs before the terminator check, so at most 16383 bytes of head are
            // accepted.
            if (count >= buffer.Length) throw new InvalidDataException("HTTP-Kopf ist zu groß.");
            if (count >= 4 && buffer[count - 4] == 13 && buffer[count - 3] == 10 && buffer[count - 2] == 13 && buffer[count - 1] == 10) break;
        }
        string text = Encoding.ASCII.GetString(buffer, 0, count);
        string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
        string[] start = lines[0].Split(' ');
        // Exactly three space-separated parts, HTTP/1.1 only, and an origin-form target of at most
        // 2048 characters starting with one slash; GET //x HTTP/1.1 is rejected.
        if (start.Length != 3 || start[2] != "HTTP/1.1" || start[1].Length > 2048 || !start[1].StartsWith("/", StringComparison.Ordinal) || start[1].StartsWith("//", StringComparison.Ordinal)) throw new InvalidDataException("Ungültige HTTP-Anfrage.");
        var request = new BrowserRequest { Method = start[0], Target = start[1], Remote = remote, Body = "" };
        foreach (string line in lines.Skip(1)) {
            if (line.Length == 0) break;
            int split = line.IndexOf(':');
            // Folded continuation lines, empty names and names with characters other than letters,
            // digits and hyphens are rejected; a repeated name fails instead of overwriting.
            if (split <= 0 || char.IsWhiteSpace(line[0])) throw new InvalidDataException("Ungültige HTTP-Kopfzeile.");
            string key = line.Substring(0, split);
            if (key.Any(c => !char.IsLetterOrDigit(c) && c != '-')) throw new InvalidDataException("Ungültige HTTP-Kopfzeile.");
            if (request.Headers.ContainsKey(key)) throw new InvalidDataException("Doppelte HTTP-Kopfzeile.");
            request.Headers[key] = line.Substring(split + 1).Trim();
        }
        string lang; browserLanguage = request.Headers.TryGetValue("X-W-Language", out lang) ? lang : "de";
        // Bodies are framed only by Content-Length, so any Transfer-Encoding header rejects the
        // request.
        if (request.Headers.ContainsKey("Transfer-Encoding")) throw new InvalidDataException("Übertragungscodierung wird nicht unterstützt.");
        int length = 0; string contentLength;
        if (request.Headers.TryGetValue("Content-Length", out contentLength)) {
            // NumberStyles.None accepts digits only, so a sign or embedded whitespace fails;
            // values above BrowserBodyLimit are rejected before any body is read.
            if (!int.TryParse(contentLength, NumberStyles.None, CultureInfo.InvariantCulture, out length) || length < 0 || length > BrowserBodyLimit) throw new InvalidDataException("Anfrageinhalt ist zu groß oder ungültig.");
        }
        // POST needs an explicit Content-Length, even if zero, while other methods must declare no
        // body.
        if (request.Method == "POST" && !request.Headers.ContainsKey("Content-Length")) throw new InvalidDataException("Inhaltslänge fehlt.");
        if (request.Method != "POST" && length != 0) throw new InvalidDataException("Unerwarteter Anfrageinhalt.");
        // Exactly the declared number of bytes is read, and invalid UTF-8 throws, which the caller
        // turns into a 400 reply.
        if (length > 0) request.Body = new UTF8Encoding(false, true).GetString(ReadExactly(stream, length));
        return request;
    }
}
}
