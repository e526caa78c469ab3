/*
 * Implements the wire protocol for multi-user networking. It limits hello attempts per address,
 * builds and stamps request and response messages, and frames them as length-prefixed XML
 * protected by an HMAC-SHA256 signature and AES-CBC payload encryption. Both protections take
 * their keys from a 32-byte protocol key that PBKDF2 derives from a pairing code stored per
 * Windows user under DPAPI. WriteWire encrypts, then signs, then serializes, because the signature
 * covers the hash of the encrypted payload. A reader must therefore call ReadWire, then Verify,
 * then UnprotectPayload. The server's list of known workstations is only trusted after its marker,
 * an independent high-water anchor and the server pairing hash all agree.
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
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ZenneRia
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// Uses a fixed one-minute window per address. With a maximum of M, calls 1 to M in a
        /// window return true and later calls return false until the window is at least a minute
        /// old and resets. Every call counts and refreshes LastSeenUtc, whether it is allowed or
        /// not, and a blank address is always refused.
        /// </summary>
        static bool AllowHelloAttempt(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return false;
            // admissionGate guards ipAdmissions, so pruning, lookup and counting are not
            // interleaved with other callers.
            lock (admissionGate)
            {
                var now = DateTime.UtcNow;
                // Pruning on every attempt keeps the dictionary limited to addresses seen recently
                // or still connected.
                CleanupIpAdmissions(now);
                W6100IpAdmissionInfo info;
                if (!ipAdmissions.TryGetValue(address, out info))
                {
                    info = new W6100IpAdmissionInfo { HelloWindowUtc = now };
                    ipAdmissions.Add(address, info);
                }
                // An entry whose window was never set holds DateTime's default of MinValue and
                // starts a fresh window here. A call exactly one minute after the window start
                // also resets it, because the test is >=.
                if (info.HelloWindowUtc == DateTime.MinValue || now - info.HelloWindowUtc >= TimeSpan.FromMinutes(1))
                {
                    info.HelloWindowUtc = now;
                    info.HelloAttempts = 0;
                }
                // The count rises before the comparison, so rejected calls are counted too. The
                // window start does not move while attempts continue, so a burst is refused only
                // until that minute ends.
                info.HelloAttempts++;
                info.LastSeenUtc = now;
                return info.HelloAttempts <= MaximumHelloAttemptsPerMinute;
            }
        }

        static void CleanupIpAdmissions(DateTime now)
        {
            // Only entries with no active connections that have been unseen for more than three
            // minutes are removed. ToList collects the keys first because a Dictionary cannot be
            // modified while it is being enumerated.
            foreach (var staleAddress in ipAdmissions.Where(x => x.Value.ActiveConnections <= 0 && now - x.Value.LastSeenUtc > TimeSpan.FromMinutes(3)).Select(x => x.Key).ToList())
                ipAdmissions.Remove(staleAddress);
        }
        /// <summary>
        /// Fills the identity fields with a fresh nonce and the current UTC ticks. LicenseId is the
        /// client authorization id on editions that require the client role, and the pro license id
        /// otherwise.
        /// </summary>
        static W6100WireMessage NewMessage(string kind)
        {
            return new W6100WireMessage
            {
                Kind = kind,
                Protocol = ProtocolVersion,
                ProductVersion = ProductVersion,
                InstallationId = installationId,
                LicenseId = W1703EditionConfig.RequiresClientRole ? clientNetworkAuthorizationId : W6320ProLicense.LicenseId,
                ComputerName = ComputerName,
                Nonce = NewNonce(),
                TimestampUtcTicks = DateTime.UtcNow.Ticks
            };
        }
        /// <summary>
        /// A null text becomes empty, and the current generation is attached so the receiver sees
        /// the server's data state.
        /// </summary>
        static W6100WireMessage NewResponse(bool success, string text)
        {
            W6100WireMessage response = NewMessage("RESPONSE");
            response.Success = success;
            response.Message = text ?? "";
            response.Generation = generation;
            return response;
        }

        /// <summary>
        /// Re-stamps a response just before it is sent. Every field set here is part of
        /// SignatureBody, so this must run before WriteWire signs the message. CorrelationId echoes
        /// the request nonce so the client can match the reply to its request.
        /// </summary>
        static void PrepareResponse(W6100WireMessage request, W6100WireMessage response)
        {
            if (response == null) throw new ArgumentNullException("response");
            response.Protocol = ProtocolVersion;
            response.ProductVersion = ProductVersion;
            response.ComputerName = ComputerName;
            response.CorrelationId = request == null ? "" : (request.Nonce ?? "");
            response.Nonce = NewNonce();
            response.TimestampUtcTicks = DateTime.UtcNow.Ticks;
            lock (gate)
            {
                // Runs under gate because GetServerProtocolKey may load or create the pairing code
                // and write the shared server key fields.
                response.ServerId = ComputeServerId(GetServerProtocolKey());
                // A session id already set on the response is kept; otherwise the request's
                // session id is echoed back, with null becoming empty.
                if (String.IsNullOrWhiteSpace(response.SessionId) && request != null) response.SessionId = request.SessionId ?? "";
            }
        }
        /// <summary>
        /// Returns an empty key when either id is blank. For example, "C1 " and "P7" give
        /// "PARTICIPANT:C1:P7".
        /// </summary>
        static string ParticipantLockKey(string competitionId, string participantId)
        {
            if (string.IsNullOrWhiteSpace(competitionId) || string.IsNullOrWhiteSpace(participantId)) return "";
            return "PARTICIPANT:" + competitionId.Trim() + ":" + participantId.Trim();
        }

        static string CleanComputerName(string value)
        {
            // Keeps letters, digits, '-' and '_' and at most the first 64 of them. For example,
            // "PC 01.local" becomes "PC01local". char.IsLetterOrDigit also accepts non-ASCII
            // letters, and a name left empty gets the fixed placeholder.
            string cleaned = new string((value ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').Take(64).ToArray());
            return string.IsNullOrWhiteSpace(cleaned) ? "Unbekannter-Arbeitsplatz" : cleaned;
        }

        /// <summary>
        /// The size check runs after the whole value has been serialized, so oversized data throws
        /// instead of being cut off. The Base64 result is about 4/3 of the byte limit.
        /// </summary>
        static string SerializeData(AppData value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                dataSerializer.Serialize(stream, value);
                if (stream.Length > MaximumDataBytes) throw new InvalidDataException("MILELOR-Datenbestand ist größer als 8 MiB.");
                return Convert.ToBase64String(stream.ToArray());
            }
        }
        static AppData DeserializeData(string value)
        {
            // A null value becomes empty and then fails the zero-length check. Text that is not
            // valid Base64 makes Convert throw before that check is reached.
            byte[] bytes = Convert.FromBase64String(value ?? "");
            if (bytes.Length == 0 || bytes.Length > MaximumDataBytes) throw new InvalidDataException("MILELOR-Datenbestand ist ungültig oder größer als 8 MiB.");
            using (MemoryStream stream = new MemoryStream(bytes, false))
                return (AppData)dataSerializer.Deserialize(stream);
        }

        /// <summary>
        /// Changes value in place: on return, Payload holds the Base64 ciphertext and
        /// PayloadProtected is true. Sign must follow ProtectPayload, because SignatureBody hashes
        /// the payload in the form that is actually sent.
        /// </summary>
        static void WriteWire(Stream stream, W6100WireMessage value, byte[] key)
        {
            ProtectPayload(value, key);
            Sign(value, key);
            byte[] xml;
            using (MemoryStream memory = new MemoryStream()) { wireSerializer.Serialize(memory, value); xml = memory.ToArray(); }
            // The size limit depends on Kind, so "RESPONSE" messages may be larger than requests.
            // An empty or oversized document throws before anything is written to the stream.
            int maximum = String.Equals(value.Kind, "RESPONSE", StringComparison.Ordinal) ? MaximumResponseMessageBytes : MaximumRequestMessageBytes;
            if (xml.Length == 0 || xml.Length > maximum) throw new InvalidDataException("Ungültige Nachrichtengröße.");
            // The prefix is the length as 4 big-endian bytes. For example, 300 bytes of XML are
            // prefixed with 00 00 01 2C.
            byte[] prefix = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(xml.Length));
            stream.Write(prefix, 0, prefix.Length);
            stream.Write(xml, 0, xml.Length);
            // Flushing pushes the whole frame out of buffering streams such as SslStream before
            // the caller waits for a reply.
            stream.Flush();
        }

        /// <summary>
        /// Only reads and parses a frame; the caller must still call Verify and then
        /// UnprotectPayload.
        /// </summary>
        static W6100WireMessage ReadWire(Stream stream, int maximumBytes)
        {
            byte[] prefix = ReadExactly(stream, 4);
            int length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(prefix, 0));
            // The length is checked before ReadExactly allocates, so a bad prefix cannot make it
            // allocate more than maximumBytes. A negative or zero length is also rejected here.
            if (length <= 0 || length > maximumBytes) throw new InvalidDataException("Ungültige Nachrichtengröße.");
            byte[] xml = ReadExactly(stream, length);
            using (MemoryStream memory = new MemoryStream(xml, false)) return (W6100WireMessage)wireSerializer.Deserialize(memory);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so the loop keeps reading until count
        /// bytes arrive. A return of zero means the peer closed the connection mid-frame.
        /// </summary>
        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0) throw new EndOfStreamException("MILELOR-Verbindung wurde unerwartet beendet.");
                offset += read;
            }
            return buffer;
        }

        static void Sign(W6100WireMessage message, byte[] key)
        {
            if (message == null) return;
            message.Signature = SignText(SignatureBody(message), key);
        }

        /// <summary>
        /// Returns false for a null message or a key that is not 32 bytes, where SignText would
        /// throw. It recomputes the signature over the fields as received and compares it with
        /// ConstantEquals.
        /// </summary>
        static bool Verify(W6100WireMessage message, byte[] key)
        {
            if (message == null || key == null || key.Length != 32) return false;
            return ConstantEquals(message.Signature, SignText(SignatureBody(message), key));
        }

        /// <summary>
        /// Joins the signed fields with '|' in a fixed order that both sides must share. The
        /// payload enters only as its SHA-256 hash, and Signature itself is left out.
        /// </summary>
        static string SignatureBody(W6100WireMessage message)
        {
            string payloadHash;
            using (SHA256 sha = SHA256.Create())
                payloadHash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(message.Payload ?? "")));
            return message.Kind + "|" + message.Protocol + "|" + message.ProductVersion + "|" + message.InstallationId + "|" + message.LicenseId + "|" + message.ComputerName + "|" + message.SessionId + "|" + message.LockKey + "|" + payloadHash + "|" + message.PayloadProtected + "|" + message.Message + "|" + message.Generation + "|" + message.Success + "|" + message.Nonce + "|" + message.CorrelationId + "|" + message.ServerId + "|" + message.TimestampUtcTicks + "|" + message.Sequence + "|" + message.RecordRevision;
        }

        static void ProtectPayload(W6100WireMessage message, byte[] key)
        {
            // Returns early when the payload is already protected or empty, so a repeated call
            // never encrypts twice and an empty payload is sent as-is.
            if (message == null || message.PayloadProtected || String.IsNullOrEmpty(message.Payload)) return;
            using (Aes aes = Aes.Create())
            {
                // Encryption uses a key derived for the "DATEN" purpose, while Sign uses the raw
                // protocol key, so the two protections never share a key.
                aes.Key = DerivePurposeKey(key, "DATEN");
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] plain = Encoding.UTF8.GetBytes(message.Payload);
                byte[] encrypted;
                using (ICryptoTransform encryptor = aes.CreateEncryptor()) encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                // The layout is the 16-byte IV followed by the ciphertext, encoded as Base64. For
                // example, a 20-byte UTF-8 payload pads to 32 bytes, making 48 bytes in total and
                // 64 Base64 characters.
                byte[] combined = new byte[aes.IV.Length + encrypted.Length];
                Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
                Buffer.BlockCopy(encrypted, 0, combined, aes.IV.Length, encrypted.Length);
                message.Payload = Convert.ToBase64String(combined);
                message.PayloadProtected = true;
            }
        }

        static void UnprotectPayload(W6100WireMessage message, byte[] key)
        {
            // Mirrors ProtectPayload: it acts only when PayloadProtected is set and the payload is
            // not empty.
            if (message == null || !message.PayloadProtected || String.IsNullOrEmpty(message.Payload)) return;
            byte[] combined = Convert.FromBase64String(message.Payload);
            // Seventeen bytes is the smallest input that leaves at least one ciphertext byte after
            // the 16-byte IV. The upper bound is MaximumResponseMessageBytes.
            if (combined.Length < 17 || combined.Length > MaximumResponseMessageBytes) throw new InvalidDataException("Ungültiges geschütztes MILELOR-Datenpaket.");
            using (Aes aes = Aes.Create())
            {
                aes.Key = DerivePurposeKey(key, "DATEN");
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // The first 16 bytes are taken as the IV, matching the prefix that ProtectPayload
                // writes.
                byte[] iv = new byte[16];
                Buffer.BlockCopy(combined, 0, iv, 0, iv.Length);
                aes.IV = iv;
                byte[] encrypted = new byte[combined.Length - iv.Length];
                Buffer.BlockCopy(combined, iv.Length, encrypted, 0, encrypted.Length);
                byte[] plain;
                using (ICryptoTransform decryptor = aes.CreateDecryptor()) plain = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
                message.Payload = Encoding.UTF8.GetString(plain);
                message.PayloadProtected = false;
            }
        }

        /// <summary>
        /// Computes HMAC-SHA256 of "context|version|purpose" under the protocol key. Different
        /// purposes therefore yield unrelated 32-byte keys, and a change to ProtocolVersion changes
        /// every derived key.
        /// </summary>
        static byte[] DerivePurposeKey(byte[] key, string purpose)
        {
            if (key == null || key.Length != 32) throw new InvalidOperationException("MILELOR-Netzwerkschlüssel fehlt.");
            using (HMACSHA256 hmac = new HMACSHA256(key))
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(ProtocolContext + "|" + ProtocolVersion + "|" + purpose));
        }

        /// <summary>
        /// Throws on a missing or wrong-length key instead of signing with it; a null value signs
        /// the empty string.
        /// </summary>
        static string SignText(string value, byte[] key)
        {
            if (key == null || key.Length != 32) throw new InvalidOperationException("MILELOR-Netzwerkschlüssel fehlt.");
            using (HMACSHA256 hmac = new HMACSHA256(key)) return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")));
        }

        /// <summary>
        /// Compares every byte position up to the longer length with no early exit. Unequal lengths
        /// seed diff with a nonzero XOR, so they can never compare equal. The modulo wraps the
        /// shorter array. For example, "ab" and "abab" start with diff 2^4 = 6 and return false. A
        /// null and an empty string compare equal.
        /// </summary>
        static bool ConstantEquals(string a, string b)
        {
            byte[] x = Encoding.UTF8.GetBytes(a ?? "");
            byte[] y = Encoding.UTF8.GetBytes(b ?? "");
            int diff = x.Length ^ y.Length;
            int max = Math.Max(x.Length, y.Length);
            for (int i = 0; i < max; i++)
            {
                byte xv = x.Length == 0 ? (byte)0 : x[i % x.Length];
                byte yv = y.Length == 0 ? (byte)0 : y[i % y.Length];
                diff |= xv ^ yv;
            }
            return diff == 0;
        }

        internal static bool SetClientPairingCode(string code, out string message)
        {
            // Only editions that require the client role accept a workstation code.
            if (!W1703EditionConfig.RequiresClientRole) { message = "Ein Arbeitsplatz-Code wird ausschließlich auf BW2 eingelesen."; return false; }
            // The code is normalized first, so hyphens, spaces and lowercase input are accepted as
            // long as the remaining characters have the right count and are in PairingAlphabet.
            string normalized = NormalizePairingCode(code);
            if (normalized.Length != PairingCodeLength || normalized.Any(c => PairingAlphabet.IndexOf(c) < 0)) { message = "Der Arbeitsplatz-Code muss aus genau 16 zulässigen Buchstaben/Ziffern bestehen."; return false; }
            try
            {
                if (String.IsNullOrWhiteSpace(clientPairingFile)) throw new InvalidOperationException("MILELOR-Datenordner ist noch nicht initialisiert.");
                // The file is written before any in-memory state changes, so a failed write leaves
                // the previous key and session untouched.
                WriteProtectedPairingFile(clientPairingFile, normalized, "ARBEITSPLATZ");
                lock (gate)
                {
                    clientProtocolKey = DeriveProtocolKey(normalized);
                    // A new code means a new key, so the session, request sequence, held lock
                    // revisions and remembered server identity are all reset.
                    clientSessionKey = null; sessionId = ""; requestSequence = 0L; clientHeldLockRevisions.Clear(); lastServerAddress = ""; lastServerId = "";
                    // Stays Unavailable until a connection with the new key succeeds; the
                    // integrity flag is cleared before SaveSettings persists the role.
                    configuredRole = W6100NetworkRole.Client; activeRole = W6100NetworkRole.Unavailable; settingsIntegrityFailure = false;
                    SaveSettings();
                }
                message = "Arbeitsplatz-Code sicher gespeichert.";
                return true;
            }
            catch (Exception ex) { message = "Der Arbeitsplatz-Code konnte nicht sicher gespeichert werden: " + ex.Message; return false; }
        }

        internal static void ClearClientPairingCode()
        {
            // Disconnects before taking gate, then wipes the key and session state.
            DisconnectClient(true);
            lock (gate)
            {
                clientProtocolKey = null; clientSessionKey = null; sessionId = ""; requestSequence = 0L; clientHeldLockRevisions.Clear(); lastServerAddress = ""; lastServerId = "";
                // A failed delete is ignored, so the in-memory state is still cleared and saved.
                try { if (!String.IsNullOrWhiteSpace(clientPairingFile) && File.Exists(clientPairingFile)) File.Delete(clientPairingFile); }
                catch { }
                // Client editions fall back to Client and Unavailable; all other editions fall
                // back to Single and Single.
                configuredRole = W1703EditionConfig.RequiresClientRole ? W6100NetworkRole.Client : W6100NetworkRole.Single;
                activeRole = W1703EditionConfig.RequiresClientRole ? W6100NetworkRole.Unavailable : W6100NetworkRole.Single;
                settingsIntegrityFailure = false;
                SaveSettings();
            }
        }

        static void EnsureServerPairingCode()
        {
            // Returns early once a 32-byte key and a code are loaded, so later calls cost nothing.
            if (serverProtocolKey != null && serverProtocolKey.Length == 32 && !string.IsNullOrWhiteSpace(serverPairingCode)) return;
            string generated;
            if (File.Exists(serverPairingFile))
            {
                try
                {
                    generated = NormalizePairingCode(ReadProtectedPairingFile(serverPairingFile, "SERVER"));
                }
                catch (Exception ex)
                {
                    // An unreadable existing file throws instead of being replaced, because a new
                    // code would derive a different key and break every workstation paired with
                    // the old one.
                    throw new InvalidDataException("Der geschützte Server-Paarungscode ist beschädigt oder gehört nicht zu diesem Windows-Benutzer. Er wird nicht unbemerkt ersetzt.", ex);
                }
                if (generated.Length != PairingCodeLength || generated.Any(c => PairingAlphabet.IndexOf(c) < 0))
                    throw new InvalidDataException("Der geschützte Server-Paarungscode ist ungültig. Er wird nicht unbemerkt ersetzt.");
            }
            else
            {
                // A missing code next to an existing high-water anchor means paired history
                // exists, so no new code is generated.
                if (File.Exists(WorkstationLedgerHighWaterPath()))
                    throw new InvalidDataException("Der geschützte Server-Paarungscode fehlt trotz vorhandener Arbeitsplatzhistorie. Er wird nicht unbemerkt ersetzt.");
                generated = GeneratePairingCode();
                WriteProtectedPairingFile(serverPairingFile, generated, "SERVER");
                // Records that the code is new in this start; LoadWorkstationLedger reads this
                // flag before it creates an empty list.
                serverPairingCreatedThisStart = true;
            }
            serverPairingCode = generated;
            serverProtocolKey = DeriveProtocolKey(generated);
        }

        static void LoadClientPairingCode()
        {
            // The key is cleared first, so any early return or failure leaves the client with no
            // key.
            clientProtocolKey = null;
            try
            {
                if (!File.Exists(clientPairingFile))
                {
                    // Only a configured client is marked Unavailable; other roles just end up with
                    // no client key.
                    if (configuredRole == W6100NetworkRole.Client) { activeRole = W6100NetworkRole.Unavailable; statusMessage = "ARBEITSPLATZ-CODE FEHLT – keine lokale Datenfreigabe"; }
                    return;
                }
                string normalized = NormalizePairingCode(ReadProtectedPairingFile(clientPairingFile, "ARBEITSPLATZ"));
                if (normalized.Length != PairingCodeLength || normalized.Any(c => PairingAlphabet.IndexOf(c) < 0)) throw new InvalidDataException("Der gespeicherte Arbeitsplatz-Code ist ungültig.");
                clientProtocolKey = DeriveProtocolKey(normalized);
            }
            catch
            {
                clientProtocolKey = null;
                if (configuredRole == W6100NetworkRole.Client) { activeRole = W6100NetworkRole.Unavailable; statusMessage = "ARBEITSPLATZ-CODE BESCHÄDIGT – keine lokale Datenfreigabe"; }
            }
        }

        static byte[] GetServerProtocolKey()
        {
            EnsureServerPairingCode();
            // Returns a clone, so callers cannot alter the cached server key.
            return (byte[])serverProtocolKey.Clone();
        }

        static string NormalizePairingCode(string code)
        {
            // Trims, uppercases with the invariant culture and keeps letters and digits. For
            // example, "abcd-efgh ijkl-mnop" becomes "ABCDEFGHIJKLMNOP".
            return new string((code ?? "").Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        static string FormatPairingCode(string code)
        {
            string normalized = NormalizePairingCode(code);
            if (normalized.Length != PairingCodeLength) return normalized;
            // Splits the code into four groups of four characters joined by hyphens, giving
            // "ABCD-EFGH-IJKL-MNOP" for the example above. Codes of any other length are returned
            // normalized but ungrouped.
            return String.Join("-", Enumerable.Range(0, 4).Select(i => normalized.Substring(i * 4, 4)).ToArray());
        }

        static string GeneratePairingCode()
        {
            byte[] random = RandomBytes(PairingCodeLength);
            char[] chars = new char[PairingCodeLength];
            // Masking with 31 keeps the low five bits of each byte, so every character is chosen
            // uniformly from the first 32 entries of PairingAlphabet.
            for (int i = 0; i < chars.Length; i++) chars[i] = PairingAlphabet[random[i] & 31];
            return new string(chars);
        }

        /// <summary>
        /// The salt is fixed and derived from the context and version, so server and client derive
        /// the same key from the same code independently. This Rfc2898DeriveBytes constructor uses
        /// HMAC-SHA1 with 100000 iterations.
        /// </summary>
        static byte[] DeriveProtocolKey(string code)
        {
            byte[] salt;
            using (SHA256 sha = SHA256.Create())
                salt = sha.ComputeHash(Encoding.UTF8.GetBytes(ProtocolContext + "|" + ProtocolVersion + "|PAARUNG"));
            // The code is normalized again, so a formatted code with hyphens yields the same key
            // as the plain one.
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(NormalizePairingCode(code), salt, 100000))
                return pbkdf2.GetBytes(32);
        }

        /// <summary>
        /// Replaces the file atomically: write a temp file, swap it in, read it back and check it,
        /// then drop the rollback copy. On failure the previous file is restored from rollback, or
        /// a newly created file is deleted. The temp file is always removed.
        /// </summary>
        static void WriteProtectedPairingFile(string path, string code, string purpose)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Dateipfad für die MILELOR-Paarung fehlt.");
            // DPAPI CurrentUser scope with purpose-specific entropy means a "SERVER" file cannot
            // be read as "ARBEITSPLATZ", or by another Windows user.
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(code), PairingEntropy(purpose), DataProtectionScope.CurrentUser);
            // A GUID suffix gives each write its own temp and rollback names, so parallel writes
            // do not collide.
            string suffix = Guid.NewGuid().ToString("N");
            string temp = path + "." + suffix + ".tmp";
            string rollback = path + "." + suffix + ".rollback";
            bool hadPrevious = File.Exists(path);
            bool replaced = false;
            try
            {
                WriteBytesDurably(temp, protectedBytes);
                // File.Replace moves the old content to the rollback path, which the catch block
                // uses to restore it.
                if (hadPrevious) File.Replace(temp, path, rollback, true);
                else File.Move(temp, path);
                replaced = true;
                // The read-back proves DPAPI can decrypt what was just written before the rollback
                // copy is discarded.
                if (!String.Equals(ReadProtectedPairingFile(path, purpose), code, StringComparison.Ordinal))
                    throw new InvalidDataException("Die Rückleseprüfung des geschützten MILELOR-Paarungscodes ist fehlgeschlagen.");
                if (File.Exists(rollback)) File.Delete(rollback);
            }
            catch (Exception ex)
            {
                try
                {
                    if (replaced && hadPrevious && File.Exists(rollback))
                    {
                        if (File.Exists(path)) File.Replace(rollback, path, null, true);
                        else File.Move(rollback, path);
                    }
                    else if (replaced && !hadPrevious && File.Exists(path)) File.Delete(path);
                }
                catch (Exception rollbackEx) { throw new InvalidDataException("Der MILELOR-Paarungscode konnte weder gespeichert noch sicher zurückgesetzt werden: " + rollbackEx.Message, ex); }
                // A plain rethrow keeps the original exception and its stack trace.
                throw;
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }

        static string ReadProtectedPairingFile(string path, string purpose)
        {
            byte[] raw;
            // The file is read once under a size cap; a file that is missing or too large throws
            // here.
            if (!TryReadFileBytesOnce(path, BrowserBodyLimit, out raw)) throw new InvalidDataException("Der geschützte MILELOR-Paarungscode besitzt eine unzulässige Größe.");
            byte[] plain = ProtectedData.Unprotect(raw, PairingEntropy(purpose), DataProtectionScope.CurrentUser);
            // A strict UTF-8 decoder throws on invalid bytes instead of substituting characters.
            return new UTF8Encoding(false, true).GetString(plain);
        }

        static byte[] PairingEntropy(string purpose)
        {
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(ProtocolContext + "|" + ProtocolVersion + "|DPAPI|" + purpose));
        }

        /// <summary>
        /// Chooses one of four paths. A marker without an anchor allows only a legacy migration. A
        /// marker or anchor requires both, agreeing with each other and with the server pairing
        /// hash. No ledger files at all allow a fresh empty list. Files without either allow only a
        /// matching legacy pair. Every other state throws and leaves the list empty at generation
        /// 0.
        /// </summary>
        static void LoadWorkstationLedger()
        {
            // Clearing first ensures a throw never leaves entries from an earlier load.
            knownWorkstations.Clear();
            workstationLedgerGeneration = 0L;
            string backupLedgerFile = workstationLedgerFile + ".bak";
            string anchorFile = WorkstationLedgerHighWaterPath();
            bool markerExists = File.Exists(workstationLedgerMarkerFile);
            bool anchorExists = File.Exists(anchorFile);
            if (markerExists && !anchorExists)
            {
                long markerGeneration; string markerBaseHash; string markerRecordHash; bool markerLegacy;
                // Migration is allowed only for a legacy marker while the settings are at
                // generation 1.
                if (TryReadWorkstationLedgerMarker(out markerGeneration, out markerBaseHash, out markerRecordHash, out markerLegacy)
                    && markerLegacy && settingsGeneration == 1L)
                {
                    Dictionary<string, W6100KnownWorkstation> migrated; long migratedGeneration; bool migratedLegacy;
                    byte[] legacyStored;
                    if (TryReadFileBytesOnce(workstationLedgerFile, 262144, out legacyStored)
                        && TryReadWorkstationLedgerBytes(legacyStored, out migrated, out migratedGeneration, out migratedLegacy)
                        && migratedLegacy && migratedGeneration == 0L)
                    {
                        CopyWorkstationLedger(migrated, knownWorkstations);
                        // The migrated entries are marked as an in-progress migration before
                        // SaveWorkstationLedger persists them.
                        legacyLedgerMigrationInProgress = true;
                        SaveWorkstationLedger();
                        return;
                    }
                }
                throw new InvalidDataException("Der alte Schutzvermerk der Arbeitsplatzliste ist nicht eindeutig migrierbar. Der Server bleibt gesperrt.");
            }
            if (markerExists || anchorExists)
            {
                long anchorGeneration; string anchorBaseHash; string anchorRecordHash;
                long claimedGeneration; string claimedBaseHash; string claimedRecordHash; bool claimedLegacy;
                string serverPairingHash;
                // Both files must exist. The marker must be non-legacy with generation of at least
                // 1, the anchor must match it in generation, base hash and record hash, and the
                // record hash must equal the server pairing hash.
                if (!markerExists || !anchorExists
                    || !TryReadWorkstationLedgerMarker(out claimedGeneration, out claimedBaseHash, out claimedRecordHash, out claimedLegacy)
                    || claimedLegacy || claimedGeneration < 1L
                    || !TryReadWorkstationLedgerHighWater(anchorFile, out anchorGeneration, out anchorBaseHash, out anchorRecordHash)
                    || anchorGeneration != claimedGeneration || !String.Equals(anchorBaseHash, claimedBaseHash, StringComparison.Ordinal)
                    || !String.Equals(anchorRecordHash, claimedRecordHash, StringComparison.Ordinal)
                    || !TryReadServerPairingHash(out serverPairingHash) || !String.Equals(serverPairingHash, claimedRecordHash, StringComparison.Ordinal))
                    throw new InvalidDataException("Der unabhängige Schutzanker der Arbeitsplatzliste ist beschädigt oder zurückgesetzt. Der Server bleibt gesperrt.");

                Dictionary<string, W6100KnownWorkstation> trusted;
                // The primary file is tried first; the backup is only checked or repaired after
                // the primary matches the anchor.
                if (WorkstationLedgerFileMatchesAnchor(workstationLedgerFile, claimedGeneration, claimedBaseHash, out trusted))
                {
                    // Passt die Sicherung nicht zum Schutzanker, wird sie aus dem geprüften Primärbestand gespiegelt.
                    if (!WorkstationLedgerFileMatchesAnchor(backupLedgerFile, claimedGeneration, claimedBaseHash, out trusted)
                        && !RestoreWorkstationLedgerMirrorFromPrimary(claimedGeneration, claimedBaseHash))
                        throw new InvalidDataException("Der Spiegel der geschützten Arbeitsplatzliste konnte nicht sicher wiederhergestellt werden.");
                    // Re-reading the primary after the mirror step catches a change made while the
                    // backup was rewritten.
                    if (!WorkstationLedgerFileMatchesAnchor(workstationLedgerFile, claimedGeneration, claimedBaseHash, out trusted))
                        throw new InvalidDataException("Die geschützte Arbeitsplatzliste änderte sich während der Rückleseprüfung.");
                    workstationLedgerGeneration = claimedGeneration;
                    CopyWorkstationLedger(trusted, knownWorkstations);
                    return;
                }
                // When the primary does not match, a backup that matches the anchor is restored
                // over it.
                if (WorkstationLedgerFileMatchesAnchor(backupLedgerFile, claimedGeneration, claimedBaseHash, out trusted)
                    && RestoreWorkstationLedgerFromBackup(backupLedgerFile, claimedGeneration, claimedBaseHash))
                {
                    workstationLedgerGeneration = claimedGeneration;
                    CopyWorkstationLedger(trusted, knownWorkstations);
                    return;
                }
                throw new InvalidDataException("Die geschützte Liste der bekannten MILELOR-Arbeitsplätze fehlt oder ist beschädigt. Der Server bleibt gesperrt.");
            }

            // Without any marker, anchor or ledger file, a new empty list is created only on a
            // fresh server.
            if (!File.Exists(workstationLedgerFile) && !File.Exists(backupLedgerFile))
            {
                // A fresh server means the pairing code was created in this start or the settings
                // are at generation 1.
                if (!serverPairingCreatedThisStart && settingsGeneration != 1L)
                    throw new InvalidDataException("Die Arbeitsplatzhistorie fehlt trotz bereits initialisiertem Server. Der Server bleibt gesperrt.");
                SaveWorkstationLedger();
                return;
            }

            // Nur übereinstimmende, ungeschützte Altbestände der Stammgeneration 1 werden übernommen.
            byte[] primaryStored; byte[] backupStored;
            Dictionary<string, W6100KnownWorkstation> legacyPrimary; Dictionary<string, W6100KnownWorkstation> legacyBackup;
            long primaryLegacyGeneration; long backupLegacyGeneration; bool primaryLegacy; bool backupLegacy;
            // Both copies must be legacy files with generation 0, each within 262144 bytes, and
            // hold identical entries.
            if (settingsGeneration == 1L
                && TryReadFileBytesOnce(workstationLedgerFile, 262144, out primaryStored)
                && TryReadFileBytesOnce(backupLedgerFile, 262144, out backupStored)
                && TryReadWorkstationLedgerBytes(primaryStored, out legacyPrimary, out primaryLegacyGeneration, out primaryLegacy)
                && TryReadWorkstationLedgerBytes(backupStored, out legacyBackup, out backupLegacyGeneration, out backupLegacy)
                && primaryLegacy && backupLegacy
                && primaryLegacyGeneration == 0L && backupLegacyGeneration == 0L
                && WorkstationLedgersEqual(legacyPrimary, legacyBackup))
            {
                CopyWorkstationLedger(legacyPrimary, knownWorkstations);
                legacyLedgerMigrationInProgress = true;
                SaveWorkstationLedger();
                return;
            }
            throw new InvalidDataException("Die geschützte Liste der bekannten MILELOR-Arbeitsplätze fehlt oder ist beschädigt. Der Server bleibt gesperrt.");
        }

        /// <summary>
        /// Discards the generation and legacy flag. Any read or parse failure returns false with an
        /// empty dictionary.
        /// </summary>
        static bool TryReadWorkstationLedger(string path, out Dictionary<string, W6100KnownWorkstation> loaded)
        {
            loaded = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
            try
            {
                byte[] stored;
                if (!TryReadFileBytesOnce(path, 262144, out stored)) return false;
                long fileGeneration; bool legacyFile;
                return TryReadWorkstationLedgerBytes(stored, out loaded, out fileGeneration, out legacyFile);
            }
            catch { loaded.Clear(); return false; }
        }

        /// <summary>
        /// Parses a DPAPI-protected ledger. Version 2 is "MILELOR-ARBEITSPLAETZE-2\nGeneration=N\n"
        /// followed by records. Version 1 (legacy) is the header line followed by records. Every
        /// line must end in "\n" and no "\r" may appear. Any parse failure returns false with empty
        /// outputs rather than throwing.
        /// </summary>
        static bool TryReadWorkstationLedgerBytes(byte[] stored, out Dictionary<string, W6100KnownWorkstation> loaded, out long loadedGeneration, out bool legacy)
        {
            loaded = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
            loadedGeneration = 0L; legacy = false;
            try
            {
                // Stored data must be between 1 and 262144 bytes before DPAPI is called.
                if (stored == null || stored.Length == 0 || stored.Length > 262144) return false;
                byte[] protectedBytes = ProtectedData.Unprotect(stored, WorkstationLedgerEntropy(), DataProtectionScope.CurrentUser);
                string text = new UTF8Encoding(false, true).GetString(protectedBytes);
                // Requiring a trailing "\n" makes Split yield a final empty element, which the
                // length checks below rely on.
                if (text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal)) return false;
                string[] lines = text.Split('\n');
                int recordStart;
                if (lines.Length >= 3 && lines[0] == "MILELOR-ARBEITSPLAETZE-2" && lines[1].StartsWith("Generation=", StringComparison.Ordinal))
                {
                    string rawGeneration = lines[1].Substring("Generation=".Length);
                    // NumberStyles.None rejects signs and whitespace, and the round-trip
                    // comparison rejects leading zeros: "007" parses to 7, but "7" differs from
                    // "007".
                    if (!long.TryParse(rawGeneration, NumberStyles.None, CultureInfo.InvariantCulture, out loadedGeneration)
                        || loadedGeneration < 1L || !String.Equals(rawGeneration, loadedGeneration.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)) return false;
                    recordStart = 2;
                }
                else if (lines.Length >= 2 && lines[0] == "MILELOR-ARBEITSPLAETZE-1")
                {
                    legacy = true; recordStart = 1;
                }
                else return false;
                // The record count is lines.Length minus recordStart minus 1 and may not exceed
                // MaximumKnownWorkstations. For example, a version 2 file with two records splits
                // into 5 lines, with records at indices 2 and 3.
                if (lines.Length < recordStart + 1 || lines.Length > MaximumKnownWorkstations + recordStart + 1
                    || lines[lines.Length - 1].Length != 0) return false;
                for (int i = recordStart; i < lines.Length - 1; i++)
                {
                    string[] parts = lines[i].Split('|');
                    Guid parsedId;
                    // Each record is "32-hex-digit GUID|license id|computer name"; a browser's id
                    // carries the "browser-" prefix BrowserLogin gives it. The name must
                    // already be in CleanComputerName form. The dictionary ignores case, so IDs
                    // differing only in case count as duplicates.
                    if (parts.Length != 3 || !Guid.TryParseExact(parts[0].StartsWith("browser-", StringComparison.Ordinal) ? parts[0].Substring(8) : parts[0], "N", out parsedId)
                        || !IsValidIdentifier(parts[1], 96) || parts[2].Length <= 0 || parts[2].Length > 64
                        || !String.Equals(parts[2], CleanComputerName(parts[2]), StringComparison.Ordinal)
                        || loaded.ContainsKey(parts[0])) return false;
                    // The key is parts[0] exactly as stored, including any "browser-" prefix.
                    loaded.Add(parts[0], new W6100KnownWorkstation { LicenseId = parts[1], ComputerName = parts[2] });
                }
                return true;
            }
            catch { loaded.Clear(); loadedGeneration = 0L; legacy = false; return false; }
        }
    }
}
