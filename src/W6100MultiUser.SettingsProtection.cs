/*
 * Loads, checks and repairs this installation's network settings, and also holds small checks for
 * incoming wire messages and per-session request rates. The settings live in a primary file and a
 * '.bak' mirror, both Windows DPAPI blobs. Two separately protected anchors record the committed
 * generation, role and the SHA-256 of those raw bytes: the protection marker and a high-water file
 * under the product root. LoadSettings reads both anchors first and accepts a settings copy only
 * when its hash, generation and role match them. A copy that is out of step is rebuilt by writing
 * a temp file, swapping it in with a rollback copy and reading it back, while rejected states end
 * in SetSettingsIntegrityFailure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenneRia
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// A nonce is valid only when it is exactly 32 characters long and each character is a hex
        /// digit in either case, so 31 characters or a single 'g' fail. Null is rejected before the
        /// length check, so no exception occurs.
        /// </summary>
        private static bool IsValidNonce(string value)
        {
            return value != null && value.Length == 32 && value.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Accepts a message only when its UTC tick timestamp lies within 30 seconds either side of
        /// now, which tolerates small clock skew in both directions. Example: a timestamp 40 s old
        /// gives an age of 400,000,000 ticks, above the 300,000,000 limit, so it fails; one 10 s in
        /// the future gives -100,000,000 and passes.
        /// </summary>
        private static bool IsFreshMessage(W6100WireMessage message)
        {
            // Tick values outside the DateTime range are rejected first, so a negative or huge
            // wire value cannot pass, and the subtraction below stays within long range.
            if (message == null || message.TimestampUtcTicks < DateTime.MinValue.Ticks || message.TimestampUtcTicks > DateTime.MaxValue.Ticks)
            {
                return false;
            }
            long age = DateTime.UtcNow.Ticks - message.TimestampUtcTicks;
            return age >= -TimeSpan.FromSeconds(30).Ticks && age <= TimeSpan.FromSeconds(30).Ticks;
        }

        /// <summary>
        /// Drops hello nonces recorded before a two-minute cutoff, which is longer than the
        /// 30-second window used by IsFreshMessage. The stale keys are copied into a list first,
        /// because removing entries while enumerating the dictionary itself would throw.
        /// </summary>
        private static void RemoveExpiredHelloNonces()
        {
            DateTime cutoff = DateTime.UtcNow.AddMinutes(-2);
            foreach (string stale in recentHelloNonces.Where(x => x.Value < cutoff).Select(x => x.Key).ToList())
            {
                recentHelloNonces.Remove(stale);
            }
        }

        /// <summary>
        /// Fixed-window rate limit per session. Every call increments the counter, including
        /// rejected ones, and a call is allowed while the count stays at or below
        /// MaximumRequestsPerMinute. With a limit of N, call N+1 inside the same window returns
        /// false, and the count resets only once a full minute has passed since the window started.
        /// </summary>
        private static bool AllowSessionRequest(W6100SessionInfo session, string kind)
        {
            DateTime now = DateTime.UtcNow;
            // DateTime.MinValue marks a session that has never been counted, so its first request
            // opens a new window.
            if (session.RequestWindowUtc == DateTime.MinValue || now - session.RequestWindowUtc >= TimeSpan.FromMinutes(1))
            {
                session.RequestWindowUtc = now;
                session.RequestsInWindow = 0;
            }
            session.RequestsInWindow++;
            return session.RequestsInWindow <= MaximumRequestsPerMinute;
        }

        /// <summary>
        /// Resets all settings state to a Local default before anything is read, so an early return
        /// leaves no values from an earlier load behind.
        /// </summary>
        private static void LoadSettings()
        {
            // installationId must be set before SettingsHighWaterPath and the entropy helpers run,
            // because both hash it into the path and the DPAPI entropy.
            installationId = W6320ProLicense.InstallationId;
            configuredRole = W6100NetworkRole.Local;
            activeRole = W6100NetworkRole.Local;
            settingsIntegrityFailure = false;
            legacySettingsMigrationInProgress = false;
            settingsGeneration = 0;
            lastServerAddress = "";
            lastServerId = "";
            string backup = settingsFile + ".bak";
            string highWaterFile = SettingsHighWaterPath();
            bool markerExists = File.Exists(settingsProtectionMarkerFile);
            bool highWaterExists = File.Exists(highWaterFile);
            // If either anchor exists, settings were committed under protection before. From then
            // on both anchors must be present and agree, and an unanchored settings file is no
            // longer accepted.
            if (markerExists || highWaterExists)
            {
                W6100NetworkRole expectedRole;
                long expectedGeneration;
                string expectedHash;
                bool legacyMarker;
                W6100NetworkRole highWaterRole;
                long highWaterGeneration;
                string highWaterHash;
                // The load fails on any of these: no initialization barrier, only one of the two
                // anchors present, an unreadable or legacy marker, a generation below 1, or a
                // high-water record whose role, generation or hash differs from the marker.
                // Example: a marker at generation 5 and a high-water record at 4 are rejected even
                // though both parse.
                if (!W6320ProLicense.HasNetworkStateInitializationBarrier || !markerExists || !highWaterExists
                    || !TryReadSettingsProtectionMarker(out expectedRole, out expectedGeneration, out expectedHash, out legacyMarker)
                    || legacyMarker || expectedGeneration < 1
                    || !TryReadSettingsHighWater(highWaterFile, out highWaterRole, out highWaterGeneration, out highWaterHash)
                    || highWaterRole != expectedRole || highWaterGeneration != expectedGeneration
                    || !string.Equals(highWaterHash, expectedHash, StringComparison.Ordinal))
                {
                    SetSettingsIntegrityFailure("NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe");
                    return;
                }
                // Both copies are checked against the anchor's hash of the raw encrypted bytes,
                // then decrypted and compared on role and generation; this branch uses only the
                // primary's values.
                bool primaryMatches = SettingsFileMatchesAnchor(settingsFile, expectedRole, expectedGeneration, expectedHash,
                    out W6100NetworkRole primaryRole, out string primaryAddress, out string primaryServer);
                bool backupMatches = SettingsFileMatchesAnchor(backup, expectedRole, expectedGeneration, expectedHash,
                    out W6100NetworkRole ignoredRole, out string ignoredAddress, out string ignoredServer);
                if (primaryMatches)
                {
                    // A good primary with a stale or absent mirror has the mirror rewritten from
                    // it. If that rewrite cannot be done and verified, the load fails rather than
                    // running with a single copy.
                    if (!backupMatches && !RestoreSettingsMirrorFromPrimary(expectedRole, expectedGeneration, expectedHash))
                    {
                        SetSettingsIntegrityFailure("NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe");
                        return;
                    }
                    // The primary is read again after the mirror step, so the applied values come
                    // from a read that still matches the anchor.
                    if (!SettingsFileMatchesAnchor(settingsFile, expectedRole, expectedGeneration, expectedHash, out primaryRole, out primaryAddress, out primaryServer))
                    {
                        SetSettingsIntegrityFailure("NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe");
                        return;
                    }
                    // The generation is recorded before the barrier is completed; if completion
                    // reports false, the settings are not applied.
                    settingsGeneration = expectedGeneration;
                    if (!CompleteInitialSettingsBarrierAfterCommit())
                    {
                        return;
                    }
                    // Migration completion runs after the values are applied, and it does nothing
                    // without a migration authorization.
                    ApplyLoadedSettings(primaryRole, primaryAddress, primaryServer);
                    CompleteLegacySettingsMigrationIfAuthorized();
                    return;
                }
                // When the primary is bad, a matching mirror is copied over the primary and
                // verified by reading it back before its values are used.
                if (backupMatches && RestoreSettingsFromBackup(backup, expectedRole, expectedGeneration, expectedHash))
                {
                    settingsGeneration = expectedGeneration;
                    if (!CompleteInitialSettingsBarrierAfterCommit())
                    {
                        return;
                    }
                    // The mirror already matched expectedRole, so its own parsed role equals the
                    // value passed here.
                    ApplyLoadedSettings(expectedRole, ignoredAddress, ignoredServer);
                    CompleteLegacySettingsMigrationIfAuthorized();
                    return;
                }
                // Neither copy matches the anchors.
                SetSettingsIntegrityFailure("NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe");
                return;
            }
            // Without anchors, existing pairing or ledger files show that network state was used
            // before, so an absent settings file cannot be treated as a first run.
            bool hadAnyNetworkArtefact = File.Exists(serverPairingFile) || File.Exists(clientPairingFile)
                || File.Exists(workstationLedgerFile) || File.Exists(workstationLedgerMarkerFile);
            if (!File.Exists(settingsFile))
            {
                // An existing mirror or a pending legacy authorization also rules out a first run.
                if (hadAnyNetworkArtefact || File.Exists(backup) || W6320ProLicense.HasLegacyNetworkSettingsMigrationAuthorization)
                {
                    SetSettingsIntegrityFailure("NETZWERKEINSTELLUNGEN FEHLEN – keine lokale Datenfreigabe");
                    return;
                }
                // Initialization that already completed means settings should have existed, so
                // their absence is a failure.
                if (W6320ProLicense.HasCompletedNetworkStateInitialization)
                {
                    SetSettingsIntegrityFailure("NETZWERKEINSTELLUNGEN FEHLEN – keine lokale Datenfreigabe");
                    return;
                }
                // Only a new installation reaches this point. The barrier is prepared if needed,
                // the reset Local state is saved through SaveSettings, and the barrier is then
                // completed.
                if (!W6320ProLicense.HasNetworkStateInitializationBarrier)
                {
                    W6320ProLicense.PrepareInitialNetworkStateInitialization();
                }
                SaveSettings();
                CompleteInitialSettingsBarrierAfterCommit();
                return;
            }
            // A settings file without anchors is accepted only as an authorized legacy migration
            // after initialization has completed, and only when TryReadAuthorizedLegacySettings
            // succeeds. Generation 0 and the in-progress flag are set before SaveSettings is
            // called.
            if (W6320ProLicense.HasLegacyNetworkSettingsMigrationAuthorization
                && W6320ProLicense.HasCompletedNetworkStateInitialization
                && TryReadAuthorizedLegacySettings(out W6100NetworkRole legacyRole, out string legacyAddress, out string legacyServer))
            {
                settingsGeneration = 0L;
                ApplyLoadedSettings(legacyRole, legacyAddress, legacyServer);
                legacySettingsMigrationInProgress = true;
                SaveSettings();
                CompleteLegacySettingsMigrationIfAuthorized();
                return;
            }
            // Any other unanchored settings file is refused.
            SetSettingsIntegrityFailure("NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe");
        }

        /// <summary>
        /// Returns true at once when initialization is already complete. Otherwise it completes
        /// initialization and reports whether that took effect. An exception marks the settings as
        /// damaged and returns false, while a plain false result leaves the state unchanged for the
        /// caller to return on.
        /// </summary>
        private static bool CompleteInitialSettingsBarrierAfterCommit()
        {
            if (W6320ProLicense.HasCompletedNetworkStateInitialization)
            {
                return true;
            }
            try
            {
                W6320ProLicense.CompleteInitialNetworkStateInitialization();
                return W6320ProLicense.HasCompletedNetworkStateInitialization;
            }
            catch
            {
                SetSettingsIntegrityFailure("NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe");
                return false;
            }
        }

        /// <summary>
        /// Reads legacy plaintext settings only while the migration authorization holds. The file
        /// is opened first with read-only sharing, then the license state is refreshed and
        /// re-checked, and the bytes come from that same open stream, so other writers are held off
        /// between the check and the read. Success also requires the content to parse as legacy
        /// with generation 0.
        /// </summary>
        private static bool TryReadAuthorizedLegacySettings(out W6100NetworkRole role, out string address, out string serverId)
        {
            role = W6100NetworkRole.Unavailable;
            address = "";
            serverId = "";
            try
            {
                using (FileStream authorizedInput = new FileStream(settingsFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    W6320ProLicense.Refresh();
                    if (!W6320ProLicense.HasLegacyNetworkSettingsMigrationAuthorization
                        || !TryReadOpenStreamBytes(authorizedInput, BrowserBodyLimit, out byte[] stored))
                    {
                        return false;
                    }
                    return TryReadSettingsBytes(stored, true, out role, out address, out serverId,
                        out long ignoredGeneration, out bool isLegacy)
                        && isLegacy && ignoredGeneration == 0L;
                }
            }
            catch
            {
                // Outputs are reset so that a failure leaves the caller with Unavailable and empty
                // strings.
                role = W6100NetworkRole.Unavailable;
                address = "";
                serverId = "";
                return false;
            }
        }

        /// <summary>
        /// Completes the legacy migration when it is authorized; a failure there marks the settings
        /// as damaged instead of propagating.
        /// </summary>
        private static void CompleteLegacySettingsMigrationIfAuthorized()
        {
            if (!W6320ProLicense.HasLegacyNetworkSettingsMigrationAuthorization)
            {
                return;
            }
            try { W6320ProLicense.CompleteLegacyNetworkSettingsMigration(); }
            catch { SetSettingsIntegrityFailure("NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe"); }
        }

        /// <summary>
        /// Only Local, Server or Client may be applied; any other role throws InvalidDataException,
        /// and a null address or server id becomes an empty string.
        /// </summary>
        private static void ApplyLoadedSettings(W6100NetworkRole role, string address, string serverId)
        {
            if (role != W6100NetworkRole.Local && role != W6100NetworkRole.Server && role != W6100NetworkRole.Client)
            {
                throw new InvalidDataException("Die geladene BW-Netzwerkrolle ist ungültig. Eine lokale Datenfreigabe wurde verhindert.");
            }
            configuredRole = role;
            lastServerAddress = address ?? "";
            lastServerId = serverId ?? "";
        }

        /// <summary>
        /// Marks the settings as failed and sets the active role to Unavailable. The configured
        /// role is taken from the pairing files, and client pairing wins over server pairing when
        /// both exist. The message text passes through W6320LicenseText.T before it is stored in
        /// statusMessage.
        /// </summary>
        private static void SetSettingsIntegrityFailure(string message)
        {
            settingsIntegrityFailure = true;
            configuredRole = File.Exists(clientPairingFile) ? W6100NetworkRole.Client : File.Exists(serverPairingFile) ? W6100NetworkRole.Server : W6100NetworkRole.Unavailable;
            activeRole = W6100NetworkRole.Unavailable;
            statusMessage = W6320LicenseText.T(message);
        }

        /// <summary>
        /// Reads a settings file once, bounded by BrowserBodyLimit, and parses it with
        /// TryReadSettingsBytes; any read failure or exception yields false with default outputs.
        /// </summary>
        private static bool TryReadSettingsFile(string path, bool allowLegacy, out W6100NetworkRole role, out string address, out string serverId,
            out long loadedGeneration, out bool legacy)
        {
            role = W6100NetworkRole.Unavailable;
            address = "";
            serverId = "";
            loadedGeneration = 0L;
            legacy = false;
            try
            {
                if (!TryReadFileBytesOnce(path, BrowserBodyLimit, out byte[] stored))
                {
                    return false;
                }
                return TryReadSettingsBytes(stored, allowLegacy, out role, out address, out serverId,
                    out loadedGeneration, out legacy);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Parses stored settings in one of two forms. The protected form decrypts with DPAPI under
        /// the current user and NetworkSettingsEntropy, then starts with the version-2 header
        /// followed by five key=value lines including Generation. The legacy form, allowed only
        /// with allowLegacy, applies when decryption throws: the raw bytes are read as strict UTF-8
        /// with four lines and no Generation.
        /// </summary>
        private static bool TryReadSettingsBytes(byte[] stored, bool allowLegacy, out W6100NetworkRole role,
            out string address, out string serverId, out long loadedGeneration, out bool legacy)
        {
            role = W6100NetworkRole.Unavailable;
            address = "";
            serverId = "";
            loadedGeneration = 0;
            legacy = false;
            try
            {
                // Empty or oversized input is rejected before any decryption is tried.
                if (stored == null || stored.Length == 0 || stored.Length > BrowserBodyLimit)
                {
                    return false;
                }
                string text;
                bool protectedV2 = false;
                try
                {
                    byte[] clear = System.Security.Cryptography.ProtectedData.Unprotect(stored, NetworkSettingsEntropy(),
                        System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    // Decrypted bytes that are not valid UTF-8 throw into the catch below, which
                    // then tries the raw bytes as legacy text.
                    text = new System.Text.UTF8Encoding(false, true).GetString(clear);
                    if (!text.StartsWith("BW-NETZWERK-EINSTELLUNGEN-2\n", StringComparison.Ordinal))
                    {
                        // A blob that decrypts but lacks the header is rejected outright rather
                        // than retried as legacy.
                        return false;
                    }
                    text = text.Substring("BW-NETZWERK-EINSTELLUNGEN-2\n".Length);
                    protectedV2 = true;
                }
                catch
                {
                    // A decryption failure is the only way into the legacy form, and that form is
                    // refused when the caller requires protected data.
                    if (!allowLegacy)
                    {
                        return false;
                    }
                    // Invalid UTF-8 throws here and ends in the outer catch as false.
                    text = new System.Text.UTF8Encoding(false, true).GetString(stored);
                    legacy = true;
                }
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // CRLF and lone CR become LF and trailing line breaks are dropped, so
                // 'A=1\r\nB=2\r\n' splits into exactly two lines.
                string[] parts = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n');
                // Protected data carries Generation as a fifth key, while legacy data has four
                // lines. The four keys read below must all exist, so a legacy file that lists
                // Generation in place of one of them throws KeyNotFoundException and returns false
                // through the catch.
                int expectedLineCount = protectedV2 ? 5 : 4;
                if (parts.Length != expectedLineCount)
                {
                    return false;
                }
                foreach (string line in parts)
                {
                    int separator = line.IndexOf('=');
                    // A line without '=' or with an empty key fails. The value keeps everything
                    // after the first '=', so 'LastServer=a=b' yields 'a=b'.
                    if (separator <= 0)
                    {
                        return false;
                    }
                    string key = line.Substring(0, separator);
                    string value = line.Substring(separator + 1);
                    // Duplicate or unknown keys fail. Key names are compared exactly, so 'mode' is
                    // rejected as unknown even though the dictionary ignores case.
                    if (values.ContainsKey(key) || (key != "InstallationId" && key != "Generation" && key != "Mode"
                        && key != "LastServer" && key != "LastServerId"))
                    {
                        return false;
                    }
                    values.Add(key, value);
                }
                // The count check and the installation id comparison bind the file to this
                // installation, so a copy taken from another installation fails here.
                if (values.Count != expectedLineCount
                    || !string.Equals(values["InstallationId"], installationId, StringComparison.Ordinal))
                {
                    return false;
                }
                if (protectedV2)
                {
                    // Generation must be a plain decimal of at least 1 with no sign, spaces or
                    // leading zeros. NumberStyles.None refuses '+7' and ' 7', and the round-trip
                    // comparison refuses '007' because it formats back as '7'.
                    if (!long.TryParse(values["Generation"], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out loadedGeneration)
                        || loadedGeneration < 1L
                        || !string.Equals(values["Generation"],
                            loadedGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
                W6100NetworkRole loadedRole;
                // Mode values are matched case-sensitively, and anything other than the three
                // roles fails.
                if (string.Equals(values["Mode"], "Local", StringComparison.Ordinal))
                {
                    loadedRole = W6100NetworkRole.Local;
                }
                else if (string.Equals(values["Mode"], "Server", StringComparison.Ordinal))
                {
                    loadedRole = W6100NetworkRole.Server;
                }
                else if (string.Equals(values["Mode"], "Client", StringComparison.Ordinal))
                {
                    loadedRole = W6100NetworkRole.Client;
                }
                else
                {
                    return false;
                }
                // LastServer is at most 255 characters with no line breaks or NUL. If it is
                // non-empty, it must parse as an IP address accepted by IsPrivateOrLocalAddress,
                // so host names are refused.
                if (values["LastServer"].Length > 255 || values["LastServer"].IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                {
                    return false;
                }
                if (!string.IsNullOrEmpty(values["LastServer"]))
                {
                    System.Net.IPAddress parsed;
                    if (!System.Net.IPAddress.TryParse(values["LastServer"], out parsed) || !IsPrivateOrLocalAddress(parsed))
                    {
                        return false;
                    }
                }
                // An empty server id is allowed; otherwise IsValidServerId must accept it.
                if (!string.IsNullOrEmpty(values["LastServerId"]) && !IsValidServerId(values["LastServerId"]))
                {
                    return false;
                }
                // The outputs are assigned only after every check has passed.
                role = loadedRole;
                address = values["LastServer"];
                serverId = values["LastServerId"];
                return true;
            }
            catch
            {
                role = W6100NetworkRole.Unavailable;
                address = "";
                serverId = "";
                loadedGeneration = 0L;
                legacy = false;
                return false;
            }
        }

        /// <summary>
        /// Derives the DPAPI entropy shared by the settings files and the protection marker. It is
        /// the SHA-256 of the protocol context, a fixed label, the compatibility customer id and
        /// the installation id. Changing any of these inputs makes existing blobs fail to decrypt,
        /// which the loader treats as damage.
        /// </summary>
        private static byte[] NetworkSettingsEntropy()
        {
            using (var digest = System.Security.Cryptography.SHA256.Create())
            {
                return digest.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                    ProtocolContext + "|NETZWERK-EINSTELLUNGEN-1|"
                    + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
            }
        }
        /// <summary>
        /// Compares two setting triples exactly, treating null and empty strings as equal.
        /// </summary>
        private static bool SettingsValuesEqual(W6100NetworkRole leftRole, string leftAddress, string leftServerId,
            W6100NetworkRole rightRole, string rightAddress, string rightServerId)
        {
            return leftRole == rightRole
                && string.Equals(leftAddress ?? "", rightAddress ?? "", StringComparison.Ordinal)
                && string.Equals(leftServerId ?? "", rightServerId ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns 64 uppercase hex characters: BitConverter gives pairs such as 'AB-CD', and
        /// removing the dashes leaves 'ABCD'. A null input hashes as an empty array. Anchor hashes
        /// are compared ordinally against this form, so they must be uppercase too.
        /// </summary>
        private static string Sha256Hex(byte[] bytes)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(bytes ?? new byte[0])).Replace("-", "");
            }
        }

        /// <summary>
        /// Checks one settings copy against an anchor. The SHA-256 of the raw file bytes must equal
        /// the anchored hash, and the content must then parse in protected form only, with the
        /// anchored role and generation. Callers should use the outputs only when the result is
        /// true.
        /// </summary>
        private static bool SettingsFileMatchesAnchor(string path, W6100NetworkRole expectedRole,
            long expectedGeneration, string expectedHash, out W6100NetworkRole role,
            out string address, out string serverId)
        {
            role = W6100NetworkRole.Unavailable;
            address = "";
            serverId = "";
            try
            {
                if (!TryReadFileBytesOnce(path, BrowserBodyLimit, out byte[] stored)
                    || !string.Equals(Sha256Hex(stored), expectedHash, StringComparison.Ordinal)
                    || !TryReadSettingsBytes(stored, false, out role, out address, out serverId,
                        out long loadedGeneration, out bool legacy)
                    || legacy || role != expectedRole || loadedGeneration != expectedGeneration)
                {
                    return false;
                }
                return true;
            }
            catch
            {
                role = W6100NetworkRole.Unavailable;
                address = "";
                serverId = "";
                return false;
            }
        }

        /// <summary>
        /// Reads and decrypts the protection marker with the settings entropy. Version-1 and
        /// version-2 markers are reported as legacy with no values, which LoadSettings and
        /// TryValidateCommittedSettingsState both reject. The current form is a header and four
        /// fixed-order lines, each ending in LF, with no CR anywhere.
        /// </summary>
        private static bool TryReadSettingsProtectionMarker(out W6100NetworkRole role, out long markerGeneration,
            out string settingsHash, out bool legacyMarker)
        {
            role = W6100NetworkRole.Unavailable;
            markerGeneration = 0;
            settingsHash = "";
            legacyMarker = false;
            try
            {
                if (!TryReadFileBytesOnce(settingsProtectionMarkerFile, BrowserBodyLimit, out byte[] stored))
                {
                    return false;
                }
                byte[] clear = System.Security.Cryptography.ProtectedData.Unprotect(stored, NetworkSettingsEntropy(),
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                string text = new System.Text.UTF8Encoding(false, true).GetString(clear);
                if (string.Equals(text, "BW-NETZWERK-EINSTELLUNGEN-PROTECTED-1", StringComparison.Ordinal))
                {
                    legacyMarker = true;
                    return true;
                }
                if (text.StartsWith("BW-NETZWERK-EINSTELLUNGEN-PROTECTED-2\n", StringComparison.Ordinal))
                {
                    legacyMarker = true;
                    return true;
                }
                // The writer ends every line with LF, so an absent final LF or any CR means the
                // text does not have the layout CreateSettingsProtectionMarkerBytes produces.
                if (text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal))
                {
                    return false;
                }
                // Dropping the final LF before splitting keeps a trailing empty element out, so
                // exactly five lines remain.
                string[] lines = text.Substring(0, text.Length - 1).Split('\n');
                if (lines.Length != 5 || lines[0] != "BW-NETZWERK-EINSTELLUNGEN-PROTECTED-3"
                    || !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal)
                    || !lines[2].StartsWith("Generation=", StringComparison.Ordinal)
                    || !lines[3].StartsWith("Mode=", StringComparison.Ordinal)
                    || !lines[4].StartsWith("SettingsHash=", StringComparison.Ordinal))
                {
                    return false;
                }
                if (!string.Equals(lines[1].Substring("InstallationId=".Length), installationId, StringComparison.Ordinal))
                {
                    return false;
                }
                string generationText = lines[2].Substring("Generation=".Length);
                // The same generation rule as in the settings file applies: no sign, no spaces, no
                // leading zeros, and at least 1.
                if (!long.TryParse(generationText, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out markerGeneration)
                    || markerGeneration < 1L || !string.Equals(generationText,
                        markerGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal))
                {
                    return false;
                }
                string modeText = lines[3].Substring("Mode=".Length);
                if (modeText == "Local")
                {
                    role = W6100NetworkRole.Local;
                }
                else if (modeText == "Server")
                {
                    role = W6100NetworkRole.Server;
                }
                else if (modeText == "Client")
                {
                    role = W6100NetworkRole.Client;
                }
                else
                {
                    return false;
                }
                // The hash must be 64 uppercase hex characters, the form Sha256Hex produces.
                settingsHash = lines[4].Substring("SettingsHash=".Length);
                return settingsHash.Length == 64 && settingsHash.All(Uri.IsHexDigit)
                    && string.Equals(settingsHash, settingsHash.ToUpperInvariant(), StringComparison.Ordinal);
            }
            catch
            {
                role = W6100NetworkRole.Unavailable;
                markerGeneration = 0L;
                settingsHash = "";
                legacyMarker = false;
                return false;
            }
        }

        /// <summary>
        /// Places the high-water anchor under the product root instead of next to the settings
        /// file. Its folder is named from the hash of the customer id, and its file name from the
        /// hash of the customer id and installation id. The combined path passes through
        /// W1703DataSeparation.ValidateLocalCStoragePolicy, and that call's result is returned.
        /// </summary>
        private static string SettingsHighWaterPath()
        {
            string namespaceNameHash = Sha256Hex(System.Text.Encoding.UTF8.GetBytes(
                W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
            return W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(W1703DataSeparation.ProductRoot,
                "Netzwerk-Sicherheitsanker", Sha256Hex(System.Text.Encoding.UTF8.GetBytes(W1703EditionConfig.CompatibilityCustomerId)), namespaceNameHash + ".dat"),
                "Schutzanker der Netzwerkeinstellungen");
        }

        /// <summary>
        /// Uses a different label from NetworkSettingsEntropy, so a marker blob cannot be decrypted
        /// as a high-water file, or the reverse.
        /// </summary>
        private static byte[] NetworkSettingsHighWaterEntropy()
        {
            using (var digest = System.Security.Cryptography.SHA256.Create())
            {
                return digest.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                    ProtocolContext + "|NETZWERK-HIGHWATER-1|"
                    + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
            }
        }

        /// <summary>
        /// Reads the high-water anchor in the same strict line format as the marker, but under its
        /// own header and entropy; unlike the marker reader, it has no legacy forms.
        /// </summary>
        private static bool TryReadSettingsHighWater(string path, out W6100NetworkRole role,
            out long highWaterGeneration, out string settingsHash)
        {
            role = W6100NetworkRole.Unavailable;
            highWaterGeneration = 0L;
            settingsHash = "";
            try
            {
                if (!TryReadFileBytesOnce(path, BrowserBodyLimit, out byte[] stored))
                {
                    return false;
                }
                byte[] clear = System.Security.Cryptography.ProtectedData.Unprotect(stored, NetworkSettingsHighWaterEntropy(),
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                string text = new System.Text.UTF8Encoding(false, true).GetString(clear);
                if (text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal))
                {
                    return false;
                }
                string[] lines = text.Substring(0, text.Length - 1).Split('\n');
                if (lines.Length != 5 || lines[0] != "BW-NETZWERK-HIGHWATER-1"
                    || !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal)
                    || !lines[2].StartsWith("Generation=", StringComparison.Ordinal)
                    || !lines[3].StartsWith("Mode=", StringComparison.Ordinal)
                    || !lines[4].StartsWith("SettingsHash=", StringComparison.Ordinal)
                    || !string.Equals(lines[1].Substring("InstallationId=".Length), installationId, StringComparison.Ordinal))
                {
                    return false;
                }
                string generationText = lines[2].Substring("Generation=".Length);
                if (!long.TryParse(generationText, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out highWaterGeneration)
                    || highWaterGeneration < 1L || !string.Equals(generationText,
                        highWaterGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal))
                {
                    return false;
                }
                string modeText = lines[3].Substring("Mode=".Length);
                if (modeText == "Local")
                {
                    role = W6100NetworkRole.Local;
                }
                else if (modeText == "Server")
                {
                    role = W6100NetworkRole.Server;
                }
                else if (modeText == "Client")
                {
                    role = W6100NetworkRole.Client;
                }
                else
                {
                    return false;
                }
                settingsHash = lines[4].Substring("SettingsHash=".Length);
                return settingsHash.Length == 64 && settingsHash.All(Uri.IsHexDigit)
                    && string.Equals(settingsHash, settingsHash.ToUpperInvariant(), StringComparison.Ordinal);
            }
            catch
            {
                role = W6100NetworkRole.Unavailable;
                highWaterGeneration = 0L;
                settingsHash = "";
                return false;
            }
        }

        /// <summary>
        /// Replaces the primary settings file with the mirror's bytes when they match the anchored
        /// hash. The bytes go to a uniquely named temp file first. That file then takes the
        /// primary's place through File.Replace, which keeps the old primary as a rollback file, or
        /// through File.Move when there was no primary. The result is read back against the anchor,
        /// and any failure after the swap puts the rollback back or removes the new file.
        /// </summary>
        private static bool RestoreSettingsFromBackup(string backup, W6100NetworkRole expectedRole,
            long expectedGeneration, string expectedHash)
        {
            string temp = settingsFile + "." + Guid.NewGuid().ToString("N") + ".restore";
            string rollback = settingsFile + "." + Guid.NewGuid().ToString("N") + ".rollback";
            // Whether a primary existed decides both the swap method and how a failed swap is
            // undone.
            bool hadPrimary = File.Exists(settingsFile);
            bool replaced = false;
            try
            {
                if (!TryReadFileBytesOnce(backup, BrowserBodyLimit, out byte[] bytes))
                {
                    return false;
                }
                if (!string.Equals(Sha256Hex(bytes), expectedHash, StringComparison.Ordinal))
                {
                    return false;
                }
                WriteBytesDurably(temp, bytes);
                if (hadPrimary)
                {
                    File.Replace(temp, settingsFile, rollback, true);
                }
                else
                {
                    File.Move(temp, settingsFile);
                }
                replaced = true;
                // Throwing here routes a read-back mismatch into the catch, which undoes the swap.
                if (!SettingsFileMatchesAnchor(settingsFile, expectedRole, expectedGeneration, expectedHash,
                    out W6100NetworkRole ignoredRole, out string ignoredAddress, out string ignoredServer))
                {
                    throw new InvalidDataException("Die Rückleseprüfung der wiederhergestellten Netzwerkeinstellungen ist fehlgeschlagen.");
                }
                // The rollback copy is removed on a best-effort basis; failing to delete it does
                // not turn a good restore into a failure.
                try { if (File.Exists(rollback)) File.Delete(rollback); } catch { }
                return true;
            }
            catch
            {
                // Errors while undoing the swap are swallowed, and false is returned either way.
                try
                {
                    if (replaced && hadPrimary && File.Exists(rollback))
                    {
                        // If the new primary is gone, the rollback is moved into place; otherwise
                        // it replaces the new primary.
                        if (File.Exists(settingsFile)) File.Replace(rollback, settingsFile, null, true);
                        else File.Move(rollback, settingsFile);
                    }
                    else if (replaced && !hadPrimary && File.Exists(settingsFile))
                    {
                        File.Delete(settingsFile);
                    }
                }
                catch { }
                return false;
            }
            finally
            {
                // After a successful Replace or Move the temp file no longer exists, so this only
                // removes it when the swap never happened.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// Does the reverse of RestoreSettingsFromBackup: it rewrites the '.bak' mirror from the
        /// primary when the primary's bytes match the anchored hash. It uses the same temp, swap,
        /// read-back and rollback steps, and one operation id names both the temp and rollback
        /// files.
        /// </summary>
        private static bool RestoreSettingsMirrorFromPrimary(W6100NetworkRole expectedRole,
            long expectedGeneration, string expectedHash)
        {
            string backup = settingsFile + ".bak";
            string operationId = Guid.NewGuid().ToString("N");
            string temp = backup + "." + operationId + ".tmp";
            string rollback = backup + "." + operationId + ".rollback";
            bool hadBackup = File.Exists(backup);
            bool replaced = false;
            try
            {
                if (!TryReadFileBytesOnce(settingsFile, BrowserBodyLimit, out byte[] bytes)
                    || !string.Equals(Sha256Hex(bytes), expectedHash, StringComparison.Ordinal))
                {
                    return false;
                }
                WriteBytesDurably(temp, bytes);
                if (hadBackup)
                {
                    File.Replace(temp, backup, rollback, true);
                }
                else
                {
                    File.Move(temp, backup);
                }
                replaced = true;
                if (!SettingsFileMatchesAnchor(backup, expectedRole, expectedGeneration, expectedHash,
                    out W6100NetworkRole ignoredRole, out string ignoredAddress, out string ignoredServer))
                {
                    throw new InvalidDataException("Die Rückleseprüfung der gespiegelten Netzwerkeinstellungen ist fehlgeschlagen.");
                }
                try { if (File.Exists(rollback)) File.Delete(rollback); } catch { }
                return true;
            }
            catch
            {
                try
                {
                    if (replaced && hadBackup && File.Exists(rollback))
                    {
                        if (File.Exists(backup)) File.Replace(rollback, backup, null, true);
                        else File.Move(rollback, backup);
                    }
                    else if (replaced && !hadBackup && File.Exists(backup))
                    {
                        File.Delete(backup);
                    }
                }
                catch { }
                return false;
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// Builds the version-3 protection marker in the exact layout
        /// TryReadSettingsProtectionMarker expects and protects it with DPAPI under the current
        /// user and the settings entropy. Mode comes from the enum name, which after validation is
        /// 'Local', 'Server' or 'Client'. The hash is uppercased because the reader accepts only
        /// uppercase.
        /// </summary>
        private static byte[] CreateSettingsProtectionMarkerBytes(W6100NetworkRole role, long markerGeneration, string settingsHash)
        {
            ValidateSettingsAnchorValues(role, markerGeneration, settingsHash);
            string clearText = "BW-NETZWERK-EINSTELLUNGEN-PROTECTED-3\n"
                + "InstallationId=" + installationId + "\n"
                + "Generation=" + markerGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n"
                + "Mode=" + role + "\n"
                + "SettingsHash=" + settingsHash.ToUpperInvariant() + "\n";
            return System.Security.Cryptography.ProtectedData.Protect(new System.Text.UTF8Encoding(false, true).GetBytes(clearText),
                NetworkSettingsEntropy(), System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Builds the high-water record in the same layout as the marker, under its own header and
        /// entropy.
        /// </summary>
        private static byte[] CreateSettingsHighWaterBytes(W6100NetworkRole role, long highWaterGeneration, string settingsHash)
        {
            ValidateSettingsAnchorValues(role, highWaterGeneration, settingsHash);
            string clearText = "BW-NETZWERK-HIGHWATER-1\n"
                + "InstallationId=" + installationId + "\n"
                + "Generation=" + highWaterGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n"
                + "Mode=" + role + "\n"
                + "SettingsHash=" + settingsHash.ToUpperInvariant() + "\n";
            return System.Security.Cryptography.ProtectedData.Protect(new System.Text.UTF8Encoding(false, true).GetBytes(clearText),
                NetworkSettingsHighWaterEntropy(), System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Rejects a role other than Local, Server or Client, a generation below 1, or a hash that
        /// is not 64 hex characters. Lowercase hex passes here and is uppercased by the writers.
        /// </summary>
        private static void ValidateSettingsAnchorValues(W6100NetworkRole role, long anchorGeneration, string settingsHash)
        {
            if ((role != W6100NetworkRole.Local && role != W6100NetworkRole.Server && role != W6100NetworkRole.Client)
                || anchorGeneration < 1L || string.IsNullOrWhiteSpace(settingsHash)
                || settingsHash.Length != 64 || !settingsHash.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("Ungültiger Schutzvermerk der Netzwerkeinstellungen.");
            }
        }

        /// <summary>
        /// Moves a prepared temp file onto the target. With a previous file, File.Replace keeps it
        /// as the rollback copy; otherwise a plain move is used, which needs the target to be
        /// absent.
        /// </summary>
        private static void PromotePreparedFile(string temp, string target, string rollback, bool previousExists)
        {
            if (previousExists)
            {
                File.Replace(temp, target, rollback, true);
            }
            else
            {
                File.Move(temp, target);
            }
        }

        /// <summary>
        /// Undoes PromotePreparedFile, and does nothing unless the promotion took place. With a
        /// previous file, the rollback copy is put back, and its absence throws
        /// InvalidDataException; without one, the newly created target is deleted.
        /// </summary>
        private static void RollbackPromotedFile(string target, string rollback, bool previousExists, bool promoted)
        {
            if (!promoted)
            {
                return;
            }
            if (previousExists)
            {
                if (!File.Exists(rollback))
                {
                    throw new InvalidDataException("Die Rollbackdatei fehlt: " + Path.GetFileName(target));
                }
                if (File.Exists(target))
                {
                    File.Replace(rollback, target, null, true);
                }
                else
                {
                    File.Move(rollback, target);
                }
                return;
            }
            if (File.Exists(target))
            {
                File.Delete(target);
            }
        }

        /// <summary>
        /// Checks that a file is still in a recorded earlier state: absent if it had been absent,
        /// or otherwise with the same SHA-256 as the recorded bytes. The read limit grows to the
        /// snapshot's length, so a larger snapshot can still be compared. A null snapshot for an
        /// existing file counts as a mismatch.
        /// </summary>
        private static bool PreviousFileStateMatches(string path, bool previouslyExisted, byte[] previousBytes)
        {
            if (!previouslyExisted)
            {
                return !File.Exists(path);
            }
            return previousBytes != null
                && TryReadFileBytesOnce(path, Math.Max(BrowserBodyLimit, previousBytes.Length), out byte[] actual)
                && string.Equals(Sha256Hex(actual), Sha256Hex(previousBytes), StringComparison.Ordinal);
        }

        /// <summary>
        /// Confirms that a committed generation is fully in place. The marker must be in current
        /// format at that generation, the high-water anchor must agree with it on role, generation
        /// and hash, and both the primary and the '.bak' mirror must match those anchors. A
        /// generation below 1 is rejected without touching the disk.
        /// </summary>
        private static bool TryValidateCommittedSettingsState(long expectedGeneration)
        {
            if (expectedGeneration < 1L)
            {
                return false;
            }
            string highWaterFile = SettingsHighWaterPath();
            return TryReadSettingsProtectionMarker(out W6100NetworkRole markerRole, out long markerGeneration,
                    out string markerHash, out bool legacyMarker)
                && !legacyMarker && markerGeneration == expectedGeneration
                && TryReadSettingsHighWater(highWaterFile, out W6100NetworkRole highWaterRole,
                    out long highWaterGeneration, out string highWaterHash)
                && highWaterRole == markerRole && highWaterGeneration == markerGeneration
                && string.Equals(highWaterHash, markerHash, StringComparison.Ordinal)
                && SettingsFileMatchesAnchor(settingsFile, markerRole, markerGeneration, markerHash,
                    out W6100NetworkRole primaryRole, out string primaryAddress, out string primaryServer)
                && SettingsFileMatchesAnchor(settingsFile + ".bak", markerRole, markerGeneration, markerHash,
                    out W6100NetworkRole backupRole, out string backupAddress, out string backupServer);
        }
    }
}
