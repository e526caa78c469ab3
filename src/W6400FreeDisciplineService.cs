/*
 * Keeps a caller-owned list of discipline records and the identity data on each one: a permanent
 * id, the owning customer, a revision number and a hash of the fields that decide rules and
 * scoring. Edits, hiding and restoring change that list in place, and the current customer is read
 * from the edition configuration on every call. Export writes the visible records to a JSON
 * exchange file with a hash per record and one over the whole file. Import checks the whole file
 * before it touches anything, then merges it record by record and returns the tallies and messages
 * for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// Outcome of a discipline exchange import: counts, conflicts that were not applied and one
    /// message per noteworthy record.
    /// </summary>
    internal sealed class W6400DisciplineImportResult
    {
        /// <summary>
        /// Each incoming record that Import processes raises exactly one of these five counters, so
        /// together they add up to the number of records in the file.
        /// </summary>
        internal int Added;
        internal int Updated;
        internal int Unchanged;
        internal int Skipped;
        internal int Conflicts;
        /// <summary>
        /// Filled only for skipped, updated and conflicting records; added and unchanged records
        /// are counted but get no message.
        /// </summary>
        internal List<string> Messages = new List<string>();

        internal string ToDisplayText()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(W500Localization.ProgramText("Neu übernommen") + ": " + Added.ToString(CultureInfo.InvariantCulture));
            text.AppendLine(W500Localization.ProgramText("Aktualisiert") + ": " + Updated.ToString(CultureInfo.InvariantCulture));
            text.AppendLine(W500Localization.ProgramText("Unverändert") + ": " + Unchanged.ToString(CultureInfo.InvariantCulture));
            text.AppendLine(W500Localization.ProgramText("Übersprungen") + ": " + Skipped.ToString(CultureInfo.InvariantCulture));
            text.AppendLine(W500Localization.ProgramText("Konflikte (nicht übernommen)") + ": " + Conflicts.ToString(CultureInfo.InvariantCulture));
            // The blank line and the bullet list appear only when there is at least one message,
            // and TrimEnd drops the newline left by the last AppendLine.
            if (Messages.Count > 0)
            {
                text.AppendLine();
                foreach (string message in Messages) text.AppendLine("• " + message);
            }
            return text.ToString().TrimEnd();
        }
    }

    /// <summary>
    /// Identity, editing, visibility and .wfd exchange of free (own) disciplines. Every discipline
    /// carries a permanent DisciplineId and the customer that created it. Changing the rules or
    /// scoring of another customer's discipline creates an own variant that points back to its
    /// origin instead of altering the original.
    /// </summary>
    internal static class W6400FreeDisciplineService
    {
        /// <summary>
        /// Written as the root "Format" value on export; Import rejects any file whose value is not
        /// exactly equal to this text.
        /// </summary>
        internal const string ExchangeFormat = "MILELOR-FREIE-DISZIPLINEN-1";
        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes, the largest exchange file Import will read.
        /// </summary>
        private const long MaximumExchangeSize = 5L * 1024L * 1024L;

        /// <summary>
        /// Null becomes an empty string. If no customer is configured, IsOwnedByCurrentCustomer is
        /// false for every record that has an owner, and new ids get the LOKAL prefix from
        /// NewDisciplineId.
        /// </summary>
        private static string CurrentCustomer { get { return (W1703EditionConfig.CustomerId ?? "").Trim(); } }

        /// <summary>
        /// Fills missing identity data: record id, DisciplineId, owner (a record without owner was
        /// created in this installation), revision, source and status.
        /// </summary>
        internal static void EnsureMetadata(CustomDisciplineRecord record)
        {
            if (record == null) return;
            if (string.IsNullOrWhiteSpace(record.Id)) record.Id = Guid.NewGuid().ToString("N");
            // The owner is set before the DisciplineId because NewDisciplineId takes its prefix
            // from it.
            if (string.IsNullOrWhiteSpace(record.OwnerCustomerId)) record.OwnerCustomerId = CurrentCustomer;
            if (string.IsNullOrWhiteSpace(record.DisciplineId)) record.DisciplineId = NewDisciplineId(record.OwnerCustomerId);
            // A Revision of zero or below becomes 1, so the +1 steps elsewhere start from 2.
            if (record.Revision < 1) record.Revision = 1;
            if (string.IsNullOrWhiteSpace(record.SourceSystem)) record.SourceSystem = "BW";
            if (string.IsNullOrWhiteSpace(record.RecordStatus)) record.RecordStatus = "aktiv";
        }

        /// <summary>
        /// True when any record still lacks its DisciplineId or owner, so loading must save the
        /// identities EnsureMetadata assigns.
        /// </summary>
        internal static bool RequiresMetadataMigration(List<CustomDisciplineRecord> records)
        {
            // Only DisciplineId and owner trigger this. A missing Id, revision, source or status
            // is filled in memory but does not mark the list as needing a save, and a null list
            // gives false.
            return records != null && records.Any(x => x != null && (string.IsNullOrWhiteSpace(x.DisciplineId) || string.IsNullOrWhiteSpace(x.OwnerCustomerId)));
        }

        /// <summary>
        /// The record was created by the customer of this installation.
        /// </summary>
        internal static bool IsOwnedByCurrentCustomer(CustomDisciplineRecord record)
        {
            return record != null && !string.IsNullOrWhiteSpace(record.OwnerCustomerId) && string.Equals(record.OwnerCustomerId.Trim(), CurrentCustomer, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Filter for "only mine": own records and records without owner yet (created here before
        /// disciplines had identities).
        /// </summary>
        internal static bool IsSubmittedByCurrentCustomer(CustomDisciplineRecord record)
        {
            // Unlike IsOwnedByCurrentCustomer, a blank owner counts as a match here.
            return record != null && (string.IsNullOrWhiteSpace(record.OwnerCustomerId) || IsOwnedByCurrentCustomer(record));
        }

        /// <summary>
        /// SHA-256 over everything that decides rules and scoring (weapon, equipment, distance,
        /// series, shots, maximum per shot, time, position, target face, rule version). Code, name
        /// and note are labels and do not count.
        /// </summary>
        internal static string SemanticHash(CustomDisciplineRecord record)
        {
            if (record == null) return "";
            // Every text field is trimmed, so surrounding spaces do not change the hash, but
            // differences in letter case do. MaxPerShot keeps one to four decimals: 10 becomes
            // "10.0" and 9.87654 becomes "9.8765". Two values that differ only after the fourth
            // decimal therefore hash the same.
            string text = string.Join("\n", new[]
            {
                Clean(record.WeaponType), Clean(record.Caliber), Clean(record.Distance),
                record.SeriesCount.ToString(CultureInfo.InvariantCulture), record.ShotsPerSeries.ToString(CultureInfo.InvariantCulture),
                record.MaxPerShot.ToString("0.0###", CultureInfo.InvariantCulture), Clean(record.TimeText), Clean(record.Position), Clean(record.Target), Clean(record.RuleVersion)
            });
            return W1101Exchange.Hash(text);
        }

        /// <summary>
        /// Saves an edit. Without selection the edited record is added as a new own discipline.
        /// Another customer's discipline whose rules or scoring changed becomes a new own variant
        /// with OriginDisciplineId pointing at it (variantCreated is then true) and stays itself
        /// unchanged. Otherwise the selected record takes the edited values and a new revision.
        /// </summary>
        internal static CustomDisciplineRecord SaveEditedRecord(List<CustomDisciplineRecord> records, CustomDisciplineRecord selected, CustomDisciplineRecord edited, out bool variantCreated)
        {
            variantCreated = false;
            if (records == null) throw new ArgumentNullException("records");
            // This check runs before any change, so an invalid edit leaves the list exactly as it
            // was.
            if (edited == null || string.IsNullOrWhiteSpace(edited.Code) || string.IsNullOrWhiteSpace(edited.Name)) throw new InvalidDataException("Kürzel und Bezeichnung der Disziplin fehlen.");
            // A selected record that is no longer in the list is treated like no selection, and
            // the edit becomes a new record rather than updating a stale object.
            if (selected == null || !records.Contains(selected))
            {
                CustomDisciplineRecord created = Copy(edited);
                // DisciplineId is cleared so that EnsureMetadata gives the new record a fresh id
                // instead of reusing the one copied from the edited values.
                created.Id = Guid.NewGuid().ToString("N"); created.DisciplineId = null; created.OwnerCustomerId = CurrentCustomer; created.OriginDisciplineId = null;
                created.Revision = 1; created.Hidden = false; created.SourceSystem = "BW"; created.RecordStatus = "aktiv";
                EnsureMetadata(created);
                records.Add(created);
                return created;
            }
            EnsureMetadata(selected);
            // A variant is made only when the selected record belongs to another customer and its
            // rule hash differs. Changing just Code, Name or Note on such a record takes the
            // in-place path below.
            if (!IsOwnedByCurrentCustomer(selected) && !string.Equals(SemanticHash(selected), SemanticHash(edited), StringComparison.OrdinalIgnoreCase))
            {
                CustomDisciplineRecord variant = Copy(edited);
                // The variant gets its id directly from NewDisciplineId, so EnsureMetadata is not
                // needed here; every identity field is set explicitly.
                variant.Id = Guid.NewGuid().ToString("N"); variant.OwnerCustomerId = CurrentCustomer; variant.DisciplineId = NewDisciplineId(CurrentCustomer);
                variant.OriginDisciplineId = selected.DisciplineId; variant.Revision = 1; variant.Hidden = false; variant.SourceSystem = "BW"; variant.RecordStatus = "aktiv";
                records.Add(variant);
                variantCreated = true;
                return variant;
            }
            // CopyContent leaves the identity, owner, origin and Hidden flag of the selected
            // record as they were. For example, revision 3 becomes 4.
            CopyContent(edited, selected);
            selected.Revision = Math.Max(1, selected.Revision) + 1;
            return selected;
        }

        /// <summary>
        /// Deep copy of the list, so an import can work on it and the live data stays untouched
        /// until the caller swaps the result in.
        /// </summary>
        internal static List<CustomDisciplineRecord> CloneRecords(List<CustomDisciplineRecord> records)
        {
            // Null entries are dropped, so the clone can be shorter than the input.
            return (records ?? new List<CustomDisciplineRecord>()).Where(x => x != null).Select(Copy).ToList();
        }

        internal static void Hide(CustomDisciplineRecord record)
        {
            // The early return on a record that is already hidden keeps repeated calls from
            // raising the revision more than once.
            if (record == null || record.Hidden) return;
            record.Hidden = true; record.Revision = Math.Max(1, record.Revision) + 1;
        }

        internal static void Restore(CustomDisciplineRecord record)
        {
            // Like Hide, this does nothing when the state already matches, so the revision goes up
            // only on a real change.
            if (record == null || !record.Hidden) return;
            record.Hidden = false; record.Revision = Math.Max(1, record.Revision) + 1;
        }

        /// <summary>
        /// Writes a .wfd exchange file (UTF-8 JSON) with the records, their semantic hashes and a
        /// SHA-256 checksum over the whole content, and returns the SHA-256 of the written file
        /// for the transfer note.
        /// </summary>
        internal static string Export(string path, List<CustomDisciplineRecord> records)
        {
            // Hidden records are never exported. A list holding only hidden or null records is
            // treated the same as an empty selection.
            List<CustomDisciplineRecord> list = (records ?? new List<CustomDisciplineRecord>()).Where(x => x != null && !x.Hidden).ToList();
            if (list.Count == 0) throw new InvalidDataException("Es wurde keine Disziplin ausgewählt.");
            SmxJsonNode root = W1101Exchange.Object();
            W1101Exchange.Set(root, "Format", W1101Exchange.String(ExchangeFormat));
            W1101Exchange.Set(root, "CreatedAt", W1101Exchange.String(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)));
            W1101Exchange.Set(root, "SenderCustomerId", W1101Exchange.String(CurrentCustomer));
            SmxJsonNode items = new SmxJsonNode { Kind = SmxJsonKind.Array };
            foreach (CustomDisciplineRecord source in list)
            {
                // Metadata is completed on a copy, so the caller's records are not modified by
                // exporting.
                CustomDisciplineRecord record = Copy(source);
                EnsureMetadata(record);
                SmxJsonNode item = W1101Exchange.Object();
                foreach (KeyValuePair<string, string> field in TextFields(record)) W1101Exchange.Set(item, field.Key, W1101Exchange.String(field.Value));
                W1101Exchange.Set(item, "SeriesCount", W1101Exchange.Number(record.SeriesCount));
                W1101Exchange.Set(item, "ShotsPerSeries", W1101Exchange.Number(record.ShotsPerSeries));
                W1101Exchange.Set(item, "MaxPerShot", W1101Exchange.Number(record.MaxPerShot));
                W1101Exchange.Set(item, "Revision", W1101Exchange.Number(record.Revision));
                W1101Exchange.Set(item, "SemanticHash", W1101Exchange.String(SemanticHash(record)));
                items.ArrayItems.Add(item);
            }
            W1101Exchange.Set(root, "Disciplines", items);
            W1101Exchange.Set(root, "ChecksumAlgorithm", W1101Exchange.String("SHA-256"));
            // The hash is taken while the root has no Checksum member yet. Import recomputes it
            // over ToCompactJson(true) of the parsed root, which by then also holds Checksum, so
            // the two match only when that form yields the same text in both places.
            W1101Exchange.Set(root, "Checksum", W1101Exchange.String(W1101Exchange.Hash(root.ToCompactJson(true))));
            // The file body is written with ToCompactJson(false), a different form from the one
            // that was hashed.
            return W6400ReportBuilder.WriteVerifiedTextFile(path, root.ToCompactJson(false), false);
        }

        /// <summary>
        /// Reads a .wfd file into records. A file that is not a discipline exchange, was changed
        /// after export or holds an invalid record throws before anything is changed. New
        /// disciplines are added; an own newer revision of a known DisciplineId updates it; a
        /// different content under a known DisciplineId, or a code already used by another
        /// discipline, is a conflict and is not applied. With onlyMine only disciplines of the
        /// current customer are taken.
        /// </summary>
        internal static W6400DisciplineImportResult Import(string path, List<CustomDisciplineRecord> records, bool onlyMine)
        {
            if (records == null) throw new ArgumentNullException("records");
            FileInfo file = new FileInfo(path);
            if (!file.Exists) throw new FileNotFoundException("Die Austauschdatei wurde nicht gefunden.", path);
            // Files under 2 bytes or above 5,242,880 bytes are rejected before any content is
            // read.
            if (file.Length < 2 || file.Length > MaximumExchangeSize) throw new InvalidDataException("Die Austauschdatei hat keine zulässige Größe.");
            // This UTF8Encoding throws on invalid byte sequences instead of replacing them, so a
            // damaged file fails here.
            SmxJsonNode root = SmxJsonParser.Parse(File.ReadAllText(file.FullName, new UTF8Encoding(false, true)));
            if (root.Kind != SmxJsonKind.Object || W1101Exchange.Text(root, "Format") != ExchangeFormat) throw new InvalidDataException("Die Datei ist kein MILELOR-Disziplinaustausch.");
            // The algorithm name must match exactly; only the hash value itself is compared
            // without regard to case.
            if (W1101Exchange.Text(root, "ChecksumAlgorithm") != "SHA-256" || !string.Equals(W1101Exchange.Hash(root.ToCompactJson(true)), W1101Exchange.Text(root, "Checksum"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Die Prüfsumme der Austauschdatei stimmt nicht. Die Datei wurde nach dem Export verändert und wird nicht übernommen.");
            SmxJsonNode items = root.Get("Disciplines");
            // The file must hold between 1 and 10,000 disciplines.
            if (items == null || items.Kind != SmxJsonKind.Array || items.ArrayItems.Count < 1 || items.ArrayItems.Count > 10000) throw new InvalidDataException("Die Austauschdatei enthält keine Disziplinen.");
            // Every record is read and checked before the first one is applied.
            List<CustomDisciplineRecord> incoming = items.ArrayItems.Select(ReadRecord).ToList();
            // Duplicate ids are compared without regard to case, so "FD-A-1" and "fd-a-1" count as
            // the same id and reject the whole file.
            if (incoming.Select(x => x.DisciplineId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != incoming.Count) throw new InvalidDataException("Die Austauschdatei enthält eine Disziplinkennung mehrfach.");

            W6400DisciplineImportResult result = new W6400DisciplineImportResult();
            foreach (CustomDisciplineRecord record in incoming)
            {
                string label = record.Code + " – " + record.Name;
                // The filter looks at the owner stored in the file, not at the local list, so
                // another customer's record is skipped even if it would only have updated a local
                // copy.
                if (onlyMine && !IsOwnedByCurrentCustomer(record))
                {
                    result.Skipped++;
                    result.Messages.Add(W500Localization.ProgramText("Übersprungen (fremde Disziplin, Ansicht „nur eigene“)") + ": " + label);
                    continue;
                }
                // Matching is by DisciplineId alone, ignoring case; Code plays no part in finding
                // the existing record.
                CustomDisciplineRecord existing = records.FirstOrDefault(x => x != null && string.Equals(x.DisciplineId, record.DisciplineId, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    // Rule hash and Code are compared without regard to case, Name
                    // case-sensitively, and Note not at all. A record that differs only in Note
                    // therefore counts as unchanged and is not applied.
                    bool sameContent = string.Equals(SemanticHash(existing), SemanticHash(record), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(Clean(existing.Code), Clean(record.Code), StringComparison.OrdinalIgnoreCase) && string.Equals(Clean(existing.Name), Clean(record.Name), StringComparison.Ordinal);
                    if (sameContent) { result.Unchanged++; continue; }
                    bool sameOwner = string.Equals(Clean(existing.OwnerCustomerId), Clean(record.OwnerCustomerId), StringComparison.OrdinalIgnoreCase);
                    // Updating needs the same owner, a strictly higher revision and a code no
                    // other record uses. For example, local revision 3 against incoming 4 updates,
                    // while incoming 3 or 2 with different content is a conflict.
                    if (sameOwner && record.Revision > existing.Revision && !CodeTakenByOther(records, record.Code, existing))
                    {
                        bool hidden = existing.Hidden;
                        CopyContent(record, existing);
                        // The revision is taken from the file rather than incremented, and the
                        // local Hidden flag survives even though the incoming copy always arrives
                        // visible. Id, owner, origin and source stay local.
                        existing.Revision = record.Revision; existing.Hidden = hidden;
                        result.Updated++;
                        result.Messages.Add(W500Localization.ProgramText("Aktualisiert") + ": " + label + " (Rev. " + record.Revision.ToString(CultureInfo.InvariantCulture) + ")");
                        continue;
                    }
                    result.Conflicts++;
                    result.Messages.Add(W500Localization.ProgramText("Konflikt: abweichender Stand derselben Disziplinkennung, vorhandener Stand bleibt erhalten") + ": " + label + " (" + record.DisciplineId + ")");
                    continue;
                }
                // The check also sees records added earlier in this same loop, so when two new
                // incoming disciplines share a code, the second is a conflict.
                if (CodeTakenByOther(records, record.Code, null))
                {
                    result.Conflicts++;
                    result.Messages.Add(W500Localization.ProgramText("Konflikt: Kürzel bereits von einer anderen Disziplin belegt") + ": " + label);
                    continue;
                }
                // A new local Id is assigned, while DisciplineId, owner, origin and the file's
                // revision are kept as they came, which lets a later import of a newer revision
                // find this record.
                record.Id = Guid.NewGuid().ToString("N"); record.Hidden = false; record.SourceSystem = "WFD"; record.RecordStatus = "aktiv";
                records.Add(record);
                result.Added++;
            }
            return result;
        }

        private static bool CodeTakenByOther(List<CustomDisciplineRecord> records, string code, CustomDisciplineRecord self)
        {
            // The self argument excludes the record being updated from the search. Codes are
            // trimmed and compared without regard to case, so " lg10 " and "LG10" collide.
            return records.Any(x => x != null && !ReferenceEquals(x, self) && string.Equals(Clean(x.Code), Clean(code), StringComparison.OrdinalIgnoreCase));
        }

        private static CustomDisciplineRecord ReadRecord(SmxJsonNode item)
        {
            if (item == null || item.Kind != SmxJsonKind.Object) throw new InvalidDataException("Ungültiger Disziplindatensatz.");
            CustomDisciplineRecord record = new CustomDisciplineRecord
            {
                DisciplineId = W1101Exchange.Text(item, "DisciplineId"), OwnerCustomerId = W1101Exchange.Text(item, "OwnerCustomerId"), OriginDisciplineId = W1101Exchange.Text(item, "OriginDisciplineId"),
                Code = W1101Exchange.Text(item, "Code"), Name = W1101Exchange.Text(item, "Name"), WeaponType = W1101Exchange.Text(item, "WeaponType"), Caliber = W1101Exchange.Text(item, "Caliber"),
                Distance = W1101Exchange.Text(item, "Distance"), TimeText = W1101Exchange.Text(item, "TimeText"), Position = W1101Exchange.Text(item, "Position"), Target = W1101Exchange.Text(item, "Target"),
                Note = W1101Exchange.Text(item, "Note"), RuleVersion = W1101Exchange.Text(item, "RuleVersion"),
                SeriesCount = W1101Exchange.Revision(item, "SeriesCount", false), ShotsPerSeries = W1101Exchange.Revision(item, "ShotsPerSeries", false), Revision = W1101Exchange.Revision(item, "Revision", false)
            };
            SmxJsonNode max = item.Get("MaxPerShot");
            decimal maxPerShot;
            // The value must be a JSON number, and its raw text may contain only digits and a
            // decimal point. A sign, an exponent or thousands separators make parsing fail, so
            // "10.9" is accepted but "1e1" is not.
            if (max == null || max.Kind != SmxJsonKind.Number || !decimal.TryParse(max.Raw, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out maxPerShot)) throw new InvalidDataException("Ungültiger Höchstwert je Schuss.");
            record.MaxPerShot = maxPerShot;
            W1101Exchange.RequireId(record.DisciplineId); W1101Exchange.RequireId(record.OwnerCustomerId);
            if (string.IsNullOrWhiteSpace(record.Code) || string.IsNullOrWhiteSpace(record.Name) || record.Code.Length > 64 || record.Name.Length > 256) throw new InvalidDataException("Kürzel oder Bezeichnung einer Disziplin fehlen.");
            // Accepted ranges are up to 100 series, up to 500 shots per series, and a maximum per
            // shot above 0 and at most 100.
            if (record.SeriesCount > 100 || record.ShotsPerSeries > 500 || record.MaxPerShot <= 0 || record.MaxPerShot > 100) throw new InvalidDataException("Die Wertung der Disziplin " + record.Code + " liegt außerhalb der zulässigen Grenzen.");
            // The rule hash is recomputed from the parsed fields and must equal the stored one, so
            // each record is checked on its own as well as by the file checksum.
            if (!string.Equals(SemanticHash(record), W1101Exchange.Text(item, "SemanticHash"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Die Regelprüfsumme der Disziplin " + record.Code + " stimmt nicht.");
            return record;
        }

        /// <summary>
        /// The yield order is the order in which members are written to each item. DisciplineId and
        /// OwnerCustomerId have no null fallback because Export runs EnsureMetadata on the record
        /// first.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> TextFields(CustomDisciplineRecord record)
        {
            yield return new KeyValuePair<string, string>("DisciplineId", record.DisciplineId);
            yield return new KeyValuePair<string, string>("OwnerCustomerId", record.OwnerCustomerId);
            yield return new KeyValuePair<string, string>("OriginDisciplineId", record.OriginDisciplineId ?? "");
            yield return new KeyValuePair<string, string>("Code", record.Code ?? "");
            yield return new KeyValuePair<string, string>("Name", record.Name ?? "");
            yield return new KeyValuePair<string, string>("WeaponType", record.WeaponType ?? "");
            yield return new KeyValuePair<string, string>("Caliber", record.Caliber ?? "");
            yield return new KeyValuePair<string, string>("Distance", record.Distance ?? "");
            yield return new KeyValuePair<string, string>("TimeText", record.TimeText ?? "");
            yield return new KeyValuePair<string, string>("Position", record.Position ?? "");
            yield return new KeyValuePair<string, string>("Target", record.Target ?? "");
            yield return new KeyValuePair<string, string>("Note", record.Note ?? "");
            yield return new KeyValuePair<string, string>("RuleVersion", record.RuleVersion ?? "");
        }

        private static string NewDisciplineId(string owner)
        {
            string prefix = string.IsNullOrWhiteSpace(owner) ? "LOKAL" : owner.Trim();
            // Owner "K17" gives "FD-K17-" followed by 32 uppercase hex digits from the Guid's "N"
            // format.
            return "FD-" + prefix + "-" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        private static string Clean(string value) { return (value ?? "").Trim(); }

        /// <summary>
        /// Copies the 13 content fields only. Id, DisciplineId, owner, origin, Hidden, Revision,
        /// SourceSystem and RecordStatus are left alone, which is what SaveEditedRecord and Import
        /// rely on to keep a record's identity.
        /// </summary>
        private static void CopyContent(CustomDisciplineRecord source, CustomDisciplineRecord target)
        {
            target.Code = source.Code; target.Name = source.Name; target.WeaponType = source.WeaponType; target.Caliber = source.Caliber; target.Distance = source.Distance;
            target.SeriesCount = source.SeriesCount; target.ShotsPerSeries = source.ShotsPerSeries; target.MaxPerShot = source.MaxPerShot; target.TimeText = source.TimeText;
            target.Position = source.Position; target.Target = source.Target; target.Note = source.Note; target.RuleVersion = source.RuleVersion;
        }

        private static CustomDisciplineRecord Copy(CustomDisciplineRecord source)
        {
            // The identity and state fields are set here, and CopyContent then adds the content
            // fields, so one copy carries both groups.
            CustomDisciplineRecord copy = new CustomDisciplineRecord
            {
                Id = source.Id, DisciplineId = source.DisciplineId, OwnerCustomerId = source.OwnerCustomerId, OriginDisciplineId = source.OriginDisciplineId,
                Hidden = source.Hidden, SourceSystem = source.SourceSystem, RecordStatus = source.RecordStatus, Revision = source.Revision
            };
            CopyContent(source, copy);
            return copy;
        }
    }
}
