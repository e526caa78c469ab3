/*
 * Saves the in-memory set of known workstations as a DPAPI-protected ledger and keeps it
 * consistent across four files: the primary ledger, its .bak mirror, a protected marker and a
 * separately stored high-water anchor. SaveWorkstationLedger first checks the committed state from
 * the last save. It then serializes the entries and protects them for the current user. It binds
 * the new generation to the ledger's hash and to the hash of the server pairing file in both
 * marker and anchor. Each file is staged to a temp file, promoted in a fixed order and read back.
 * On failure every promoted file is rolled back and compared with its prior bytes, and the server
 * is locked by setting configuredRole, activeRole and statusMessage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZenneRia {
	internal static partial class W6100MultiUser {
		/// <summary>
		/// Commits knownWorkstations as workstationLedgerGeneration + 1. Precondition: either a
		/// committed generation above 0 whose files still validate, or no ledger files at all, or a
		/// legacy migration in progress. On success the generation field advances and the migration
		/// flag clears. On failure the server is locked and an exception propagates. Example:
		/// generation 4 with intact files writes "Generation=5".
		/// </summary>
		private static void SaveWorkstationLedger() {
			// The limit is checked before any file work, so an oversized set leaves the disk
			// unchanged.
			if (knownWorkstations.Count > MaximumKnownWorkstations)
				throw new InvalidDataException("Zu viele bekannte MILELOR-Arbeitsplätze.");
			string backupFile = workstationLedgerFile + ".bak";
			string highWaterFile = WorkstationLedgerHighWaterPath();
			// Any one of the four files counts as existing state. A generation of 0 with such
			// state means history that was never loaded, so overwriting it is refused unless a
			// legacy migration is flagged.
			var existingState = File.Exists(workstationLedgerFile) || File.Exists(backupFile) || File.Exists(workstationLedgerMarkerFile) || File.Exists(highWaterFile);
			if (workstationLedgerGeneration > 0L) {
				// Re-validates the on-disk files against the in-memory generation, so changes made
				// outside this save since the last commit stop the overwrite.
				if (!TryValidateCommittedWorkstationLedgerState(workstationLedgerGeneration))
				{
					FailWorkstationLedgerIntegrity();
					throw new InvalidDataException("Die geschützte Arbeitsplatzliste wurde außerhalb der laufenden Transaktion verändert.");
				}
			}
			else if (existingState && !legacyLedgerMigrationInProgress) {
				FailWorkstationLedgerIntegrity();
				throw new InvalidDataException("Eine unvollständige Arbeitsplatzhistorie darf nicht unbemerkt überschrieben werden.");
			}
			// The snapshot holds fresh copies without null entries, so the bytes written and the
			// read-back comparison use the same fixed set.
			var committed = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
			CopyWorkstationLedger(knownWorkstations, committed);
			// checked makes overflow at long.MaxValue throw instead of wrapping to a negative
			// generation.
			long nextGeneration = checked(workstationLedgerGeneration + 1L);
			var payload = new StringBuilder("MILELOR-ARBEITSPLAETZE-2\n");
			payload.Append("Generation=").Append(nextGeneration.ToString(CultureInfo.InvariantCulture)).Append('\n');
			// Sorting gives a stable line order of the form key|LicenseId|ComputerName after the
			// header and generation lines.
			foreach (var kv in committed.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)) {
				if (kv.Value == null)
					throw new InvalidDataException("Ungültiger Eintrag in der Arbeitsplatzliste.");
				payload.Append(kv.Key).Append('|').Append(kv.Value.LicenseId).Append('|').Append(kv.Value.ComputerName).Append('\n');
			}
			// No BOM, and throwOnInvalid is true: an unpaired surrogate in any field makes
			// GetBytes throw before anything is written.
			byte[] encoded = new UTF8Encoding(false, true).GetBytes(payload.ToString());
			byte[] protectedBytes = ProtectedData.Protect(encoded, WorkstationLedgerEntropy(), DataProtectionScope.CurrentUser);
			// The hash covers the protected bytes, not the plaintext, so marker and anchor pin the
			// exact file content that read-back rehashes.
			string newLedgerHash = Sha256Hex(protectedBytes);
			string pairingHash;
			// The pairing hash ties the ledger to the current server pairing file. If that file
			// cannot be read and validated, the save stops before any file is touched.
			if (!TryReadServerPairingHash(out pairingHash))
			{
				FailWorkstationLedgerIntegrity();
				throw new InvalidDataException("Der Server-Paarungscode kann nicht sicher an die Arbeitsplatzliste gebunden werden.");
			}
			byte[] markerBytes = CreateWorkstationLedgerMarkerBytes(nextGeneration, newLedgerHash, pairingHash);
			byte[] highWaterBytes = CreateWorkstationLedgerHighWaterBytes(nextGeneration, newLedgerHash, pairingHash);
			// A fresh GUID per save keeps the temp and rollback names unique, so CreateNew in
			// WriteBytesDurably does not meet leftovers.
			string id = Guid.NewGuid().ToString("N");
			string temp = workstationLedgerFile + "." + id + ".tmp";
			string rollback = workstationLedgerFile + "." + id + ".rollback";
			string mirrorTemp = backupFile + "." + id + ".tmp";
			string mirrorRollback = backupFile + "." + id + ".rollback";
			string markerTemp = workstationLedgerMarkerFile + "." + id + ".tmp";
			string markerRollback = workstationLedgerMarkerFile + "." + id + ".rollback";
			// The anchor's temp and rollback files sit in the anchor's own directory under short
			// prefixed names.
			string highWaterTemp = Path.Combine(Path.GetDirectoryName(highWaterFile), "hwt-" + id + ".tmp");
			string highWaterRollback = Path.Combine(Path.GetDirectoryName(highWaterFile), "hwr-" + id + ".rbk");
			// These existence flags, and the old bytes read below, are what the rollback path
			// restores and compares against.
			bool hadPrimary = File.Exists(workstationLedgerFile);
			bool hadMirror = File.Exists(backupFile);
			bool hadMarker = File.Exists(workstationLedgerMarkerFile);
			bool hadHighWater = File.Exists(highWaterFile);
			bool primaryPromoted = false;
			bool mirrorPromoted = false;
			bool markerPromoted = false;
			bool highWaterPromoted = false;
			byte[] oldPrimary = null;
			byte[] oldMirror = null;
			byte[] oldMarker = null;
			byte[] oldHighWater = null;
			// Caps are 256 KiB for the ledger copies and BrowserBodyLimit for the marker and
			// anchor. An existing file that cannot be read whole within its cap aborts the save,
			// because a later rollback could not be verified.
			if ((hadPrimary && !TryReadFileBytesOnce(workstationLedgerFile, 256 * 1024, out oldPrimary)) ||
				(hadMirror && !TryReadFileBytesOnce(backupFile, 256 * 1024, out oldMirror)) ||
				(hadMarker && !TryReadFileBytesOnce(workstationLedgerMarkerFile, BrowserBodyLimit, out oldMarker)) ||
				(hadHighWater && !TryReadFileBytesOnce(highWaterFile, BrowserBodyLimit, out oldHighWater)))
			{
				FailWorkstationLedgerIntegrity();
				throw new InvalidDataException("Der vorherige Arbeitsplatzlisten-Zustand kann nicht sicher gelesen werden.");
			}
			try {
				// All four temp files are written and flushed before any promotion, so a write
				// failure leaves the live files untouched.
				Directory.CreateDirectory(Path.GetDirectoryName(highWaterFile));
				WriteBytesDurably(temp, protectedBytes);
				WriteBytesDurably(mirrorTemp, protectedBytes);
				WriteBytesDurably(markerTemp, markerBytes);
				WriteBytesDurably(highWaterTemp, highWaterBytes);
				// Promotion order is primary, mirror, marker, anchor, and each is read back before
				// the next. Until the anchor lands it still names the old generation, so
				// TryValidateCommittedWorkstationLedgerState rejects a half-finished commit.
				PromotePreparedFile(temp, workstationLedgerFile, rollback, hadPrimary);
				primaryPromoted = true;
				Dictionary<string, W6100KnownWorkstation> verifiedPrimary;
				// Read-back decrypts and parses the promoted file and compares it with the
				// snapshot, catching a write that landed but does not decode to the same entries.
				if (!WorkstationLedgerFileMatchesAnchor(workstationLedgerFile, nextGeneration, newLedgerHash, out verifiedPrimary) || !WorkstationLedgersEqual(committed, verifiedPrimary))
					throw new InvalidDataException("Die Rückleseprüfung der geschützten Arbeitsplatzliste ist fehlgeschlagen.");
				PromotePreparedFile(mirrorTemp, backupFile, mirrorRollback, hadMirror);
				mirrorPromoted = true;
				if (!WorkstationLedgerFileMatchesAnchor(backupFile, nextGeneration, newLedgerHash, out verifiedPrimary) || !WorkstationLedgersEqual(committed, verifiedPrimary))
					throw new InvalidDataException("Die Rückleseprüfung des Spiegels der Arbeitsplatzliste ist fehlgeschlagen.");
				PromotePreparedFile(markerTemp, workstationLedgerMarkerFile, markerRollback, hadMarker);
				markerPromoted = true;
				long markerGeneration;
				string markerHash;
				string markerPairing;
				bool markerLegacy;
				// A legacy marker is rejected here even though the reader accepts one, because
				// this save writes only the version 3 format.
				if (!TryReadWorkstationLedgerMarker(out markerGeneration, out markerHash, out markerPairing, out markerLegacy) ||
					markerLegacy || markerGeneration != nextGeneration || !string.Equals(markerHash, newLedgerHash, StringComparison.Ordinal) ||
					!string.Equals(markerPairing, pairingHash, StringComparison.Ordinal))
					throw new InvalidDataException("Die Rückleseprüfung des Arbeitsplatzlisten-Markers ist fehlgeschlagen.");
				PromotePreparedFile(highWaterTemp, highWaterFile, highWaterRollback, hadHighWater);
				highWaterPromoted = true;
				// The final check also runs the full committed-state validation for the new
				// generation, rereading the pairing file, marker, anchor and both ledger copies.
				if (!TryReadWorkstationLedgerHighWater(highWaterFile, out markerGeneration, out markerHash, out markerPairing) ||
					markerGeneration != nextGeneration || !string.Equals(markerHash, newLedgerHash, StringComparison.Ordinal) ||
					!string.Equals(markerPairing, pairingHash, StringComparison.Ordinal) ||
					!TryValidateCommittedWorkstationLedgerState(nextGeneration))
					throw new InvalidDataException("Die Rückleseprüfung des unabhängigen Arbeitsplatzlisten-Ankers ist fehlgeschlagen.");
				// In-memory state changes only after every file has been verified.
				workstationLedgerGeneration = nextGeneration;
				legacyLedgerMigrationInProgress = false;
				// Rollback images are deleted only after the commit. Failed deletions are ignored,
				// because the committed state is already valid.
				try { if (File.Exists(rollback)) File.Delete(rollback); } catch {}
				try { if (File.Exists(mirrorRollback)) File.Delete(mirrorRollback); } catch {}
				try { if (File.Exists(markerRollback)) File.Delete(markerRollback); } catch {}
				try { if (File.Exists(highWaterRollback)) File.Delete(highWaterRollback); } catch {}
				return;
			} catch (Exception saveError) {
				// Rollback runs in reverse promotion order, each step in its own try so one
				// failure does not skip the rest. Only the first rollback error is kept.
				Exception rollbackError = null;
				try { RollbackPromotedFile(highWaterFile, highWaterRollback, hadHighWater, highWaterPromoted); }
				catch (Exception exception) { rollbackError = exception; }
				try { RollbackPromotedFile(workstationLedgerMarkerFile, markerRollback, hadMarker, markerPromoted); }
				catch (Exception exception) { if (rollbackError == null) rollbackError = exception; }
				try { RollbackPromotedFile(backupFile, mirrorRollback, hadMirror, mirrorPromoted); }
				catch (Exception exception) { if (rollbackError == null) rollbackError = exception; }
				try { RollbackPromotedFile(workstationLedgerFile, rollback, hadPrimary, primaryPromoted); }
				catch (Exception exception) { if (rollbackError == null) rollbackError = exception; }
				// Even when every rollback call succeeds, each file must match the bytes, or the
				// absence, captured before the save.
				if (rollbackError == null) {
					if (!PreviousFileStateMatches(workstationLedgerFile, hadPrimary, oldPrimary) || !PreviousFileStateMatches(backupFile, hadMirror, oldMirror) || !PreviousFileStateMatches(workstationLedgerMarkerFile, hadMarker, oldMarker) || !PreviousFileStateMatches(highWaterFile, hadHighWater, oldHighWater))
						rollbackError = new InvalidDataException("Die Rückleseprüfung des zurückgesetzten Arbeitsplatzlisten-Zustands ist fehlgeschlagen.");
				}
				// Both branches lock the server the same way. An unverified rollback wraps the
				// save error as the inner exception; otherwise the save error is rethrown
				// unchanged.
				if (rollbackError != null) {
					StopServer();
					configuredRole = W6100NetworkRole.Server;
					activeRole = W6100NetworkRole.Unavailable;
					statusMessage = "SERVER GESPERRT – die geschützte Arbeitsplatzliste ist in einem unbekannten Zustand.";
					throw new InvalidDataException("Die geschützte Arbeitsplatzliste konnte weder gespeichert noch sicher zurückgesetzt werden: " + rollbackError.Message, saveError);
				}
				StopServer();
				configuredRole = W6100NetworkRole.Server;
				activeRole = W6100NetworkRole.Unavailable;
				statusMessage = "SERVER GESPERRT – die geschützte Arbeitsplatzliste konnte nicht sicher gespeichert werden.";
				throw;
			} finally {
				// Deletes any temp file still present on every exit path.
				try { if (File.Exists(temp)) File.Delete(temp); } catch {}
				try { if (File.Exists(mirrorTemp)) File.Delete(mirrorTemp); } catch {}
				try { if (File.Exists(markerTemp)) File.Delete(markerTemp); } catch {}
				try { if (File.Exists(highWaterTemp)) File.Delete(highWaterTemp); } catch {}
			}
		}

		/// <summary>
		/// Shared lockout used before integrity exceptions: it stops the server and keeps
		/// configuredRole as Server while activeRole becomes Unavailable.
		/// </summary>
		private static void FailWorkstationLedgerIntegrity() {
			StopServer();
			configuredRole = W6100NetworkRole.Server;
			activeRole = W6100NetworkRole.Unavailable;
			statusMessage = "SERVER GESPERRT – die geschützte Arbeitsplatzliste besitzt keinen sicheren Zustand.";
		}

		/// <summary>
		/// Clears the target first, so it ends up with exactly the source's non-null entries as new
		/// instances. Add uses the target's comparer, so keys that collide under it throw
		/// ArgumentException.
		/// </summary>
		private static void CopyWorkstationLedger(Dictionary<string, W6100KnownWorkstation> source, Dictionary<string, W6100KnownWorkstation> target) {
			target.Clear();
			foreach (var item in source) {
				if (item.Value == null) continue;
				target.Add(item.Key, new W6100KnownWorkstation { LicenseId = item.Value.LicenseId, ComputerName = item.Value.ComputerName });
			}
		}

		/// <summary>
		/// Order-independent comparison: the counts must match and every left key must find a
		/// non-null right value. License IDs compare ordinally and computer names ignoring case. A
		/// null dictionary or null value counts as unequal.
		/// </summary>
		private static bool WorkstationLedgersEqual(Dictionary<string, W6100KnownWorkstation> left, Dictionary<string, W6100KnownWorkstation> right) {
			if (left == null || right == null || left.Count != right.Count) return false;
			foreach (var item in left) {
				W6100KnownWorkstation otherValue;
				if (item.Value == null || !right.TryGetValue(item.Key, out otherValue) || otherValue == null ||
					!string.Equals(item.Value.LicenseId, otherValue.LicenseId, StringComparison.Ordinal) ||
					!string.Equals(item.Value.ComputerName, otherValue.ComputerName, StringComparison.OrdinalIgnoreCase))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Entropy comes from a fixed label, the customer id and installationId, so ledger and
		/// marker blobs made for another installation fail Unprotect. The marker reuses this
		/// entropy.
		/// </summary>
		private static byte[] WorkstationLedgerEntropy() {
			using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes("ZenneRia|Mehrplatz|Generation3|ARBEITSPLAETZE-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
		}

		/// <summary>
		/// Succeeds only if the file reads within 256 KiB, its SHA-256 hex equals expectedHash
		/// ordinally, and it parses as non-legacy with the expected generation. On any failure
		/// loaded is a new empty dictionary, never null.
		/// </summary>
		private static bool WorkstationLedgerFileMatchesAnchor(string path, long expectedGeneration, string expectedHash, out Dictionary<string, W6100KnownWorkstation> loaded) {
			try {
				byte[] bytes;
				if (!TryReadFileBytesOnce(path, 256 * 1024, out bytes) || !string.Equals(Sha256Hex(bytes), expectedHash, StringComparison.Ordinal)) {
					loaded = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
					return false;
				}
				long generation;
				bool boundLegacy;
				if (!TryReadWorkstationLedgerBytes(bytes, out loaded, out generation, out boundLegacy) || boundLegacy || generation != expectedGeneration) {
					loaded = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
					return false;
				}
				return true;
			} catch {
				loaded = new Dictionary<string, W6100KnownWorkstation>(StringComparer.OrdinalIgnoreCase);
				return false;
			}
		}

		/// <summary>
		/// Copies the backup's bytes over the primary only if their hash equals expectedHash. The
		/// copy is staged, swapped in with File.Replace, which keeps the old primary as the
		/// rollback file, and read back. If a check fails after promotion, the old primary is put
		/// back or a newly created primary is deleted. Errors during that undo are swallowed and
		/// false is returned.
		/// </summary>
		private static bool RestoreWorkstationLedgerFromBackup(string backup, long expectedGeneration, string expectedHash) {
			string id = Guid.NewGuid().ToString("N");
			string staging = workstationLedgerFile + "." + id + ".restore";
			string rollback = workstationLedgerFile + "." + id + ".rollback";
			bool hadPrimary = File.Exists(workstationLedgerFile);
			bool promoted = false;
			try {
				byte[] bytes;
				if (!TryReadFileBytesOnce(backup, 256 * 1024, out bytes))
					return false;
				if (!string.Equals(Sha256Hex(bytes), expectedHash, StringComparison.Ordinal))
					return false;
				WriteBytesDurably(staging, bytes);
				// File.Replace needs an existing destination, so Move is used when there is no
				// primary.
				if (hadPrimary) File.Replace(staging, workstationLedgerFile, rollback, true);
				else File.Move(staging, workstationLedgerFile);
				promoted = true;
				Dictionary<string, W6100KnownWorkstation> restored;
				if (!WorkstationLedgerFileMatchesAnchor(workstationLedgerFile, expectedGeneration, expectedHash, out restored))
					throw new InvalidDataException("Die Rückleseprüfung der wiederhergestellten Arbeitsplatzliste ist fehlgeschlagen.");
				try { if (File.Exists(rollback)) File.Delete(rollback); } catch {}
				return true;
			} catch {
				try {
					if (promoted && hadPrimary && File.Exists(rollback)) {
						// The replaced primary is retained as the rollback
						// image; restore that file.
						if (File.Exists(workstationLedgerFile)) File.Replace(rollback, workstationLedgerFile, null, true);
						else File.Move(rollback, workstationLedgerFile);
					}
					else if (promoted && !hadPrimary && File.Exists(workstationLedgerFile)) File.Delete(workstationLedgerFile);
				} catch {}
				return false;
			}
			finally {
				try { if (File.Exists(staging)) File.Delete(staging); } catch {}
			}
		}

		/// <summary>
		/// Mirror counterpart of the restore above: rebuilds .bak from the primary under the same
		/// hash check, staging, replace and read-back rules.
		/// </summary>
		private static bool RestoreWorkstationLedgerMirrorFromPrimary(long expectedGeneration, string expectedHash) {
			string mirror = workstationLedgerFile + ".bak";
			string id = Guid.NewGuid().ToString("N");
			string staging = mirror + "." + id + ".tmp";
			string rollback = mirror + "." + id + ".rollback";
			bool hadMirror = File.Exists(mirror);
			bool promoted = false;
			try {
				byte[] bytes;
				if (!TryReadFileBytesOnce(workstationLedgerFile, 256 * 1024, out bytes))
					return false;
				if (!string.Equals(Sha256Hex(bytes), expectedHash, StringComparison.Ordinal))
					return false;
				WriteBytesDurably(staging, bytes);
				if (hadMirror) File.Replace(staging, mirror, rollback, true);
				else File.Move(staging, mirror);
				promoted = true;
				Dictionary<string, W6100KnownWorkstation> restored;
				if (!WorkstationLedgerFileMatchesAnchor(mirror, expectedGeneration, expectedHash, out restored))
					throw new InvalidDataException("Die Rückleseprüfung des wiederhergestellten Arbeitsplatzspiegels ist fehlgeschlagen.");
				try { if (File.Exists(rollback)) File.Delete(rollback); } catch {}
				return true;
			} catch {
				try {
					if (promoted && hadMirror && File.Exists(rollback)) {
						if (File.Exists(mirror)) File.Replace(rollback, mirror, null, true);
						else File.Move(rollback, mirror);
					} else if (promoted && !hadMirror && File.Exists(mirror)) File.Delete(mirror);
				} catch {}
				return false;
			} finally {
				try { if (File.Exists(staging)) File.Delete(staging); } catch {}
			}
		}

		/// <summary>
		/// The directory and file names are SHA-256 hex of the customer id, and of the customer id
		/// plus installationId and a label. This puts the anchor under ProductRoot, apart from the
		/// ledger, and the path goes through ValidateLocalCStoragePolicy.
		/// </summary>
		private static string WorkstationLedgerHighWaterPath() {
			string identity = Sha256Hex(Encoding.UTF8.GetBytes(W1703EditionConfig.CompatibilityCustomerId));
			string name = Sha256Hex(Encoding.UTF8.GetBytes(W1703EditionConfig.CompatibilityCustomerId + "|" + installationId + "|LEDGER"));
			return W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(W1703DataSeparation.ProductRoot, "Server-Sicherheitsanker", identity, name + ".dat"), "Schutzanker der Arbeitsplatzliste");
		}

		/// <summary>
		/// Uses a different label from WorkstationLedgerEntropy, so a marker blob cannot be
		/// unprotected as an anchor or the reverse.
		/// </summary>
		private static byte[] WorkstationLedgerHighWaterEntropy() {
			using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes("ZenneRia|Mehrplatz|Generation3|ARBEITSPLAETZE-HIGHWATER-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
		}

		/// <summary>
		/// Rejects a generation below 1 and any hash that is not exactly 64 hex characters. It
		/// throws rather than returning false, because its callers are building data to write.
		/// </summary>
		private static void ValidateWorkstationLedgerAnchorValues(long ledgerGeneration, string ledgerHash, string pairingHash) {
			if (ledgerGeneration < 1L ||
				string.IsNullOrWhiteSpace(ledgerHash) || ledgerHash.Length != 64 || !ledgerHash.All(Uri.IsHexDigit) ||
				string.IsNullOrWhiteSpace(pairingHash) || pairingHash.Length != 64 || !pairingHash.All(Uri.IsHexDigit))
				throw new InvalidDataException("Ungültiger Schutzvermerk der Arbeitsplatzliste.");
		}

		/// <summary>
		/// Marker and anchor carry the same fields and differ only in header and entropy. Hashes
		/// are uppercased because both readers accept only uppercase hex.
		/// </summary>
		private static byte[] CreateWorkstationLedgerMarkerBytes(long ledgerGeneration, string ledgerHash, string pairingHash) {
			ValidateWorkstationLedgerAnchorValues(ledgerGeneration, ledgerHash, pairingHash);
			string payload = "MILELOR-ARBEITSPLAETZE-PROTECTED-3\nInstallationId=" + installationId + "\nGeneration=" +
				ledgerGeneration.ToString(CultureInfo.InvariantCulture) + "\nLedgerHash=" + ledgerHash.ToUpperInvariant() +
				"\nPairingHash=" + pairingHash.ToUpperInvariant() + "\n";
			return ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(payload), WorkstationLedgerEntropy(), DataProtectionScope.CurrentUser);
		}

		private static byte[] CreateWorkstationLedgerHighWaterBytes(long ledgerGeneration, string ledgerHash, string pairingHash) {
			ValidateWorkstationLedgerAnchorValues(ledgerGeneration, ledgerHash, pairingHash);
			string payload = "MILELOR-ARBEITSPLAETZE-HIGHWATER-1\nInstallationId=" + installationId + "\nGeneration=" +
				ledgerGeneration.ToString(CultureInfo.InvariantCulture) + "\nLedgerHash=" + ledgerHash.ToUpperInvariant() +
				"\nPairingHash=" + pairingHash.ToUpperInvariant() + "\n";
			return ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(payload), WorkstationLedgerHighWaterEntropy(), DataProtectionScope.CurrentUser);
		}

		/// <summary>
		/// All outputs reset to 0 or empty on any failure. The version 1 and 2 headers return true
		/// with only legacyMarker set, so callers must test legacyMarker before using the values.
		/// Version 3 needs exactly five lines split on \n, no \r, a trailing newline and a matching
		/// installationId.
		/// </summary>
		private static bool TryReadWorkstationLedgerMarker(out long ledgerGeneration, out string ledgerHash, out string pairingHash, out bool legacyMarker) {
			ledgerGeneration = 0L;
			ledgerHash = "";
			pairingHash = "";
			legacyMarker = false;
			try {
				byte[] encoded;
				if (!TryReadFileBytesOnce(workstationLedgerMarkerFile, BrowserBodyLimit, out encoded))
					return false;
				byte[] decoded = ProtectedData.Unprotect(encoded, WorkstationLedgerEntropy(), DataProtectionScope.CurrentUser);
				string payload = new UTF8Encoding(false, true).GetString(decoded);
				if (payload == "MILELOR-ARBEITSPLAETZE-PROTECTED-1") { legacyMarker = true; return true; }
				if (payload.StartsWith("MILELOR-ARBEITSPLAETZE-PROTECTED-2\n", StringComparison.Ordinal)) { legacyMarker = true; return true; }
				if (payload.IndexOf('\r') >= 0 || !payload.EndsWith("\n", StringComparison.Ordinal)) return false;
				var lines = payload.Substring(0, payload.Length - 1).Split('\n');
				if (lines.Length != 5 || lines[0] != "MILELOR-ARBEITSPLAETZE-PROTECTED-3" || !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) ||
					!lines[2].StartsWith("Generation=", StringComparison.Ordinal) || !lines[3].StartsWith("LedgerHash=", StringComparison.Ordinal) ||
					!lines[4].StartsWith("PairingHash=", StringComparison.Ordinal) ||
					!string.Equals(lines[1].Substring("InstallationId=".Length), installationId, StringComparison.Ordinal))
					return false;
				// NumberStyles.None plus the round-trip comparison accept only canonical digits:
				// "5" passes, while "05", "+5" and " 5" fail.
				if (!long.TryParse(lines[2].Substring("Generation=".Length), NumberStyles.None, CultureInfo.InvariantCulture, out ledgerGeneration) ||
					ledgerGeneration < 1L || !string.Equals(lines[2].Substring("Generation=".Length), ledgerGeneration.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
					return false;
				ledgerHash = lines[3].Substring("LedgerHash=".Length);
				pairingHash = lines[4].Substring("PairingHash=".Length);
				// Both hashes must be 64 uppercase hex characters; lowercase hex is rejected.
				return ledgerHash.Length == 64 && ledgerHash.All(Uri.IsHexDigit) && string.Equals(ledgerHash, ledgerHash.ToUpperInvariant(), StringComparison.Ordinal) &&
					pairingHash.Length == 64 && pairingHash.All(Uri.IsHexDigit) && string.Equals(pairingHash, pairingHash.ToUpperInvariant(), StringComparison.Ordinal);
			} catch {
				ledgerGeneration = 0L;
				ledgerHash = "";
				pairingHash = "";
				legacyMarker = false;
				return false;
			}
		}

		/// <summary>
		/// Same rules as the version 3 marker, but with the anchor header, its own entropy and a
		/// caller-given path; no legacy formats are accepted.
		/// </summary>
		private static bool TryReadWorkstationLedgerHighWater(string path, out long ledgerGeneration, out string ledgerHash, out string pairingHash) {
			ledgerGeneration = 0L;
			ledgerHash = "";
			pairingHash = "";
			try {
				byte[] encoded;
				if (!TryReadFileBytesOnce(path, BrowserBodyLimit, out encoded)) return false;
				byte[] decoded = ProtectedData.Unprotect(encoded, WorkstationLedgerHighWaterEntropy(), DataProtectionScope.CurrentUser);
				string payload = new UTF8Encoding(false, true).GetString(decoded);
				if (payload.IndexOf('\r') >= 0 || !payload.EndsWith("\n", StringComparison.Ordinal)) return false;
				var lines = payload.Substring(0, payload.Length - 1).Split('\n');
				if (lines.Length != 5 || lines[0] != "MILELOR-ARBEITSPLAETZE-HIGHWATER-1" || !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) ||
					!lines[2].StartsWith("Generation=", StringComparison.Ordinal) || !lines[3].StartsWith("LedgerHash=", StringComparison.Ordinal) ||
					!lines[4].StartsWith("PairingHash=", StringComparison.Ordinal) ||
					!string.Equals(lines[1].Substring("InstallationId=".Length), installationId, StringComparison.Ordinal))
					return false;
				if (!long.TryParse(lines[2].Substring("Generation=".Length), NumberStyles.None, CultureInfo.InvariantCulture, out ledgerGeneration) ||
					ledgerGeneration < 1L || !string.Equals(lines[2].Substring("Generation=".Length), ledgerGeneration.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
					return false;
				ledgerHash = lines[3].Substring("LedgerHash=".Length);
				pairingHash = lines[4].Substring("PairingHash=".Length);
				return ledgerHash.Length == 64 && ledgerHash.All(Uri.IsHexDigit) && string.Equals(ledgerHash, ledgerHash.ToUpperInvariant(), StringComparison.Ordinal) &&
					pairingHash.Length == 64 && pairingHash.All(Uri.IsHexDigit) && string.Equals(pairingHash, pairingHash.ToUpperInvariant(), StringComparison.Ordinal);
			} catch { ledgerGeneration = 0L; ledgerHash = ""; pairingHash = ""; return false; }
		}

		/// <summary>
		/// The decrypted code must pass the length and alphabet checks, but the hash is taken over
		/// the encrypted file bytes. Any change to those bytes therefore changes the hash the
		/// ledger is bound to.
		/// </summary>
		private static bool TryReadServerPairingHash(out string pairingHash) {
			pairingHash = "";
			try {
				byte[] encoded;
				if (!TryReadFileBytesOnce(serverPairingFile, BrowserBodyLimit, out encoded)) return false;
				byte[] plain = ProtectedData.Unprotect(encoded, PairingEntropy("SERVER"), DataProtectionScope.CurrentUser);
				string stored = NormalizePairingCode(new UTF8Encoding(false, true).GetString(plain));
				if (stored.Length != PairingCodeLength || stored.Any(c => PairingAlphabet.IndexOf(c) < 0)) return false;
				pairingHash = Sha256Hex(encoded);
				return true;
			} catch { pairingHash = ""; return false; }
		}

		/// <summary>
		/// Holds only when: the marker is version 3 at expectedGeneration; the anchor agrees with
		/// it on generation, ledger hash and pairing hash; the current pairing file hashes to that
		/// same value; and both primary and mirror match the marker's generation and hash. A
		/// generation below 1 fails at once.
		/// </summary>
		private static bool TryValidateCommittedWorkstationLedgerState(long expectedGeneration) {
			if (expectedGeneration < 1L) return false;
			long markerGeneration;
			string markerLedgerHash;
			string markerPairingHash;
			bool markerLegacy;
			long anchorGeneration;
			string anchorLedgerHash;
			string anchorPairingHash;
			string currentPairingHash;
			Dictionary<string, W6100KnownWorkstation> ignored;
			if (!TryReadWorkstationLedgerMarker(out markerGeneration, out markerLedgerHash, out markerPairingHash, out markerLegacy) ||
				markerLegacy || markerGeneration != expectedGeneration ||
				!TryReadWorkstationLedgerHighWater(WorkstationLedgerHighWaterPath(), out anchorGeneration, out anchorLedgerHash, out anchorPairingHash) ||
				anchorGeneration != markerGeneration || !string.Equals(anchorLedgerHash, markerLedgerHash, StringComparison.Ordinal) ||
				!string.Equals(anchorPairingHash, markerPairingHash, StringComparison.Ordinal) ||
				!TryReadServerPairingHash(out currentPairingHash) || !string.Equals(currentPairingHash, markerPairingHash, StringComparison.Ordinal))
				return false;
			string backupFile = workstationLedgerFile + ".bak";
			return WorkstationLedgerFileMatchesAnchor(workstationLedgerFile, markerGeneration, markerLedgerHash, out ignored) &&
				WorkstationLedgerFileMatchesAnchor(backupFile, markerGeneration, markerLedgerHash, out ignored);
		}

		/// <summary>
		/// CreateNew fails if the path already exists. Flush(true) also flushes operating-system
		/// buffers to disk before the stream closes.
		/// </summary>
		private static void WriteBytesDurably(string path, byte[] bytes) {
			using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
				stream.Write(bytes, 0, bytes.Length);
				stream.Flush(true);
			}
		}

		/// <summary>
		/// FileShare.Read blocks writers while the file is open. Any exception yields false with
		/// bytes left null.
		/// </summary>
		private static bool TryReadFileBytesOnce(string path, int maximumBytes, out byte[] bytes) {
			bytes = null;
			try {
				if (string.IsNullOrWhiteSpace(path) || maximumBytes <= 0) return false;
				using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
					return TryReadOpenStreamBytes(stream, maximumBytes, out bytes);
			} catch { bytes = null; return false; }
		}

		/// <summary>
		/// Rejects empty files and files over the cap; for example, a 262145-byte file fails a 256
		/// KiB cap. A read returning 0 before Length bytes fails, and the trailing ReadByte check
		/// fails if more data follows.
		/// </summary>
		private static bool TryReadOpenStreamBytes(FileStream stream, int maximumBytes, out byte[] bytes) {
			bytes = null;
			try {
				if (stream == null || !stream.CanRead || maximumBytes <= 0) return false;
				if (stream.Length <= 0 || stream.Length > maximumBytes) return false;
				stream.Position = 0L;
				var result = new byte[checked((int)stream.Length)];
				int offset = 0;
				while (offset < result.Length) {
					int read = stream.Read(result, offset, result.Length - offset);
					if (read <= 0) return false;
					offset += read;
				}
				if (stream.ReadByte() != -1) return false;
				bytes = result;
				return true;
			} catch { bytes = null; return false; }
		}

		/// <summary>
		/// Filled by the cryptographic random generator; a count of 0 gives an empty array.
		/// </summary>
		private static byte[] RandomBytes(int count) {
			var result = new byte[count];
			using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(result);
			return result;
		}

		/// <summary>
		/// 16 random bytes rendered as 32 uppercase hex characters once BitConverter's dashes are
		/// removed.
		/// </summary>
		private static string NewNonce() { return BitConverter.ToString(RandomBytes(16)).Replace("-", ""); }

		/// <summary>
		/// HMAC-SHA256 over ProtocolContext and a fixed label under the given key, so the same key
		/// always yields the same 64-character uppercase hex ID.
		/// </summary>
		private static string ComputeServerId(byte[] key) {
			using (var mac = new HMACSHA256(key))
				return BitConverter.ToString(mac.ComputeHash(Encoding.UTF8.GetBytes(ProtocolContext + "|MILELOR-MEHRPLATZ-5|SERVER-ID"))).Replace("-", "");
		}

		/// <summary>
		/// Accepts hex digits of either case, unlike the uppercase rule of the ledger readers.
		/// </summary>
		private static bool IsValidServerId(string value) {
			return value != null && value.Length == 64 && value.All(Uri.IsHexDigit);
		}
	}
}
