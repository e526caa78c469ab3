/*
 * Keeps an append-only casebook per competition, covering incidents, appeals, resolutions,
 * corrections, result entries, assistance and checklist records, chained with SHA-256 so each
 * entry's hash covers its predecessor's hash. Public entry points first re-validate the stored
 * chain through ValidateCasebook. Append then copies the caller's draft, fills the server-side
 * fields, checks the draft against live competition data, hashes it and attaches it. Corrections
 * and result entries are stored as length-prefixed result snapshots, and appeal deadlines are
 * derived only inside a narrow rule scope. Assist computes awarded arrow values without writing
 * anything to the casebook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace ZenneRia
{
    public static class BW0300KrhCore
    {
        /// <summary>
        /// Caps the entry list, checked both when a stored casebook is validated and before Append
        /// adds an entry.
        /// </summary>
        const int MaxEntries = 10000;
        /// <summary>
        /// Character limit that ValidateEntry applies to its listed string fields; Id and the hash
        /// fields are not in that list.
        /// </summary>
        const int MaxText = 8192;
        /// <summary>
        /// RequireBow2027 rejects any competition whose date falls before this value.
        /// </summary>
        private static readonly DateTime ValidFrom = new DateTime(2027, 1, 1);
        private static readonly string[] AllowedChecklistKeys = new[] { "RULES", "OFFICIALS", "SITE_ACCEPTANCE", "MATERIALS", "COMMUNICATION", "PAPER_ELECTRONIC", "SIGNATURES_COUNTERS", "PUBLICATION", "ACCESSIBILITY", "PHONE_USE" };
        /// <summary>
        /// Returns a clone so callers cannot alter the array that validation compares against.
        /// </summary>
        public static string[] ChecklistKeys { get { return (string[])AllowedChecklistKeys.Clone(); } }
        static InvalidDataException Error(string key) { return new InvalidDataException(BW0300KrhText.T(key)); }
        /// <summary>
        /// Maps null to empty, so hashing and length checks treat null and "" the same.
        /// </summary>
        static string Text(string value) { return value ?? ""; }
        /// <summary>
        /// The round-trip "o" format with the invariant culture keeps hash input independent of the
        /// machine's culture; null becomes empty.
        /// </summary>
        static string Time(DateTime? value) { return value.HasValue ? value.Value.ToString("o", CultureInfo.InvariantCulture) : ""; }
        /// <summary>
        /// Minimum preconditions for every operation: a non-blank competition id of at most 128
        /// characters and a non-null participant list.
        /// </summary>
        static void RequireContext(CompetitionRecord c)
        {
            if (c == null || string.IsNullOrWhiteSpace(c.Id) || c.Id.Length > 128 || c.Participants == null) throw Error("ERR_CONTEXT");
        }
        /// <summary>
        /// Deep copy through an XML serialize/deserialize round trip; null in gives null out.
        /// </summary>
        public static BW0300KrhCasebook CloneCasebook(BW0300KrhCasebook source)
        {
            if (source == null) return null;
            var serializer = new XmlSerializer(typeof(BW0300KrhCasebook));
            using (var stream = new MemoryStream()) { serializer.Serialize(stream, source); stream.Position = 0; return (BW0300KrhCasebook)serializer.Deserialize(stream); }
        }
        /// <summary>
        /// A field-by-field copy, so Append never mutates the caller's draft and the entry it
        /// returns is not the stored object.
        /// </summary>
        static BW0300KrhEntry CopyEntry(BW0300KrhEntry e)
        {
            return new BW0300KrhEntry { Id=e.Id, Sequence=e.Sequence, Kind=e.Kind, Phase=e.Phase, IncidentType=e.IncidentType, AppealType=e.AppealType, ParticipantId=e.ParticipantId, ParticipantLabelSnapshot=e.ParticipantLabelSnapshot, EndNumber=e.EndNumber, Actor=e.Actor, Reason=e.Reason, OriginalValue=e.OriginalValue, NewValue=e.NewValue, RuleReference=e.RuleReference, EvidenceReference=e.EvidenceReference, RelatedEntryId=e.RelatedEntryId, ChecklistKey=e.ChecklistKey, Confirmed=e.Confirmed, TimestampUtc=e.TimestampUtc, ReferenceUtc=e.ReferenceUtc, ReceivedUtc=e.ReceivedUtc, NextMatchUtc=e.NextMatchUtc, DeadlineUtc=e.DeadlineUtc, CompetitionRuleSnapshot=e.CompetitionRuleSnapshot, PreviousHash=e.PreviousHash, Hash=e.Hash };
        }
        /// <summary>
        /// Writes "length:value", e.g. "ab" becomes "2:ab" and null becomes "0:", so field
        /// boundaries cannot shift: "a","bc" gives "1:a2:bc" while "ab","c" gives "2:ab1:c".
        /// </summary>
        static void Add(StringBuilder data, string value) { value = Text(value); data.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value); }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
        /// </summary>
        static string Digest(string value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Chain anchor bound to the competition id, so the first entry's PreviousHash only matches
        /// under the same id.
        /// </summary>
        static string Genesis(string competitionId) { return Digest("BW-KRH-1|" + competitionId); }
        /// <summary>
        /// Hashes every field except Hash itself, including PreviousHash, so editing any stored
        /// entry breaks the link check of the entry after it. Enums are hashed by their ToString
        /// name, so renaming a member changes the hashes of stored entries.
        /// </summary>
        static string HashEntry(BW0300KrhEntry e)
        {
            var data = new StringBuilder();
            foreach (var part in new[] { e.Id, e.Sequence.ToString(CultureInfo.InvariantCulture), e.Kind.ToString(), e.Phase.ToString(), e.IncidentType.ToString(), e.AppealType.ToString(), e.ParticipantId, e.ParticipantLabelSnapshot, e.EndNumber.ToString(CultureInfo.InvariantCulture), e.Actor, e.Reason, e.OriginalValue, e.NewValue, e.RuleReference, e.EvidenceReference, e.RelatedEntryId, e.ChecklistKey, e.Confirmed ? "1" : "0", Time(e.TimestampUtc), Time(e.ReferenceUtc), Time(e.ReceivedUtc), Time(e.NextMatchUtc), Time(e.DeadlineUtc), e.CompetitionRuleSnapshot, e.PreviousHash })
                Add(data, part);
            return Digest(data.ToString());
        }
        /// <summary>
        /// An absent value passes; a present value must have Kind Utc.
        /// </summary>
        static bool IsUtc(DateTime? value) { return !value.HasValue || value.Value.Kind == DateTimeKind.Utc; }
        /// <summary>
        /// liveAppend is true only from Append, which adds the checks against current participants
        /// and SeriesCount. Stored entries are re-checked without them. Resolutions skip those live
        /// checks because Append overwrites their participant and end from the target only after
        /// this call.
        /// </summary>
        static void ValidateEntry(CompetitionRecord c, BW0300KrhEntry e, bool liveAppend)
        {
            if (e == null || !Enum.IsDefined(typeof(BW0300KrhKind), e.Kind) || !Enum.IsDefined(typeof(BW0300KrhPhase), e.Phase) || !Enum.IsDefined(typeof(BW0300KrhIncident), e.IncidentType) || !Enum.IsDefined(typeof(BW0300KrhAppeal), e.AppealType)) throw Error("ERR_FIELDS");
            if (string.IsNullOrWhiteSpace(e.Actor) || string.IsNullOrWhiteSpace(e.Reason)) throw Error("ERR_ACTOR_REASON");
            if ((new[] { e.Actor, e.Reason, e.OriginalValue, e.NewValue, e.RuleReference, e.EvidenceReference, e.ParticipantId, e.ParticipantLabelSnapshot, e.RelatedEntryId, e.ChecklistKey, e.CompetitionRuleSnapshot }).Any(x => Text(x).Length > MaxText)) throw Error("ERR_FIELDS");
            if (liveAppend && e.Kind != BW0300KrhKind.Resolution && !string.IsNullOrEmpty(e.ParticipantId) && !c.Participants.Any(x => x != null && x.Id == e.ParticipantId)) throw Error("ERR_PARTICIPANT");
            // EndNumber 0 means no end, and any nonzero end needs a participant. On a live append,
            // end 3 with SeriesCount 2 is rejected.
            if (e.EndNumber < 0 || e.EndNumber > 100000 || (liveAppend && e.Kind != BW0300KrhKind.Resolution && e.EndNumber > c.SeriesCount) || (e.EndNumber != 0 && string.IsNullOrEmpty(e.ParticipantId))) throw Error("ERR_END");
            if (e.TimestampUtc.Kind != DateTimeKind.Utc || !IsUtc(e.ReferenceUtc) || !IsUtc(e.ReceivedUtc) || !IsUtc(e.NextMatchUtc) || !IsUtc(e.DeadlineUtc)) throw Error("ERR_UTC");
            // These kinds need explicit confirmation, while a ResultEntry must be unconfirmed
            // (checked below).
            if (e.Kind == BW0300KrhKind.Correction || e.Kind == BW0300KrhKind.Resolution || e.Kind == BW0300KrhKind.Assistance || e.Kind == BW0300KrhKind.Checklist) { if (!e.Confirmed) throw Error("ERR_CONFIRM"); }
            if (e.Kind == BW0300KrhKind.Incident && e.IncidentType == BW0300KrhIncident.None) throw Error("ERR_FIELDS");
            if (e.Kind == BW0300KrhKind.Appeal && e.AppealType == BW0300KrhAppeal.None) throw Error("ERR_FIELDS");
            // The checklist value must be exactly lowercase "true" or "false", and the key must
            // match the allowed list ordinally.
            if (e.Kind == BW0300KrhKind.Checklist && (!AllowedChecklistKeys.Contains(e.ChecklistKey, StringComparer.Ordinal) || (e.NewValue != "true" && e.NewValue != "false"))) throw Error("ERR_FIELDS");
            // A correction or result entry must record a real change: both values non-empty and
            // different.
            if ((e.Kind == BW0300KrhKind.Correction || e.Kind == BW0300KrhKind.ResultEntry) && (string.IsNullOrEmpty(e.ParticipantId) || string.IsNullOrEmpty(e.OriginalValue) || string.IsNullOrEmpty(e.NewValue) || e.OriginalValue == e.NewValue)) throw Error("ERR_CORRECTION");
            if (e.Kind == BW0300KrhKind.ResultEntry && e.Confirmed) throw Error("ERR_FIELDS");
            if (e.Kind == BW0300KrhKind.Assistance && (string.IsNullOrEmpty(e.OriginalValue) || string.IsNullOrEmpty(e.NewValue) || string.IsNullOrWhiteSpace(e.RuleReference))) throw Error("ERR_FIELDS");
        }
        /// <summary>
        /// A missing casebook counts as valid. Otherwise the entries are walked in order, starting
        /// from the Genesis hash.
        /// </summary>
        public static void ValidateCasebook(CompetitionRecord c)
        {
            RequireContext(c); var b = c.KrhCasebook; if (b == null) return;
            // A CompetitionId that differs from the competition's id is tolerated only when the
            // casebook is empty and its CompetitionId is empty.
            if (b.SchemaVersion != 1 || b.Entries == null || b.Entries.Count > MaxEntries || (b.CompetitionId != c.Id && (b.Entries.Count != 0 || !string.IsNullOrEmpty(b.CompetitionId)))) throw Error("ERR_CASEBOOK");
            var previous = Genesis(c.Id); var seen = new HashSet<string>(StringComparer.Ordinal); var open = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in b.Entries)
            {
                ValidateEntry(c, e, false);
                // Ids must be unique, and Sequence must be 1-based and gapless, because the nth
                // new id makes seen.Count equal n. Each PreviousHash must equal the prior hash,
                // and each stored Hash must match a fresh recomputation.
                if (string.IsNullOrWhiteSpace(e.Id) || !seen.Add(e.Id) || e.Sequence != seen.Count || e.PreviousHash != previous || e.Hash != HashEntry(e)) throw Error("ERR_CHAIN");
                if (e.Kind == BW0300KrhKind.Incident || e.Kind == BW0300KrhKind.Appeal) open.Add(e.Id);
                // A resolution must close an earlier, still-open incident or appeal. A second
                // resolution of the same target fails because its id was already removed, and one
                // pointing at a later entry fails because that entry is not yet in the set.
                if (e.Kind == BW0300KrhKind.Resolution) { if (string.IsNullOrWhiteSpace(e.NewValue) || !open.Remove(Text(e.RelatedEntryId))) throw Error("ERR_RESOLUTION"); }
                previous = e.Hash;
            }
            // HeadHash must be empty for an empty list, otherwise equal to the last entry's hash.
            if (b.Entries.Count == 0) { if (!string.IsNullOrEmpty(b.HeadHash)) throw Error("ERR_CHAIN"); }
            else if (b.HeadHash != previous) throw Error("ERR_CHAIN");
        }
        /// <summary>
        /// Pipe-joined rule fields plus the date as yyyy-MM-dd, stored on each entry to keep the
        /// rule context of that moment.
        /// </summary>
        static string RuleSnapshot(CompetitionRecord c) { return string.Join("|", new[] { Text(c.Federation), Text(c.DisciplineCode), Text(c.BowRuleKey), Text(c.BowRuleVersion), Text(c.BowValidFrom), c.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }); }
        public static BW0300KrhEntry Append(CompetitionRecord c, BW0300KrhEntry draft)
        {
            // Validating first means a new entry is never chained onto a broken or tampered list.
            ValidateCasebook(c); if (draft == null) throw Error("ERR_FIELDS"); var b = c.KrhCasebook; if (b != null && b.Entries.Count >= MaxEntries) throw Error("ERR_CASEBOOK");
            // Server-assigned values replace whatever the draft held: a fresh 32-hex-character
            // GUID, the next sequence number and the current UTC time.
            var e = CopyEntry(draft); e.Actor = Text(e.Actor).Trim(); e.Reason = Text(e.Reason).Trim(); e.Id = Guid.NewGuid().ToString("N"); e.Sequence = (b == null ? 0 : b.Entries.Count) + 1; e.TimestampUtc = DateTime.UtcNow;
            var p = c.Participants.FirstOrDefault(x => x != null && x.Id == e.ParticipantId);
            // Label in the form "start | name | club", or empty when the participant id is not
            // found.
            e.ParticipantLabelSnapshot = p == null ? "" : string.Join(" | ", new[] { Text(p.StartNumber), Text(p.FullName), Text(p.Club) });
            // The first entry links to Genesis and every later entry to the current HeadHash.
            e.CompetitionRuleSnapshot = RuleSnapshot(c); e.PreviousHash = b == null || b.Entries.Count == 0 ? Genesis(c.Id) : b.HeadHash;
            // Appeals always receive a computed deadline, which can be null for some types; any
            // other kind must arrive without one.
            if (e.Kind == BW0300KrhKind.Appeal) e.DeadlineUtc = ComputeAppealDeadline(c, e.AppealType, e.Phase, e.ReferenceUtc, e.NextMatchUtc); else if (e.DeadlineUtc.HasValue) throw Error("ERR_FIELDS");
            ValidateEntry(c, e, true);
            if (e.Kind == BW0300KrhKind.Resolution)
            {
                // The target must exist in this casebook, be an incident or appeal, and be
                // unresolved; IsResolved re-validates the chain as a side effect.
                var target = b == null ? null : b.Entries.FirstOrDefault(x => x.Id == e.RelatedEntryId); if (target == null || (target.Kind != BW0300KrhKind.Incident && target.Kind != BW0300KrhKind.Appeal) || IsResolved(c, target.Id) || string.IsNullOrWhiteSpace(e.NewValue)) throw Error("ERR_RESOLUTION");
                // The resolution inherits the target's participant, end and phase. This is set
                // before hashing, so the hash covers the inherited values.
                e.ParticipantId = target.ParticipantId; e.EndNumber = target.EndNumber; e.Phase = target.Phase;
                e.ParticipantLabelSnapshot = target.ParticipantLabelSnapshot;
            }
            // The hash is taken last, once every field is final. The casebook is then created if
            // needed, stamped with the competition id, extended, and its head moved. The returned
            // copy keeps callers from editing the stored entry.
            e.Hash = HashEntry(e); if (b == null) b = new BW0300KrhCasebook(); b.CompetitionId = c.Id; b.Entries.Add(e); b.HeadHash = e.Hash; c.KrhCasebook = b; return CopyEntry(e);
        }
        /// <summary>
        /// Matching is ordinal on RelatedEntryId; an unknown id simply yields false.
        /// </summary>
        public static bool IsResolved(CompetitionRecord c, string entryId) { ValidateCasebook(c); return c.KrhCasebook != null && c.KrhCasebook.Entries.Any(x => x.Kind == BW0300KrhKind.Resolution && x.RelatedEntryId == entryId); }
        /// <summary>
        /// True when any incident or appeal has no resolution pointing at its id.
        /// </summary>
        public static bool HasOpenCases(CompetitionRecord c) { ValidateCasebook(c); if (c.KrhCasebook == null) return false; var closed = new HashSet<string>(c.KrhCasebook.Entries.Where(x => x.Kind == BW0300KrhKind.Resolution).Select(x => x.RelatedEntryId), StringComparer.Ordinal); return c.KrhCasebook.Entries.Any(x => (x.Kind == BW0300KrhKind.Incident || x.Kind == BW0300KrhKind.Appeal) && !closed.Contains(x.Id)); }
        /// <summary>
        /// The decision text is stored both as Reason and as NewValue, because Reason must be
        /// non-blank and a resolution needs a non-blank NewValue.
        /// </summary>
        public static BW0300KrhEntry ResolveCase(CompetitionRecord c, string entryId, string actor, string decision, string rule, string evidence) { return Append(c, new BW0300KrhEntry { Kind = BW0300KrhKind.Resolution, RelatedEntryId = entryId, Actor = actor, Reason = decision, NewValue = decision, RuleReference = rule, EvidenceReference = evidence, Confirmed = true }); }
        /// <summary>
        /// Length-prefixed snapshot of a result. A null list is written as the literal "null",
        /// distinct from an empty list: a null SeriesValues gives "4:null", an empty one gives
        /// "0:".
        /// </summary>
        public static string ResultSnapshot(ParticipantResult p)
        {
            if (p == null) throw Error("ERR_CORRECTION"); var data = new StringBuilder();
            foreach (var part in new[] { p.Id, p.CalculatedTotal.ToString(CultureInfo.InvariantCulture), p.HasTotalCorrection ? "1" : "0", p.CorrectedTotal.ToString(CultureInfo.InvariantCulture), p.CalculatedTotalAtCorrection.ToString(CultureInfo.InvariantCulture), p.TotalCorrectionReason, p.TotalCorrectedAt.ToString("o", CultureInfo.InvariantCulture), p.TieDistanceMm.ToString(CultureInfo.InvariantCulture), p.TieDistanceEntered ? "1" : "0", p.ManualPriority.ToString(CultureInfo.InvariantCulture), p.Note, p.SeriesValues == null ? "null" : string.Join(",", p.SeriesValues.Select(x => x.ToString(CultureInfo.InvariantCulture))), p.BowDetails == null ? "null" : (p.BowDetails.DetailsEntered ? "1" : "0"), p.BowDetails == null || p.BowDetails.ArrowTokens == null ? "null" : string.Join(",", p.BowDetails.ArrowTokens), p.BowDetails == null ? "" : p.BowDetails.InnerHits.ToString(CultureInfo.InvariantCulture), p.BowDetails == null ? "" : p.BowDetails.Mouchen.ToString(CultureInfo.InvariantCulture) }) Add(data, part);
            return data.ToString();
        }
        /// <summary>
        /// Both results must share an id, and the new one must pass BW0300Scoring.Validate before
        /// anything is appended. Identical snapshots are rejected by ValidateEntry as
        /// ERR_CORRECTION.
        /// </summary>
        public static BW0300KrhEntry RecordCorrection(CompetitionRecord c, ParticipantResult before, ParticipantResult after, string actor, string reason, BW0300KrhPhase phase, int end, string rule, string evidence)
        { RequireContext(c); if (before == null || after == null || before.Id != after.Id) throw Error("ERR_CORRECTION"); BW0300Scoring.Validate(c, after); return Append(c, new BW0300KrhEntry { Kind = BW0300KrhKind.Correction, Phase = phase, ParticipantId = before.Id, EndNumber = end, Actor = actor, Reason = reason, OriginalValue = ResultSnapshot(before), NewValue = ResultSnapshot(after), RuleReference = rule, EvidenceReference = evidence, Confirmed = true }); }
        /// <summary>
        /// With no earlier result, "NO_PRIOR_RESULT" stands as the original value. These entries
        /// always use phase Other and stay unconfirmed.
        /// </summary>
        public static BW0300KrhEntry RecordResultEntry(CompetitionRecord c, ParticipantResult before, ParticipantResult after, string actor, string reason)
        { RequireContext(c); if (after == null || (before != null && before.Id != after.Id)) throw Error("ERR_CORRECTION"); BW0300Scoring.Validate(c, after); return Append(c, new BW0300KrhEntry { Kind = BW0300KrhKind.ResultEntry, Phase = BW0300KrhPhase.Other, ParticipantId = after.Id, Actor = actor, Reason = reason, OriginalValue = before == null ? "NO_PRIOR_RESULT" : ResultSnapshot(before), NewValue = ResultSnapshot(after), Confirmed = false }); }
        /// <summary>
        /// The federation check ignores case. The version and valid-from strings must match
        /// exactly, the date must not precede ValidFrom, and the discipline code must belong to the
        /// rule key's list.
        /// </summary>
        static void RequireBow2027(CompetitionRecord c) { RequireContext(c); if (!string.Equals(c.Federation, "DSB", StringComparison.OrdinalIgnoreCase) || c.BowRuleVersion != "2027" || c.BowValidFrom != "2027-01-01" || c.Date.Date < ValidFrom || !new[] { "DSB_TARGET_INDOOR_2027", "DSB_TARGET_OUTDOOR_2027", "DSB_FIELD_2027", "DSB_3D_2027" }.Contains(c.BowRuleKey, StringComparer.Ordinal) || !BowCodes(c.BowRuleKey).Contains(c.DisciplineCode, StringComparer.Ordinal)) throw Error("ERR_RULE_SCOPE"); }
        /// <summary>
        /// An unknown key yields an empty array, so the discipline check in RequireBow2027 fails.
        /// </summary>
        static string[] BowCodes(string key) { if (key == "DSB_TARGET_INDOOR_2027") return new[] { "6.20", "6.25", "6.26" }; if (key == "DSB_TARGET_OUTDOOR_2027") return new[] { "6.10", "6.15", "6.16" }; if (key == "DSB_FIELD_2027") return new[] { "6.30", "6.40", "6.50" }; if (key == "DSB_3D_2027") return new[] { "6.60", "6.65", "6.66", "6.67", "6.68" }; return new string[0]; }
        public static DateTime? ComputeAppealDeadline(CompetitionRecord c, BW0300KrhAppeal type, BW0300KrhPhase phase, DateTime? referenceUtc, DateTime? nextMatchUtc)
        {
            RequireContext(c); if (!Enum.IsDefined(typeof(BW0300KrhAppeal), type) || !Enum.IsDefined(typeof(BW0300KrhPhase), phase) || type == BW0300KrhAppeal.None) throw Error("ERR_DEADLINE"); if (!IsUtc(referenceUtc) || !IsUtc(nextMatchUtc)) throw Error("ERR_UTC");
            // ManualOther returns null before the scope check, so it works for any competition;
            // ArrowValueDecision returns null only inside the scope. A next-match time is allowed
            // only in MatchFinal and must not precede the reference.
            if (type == BW0300KrhAppeal.ManualOther) return null; RequireBow2027(c); if (type == BW0300KrhAppeal.ArrowValueDecision) return null; if (!referenceUtc.HasValue || referenceUtc.Value == DateTime.MinValue) throw Error("ERR_DEADLINE"); if (nextMatchUtc.HasValue) { if (phase != BW0300KrhPhase.MatchFinal || nextMatchUtc.Value < referenceUtc.Value) throw Error("ERR_DEADLINE"); }
            // Results-list objections get 20 minutes in the publication or match-final phase.
            // Advancement intents get 5 minutes and other appeals 15, in the listed round phases.
            int minutes; if (type == BW0300KrhAppeal.ResultsListObjection) { if (phase != BW0300KrhPhase.ResultsPublication && phase != BW0300KrhPhase.MatchFinal) throw Error("ERR_DEADLINE"); minutes = 20; }
            else { if (phase != BW0300KrhPhase.Qualification && phase != BW0300KrhPhase.MatchFinal && phase != BW0300KrhPhase.FieldRound && phase != BW0300KrhPhase.ThreeDRound) throw Error("ERR_DEADLINE"); minutes = type == BW0300KrhAppeal.AdvancementIntent ? 5 : 15; }
            DateTime deadline;
            // AddMinutes throws for values beyond DateTime.MaxValue; that is reported as
            // ERR_DEADLINE.
            try { deadline = referenceUtc.Value.AddMinutes(minutes); }
            catch (ArgumentOutOfRangeException) { throw Error("ERR_DEADLINE"); }
            // In a match final the deadline is the earlier of reference plus 5 minutes and the
            // next match. With a reference of 10:00, a 10:03 next match gives 10:03, while 10:20
            // gives 10:05.
            if (type == BW0300KrhAppeal.AdvancementIntent && phase == BW0300KrhPhase.MatchFinal) { if (!nextMatchUtc.HasValue) throw Error("ERR_DEADLINE"); if (nextMatchUtc.Value < deadline) deadline = nextMatchUtc.Value; }
            return deadline;
        }
        static int TokenValue(string token, CompetitionRecord c, bool triple)
        {
            // "M" and "0" score 0 and "X" scores 10. Numbers must be canonical digits from 1 to
            // 10, so "07" fails the round-trip comparison.
            if (token == "M" || token == "0") return 0; if (token == "X") return 10; int value; if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value < 1 || value > 10 || token != value.ToString(CultureInfo.InvariantCulture)) throw Error("ERR_ASSIST");
            // Lowest scoring value: 6 for a vertical triple or discipline 6.25, 5 for 6.15,
            // otherwise 1. A "4" under 6.25 is rejected.
            int outdoorMin = triple || c.DisciplineCode == "6.25" ? 6 : (c.DisciplineCode == "6.15" ? 5 : 1); if (value < outdoorMin) throw Error("ERR_ASSIST"); return value;
        }
        /// <summary>
        /// Computes awarded tokens and a total only; recording the outcome is left to an Assistance
        /// entry.
        /// </summary>
        public static BW0300KrhAssistResult Assist(CompetitionRecord c, BW0300KrhAssistRequest request)
        {
            RequireBow2027(c); if (request == null || !Enum.IsDefined(typeof(BW0300KrhAssistKind), request.Kind)) throw Error("ERR_ASSIST"); if (!request.Confirmed || !request.OnlyThisIncident) throw Error("ERR_CONFIRM");
            // Only qualification on the two target rule keys, with 3 or 6 arrows equal to
            // ShotsPerSeries and 1 to 12 tokens. Kind None is further limited to indoor rounds
            // with 3 arrows.
            if (request.Phase != BW0300KrhPhase.Qualification || (((c.BowRuleKey != "DSB_TARGET_INDOOR_2027" && c.BowRuleKey != "DSB_TARGET_OUTDOOR_2027") || (request.ExpectedArrows != 3 && request.ExpectedArrows != 6)) || request.ExpectedArrows != c.ShotsPerSeries || request.OriginalTokens == null || request.OriginalTokens.Count > 12 || request.OriginalTokens.Count == 0 || (request.Kind == BW0300KrhAssistKind.None && (c.BowRuleKey != "DSB_TARGET_INDOOR_2027" || request.ExpectedArrows != 3)))) throw Error("ERR_ASSIST");
            bool triple = request.Kind == BW0300KrhAssistKind.VerticalTriple;
            // Every token is converted up front, so an invalid token fails before any branch runs.
            var original = new List<string>(request.OriginalTokens); var values = original.Select(x => TokenValue(x, c, triple)).ToList(); var awarded = new List<string>(original); string reference;
            if (triple)
            {
                if (original.Count != 3 || request.SpotNumbers == null || request.SpotNumbers.Count != original.Count) throw Error("ERR_ASSIST");
                // Spot 0 is allowed only for an arrow scoring zero.
                for (int i = 0; i < original.Count; i++) { int spot = request.SpotNumbers[i]; if (spot < 0 || spot > 3 || (spot == 0 && values[i] != 0)) throw Error("ERR_ASSIST"); }
                // On each spot holding two or more arrows, the lowest value is kept (earliest on
                // ties) and the others become M. Spots [1,1,2] with [9,7,10] give [M,7,10], total
                // 17.
                for (int spot = 1; spot <= 3; spot++) { var group = Enumerable.Range(0, original.Count).Where(i => request.SpotNumbers[i] == spot).ToList(); if (group.Count < 2) continue; int keep = group.OrderBy(i => values[i]).ThenBy(i => i).First(); foreach (int i in group) if (i != keep) awarded[i] = "M"; }
                reference = "DSB 2027 6.3.6.3.2";
            }
            else if (request.Kind == BW0300KrhAssistKind.ExcessArrows)
            {
                // Requires full-face confirmation, more arrows than expected, and no spot numbers.
                if (!request.FullFaceConfirmed || original.Count <= request.ExpectedArrows || (request.SpotNumbers != null && request.SpotNumbers.Count != 0)) throw Error("ERR_ASSIST");
                // Indices are sorted by value ascending, with ties broken by position.
                var ordered = Enumerable.Range(0, original.Count).OrderBy(i => values[i]).ThenBy(i => i).ToList();
                // Fails when the cut falls between two 10-valued arrows while both X and 10 appear
                // among the tokens.
                if (values[ordered[request.ExpectedArrows - 1]] == 10 && values[ordered[request.ExpectedArrows]] == 10 && original.Contains("X", StringComparer.Ordinal) && original.Contains("10", StringComparer.Ordinal)) throw Error("ERR_ASSIST");
                // Keeps the lowest ExpectedArrows arrows in ascending value order. With 3
                // expected, [10,8,9,7] gives [7,8,9], total 24.
                awarded = ordered.Take(request.ExpectedArrows).Select(i => original[i]).ToList(); reference = "DSB 2027 6.3.6.3.1";
            }
            else
            {
                // Any other kind needs exactly the expected count and no spot numbers, and a set
                // containing both X and 10 is rejected.
                if (original.Count != request.ExpectedArrows || (request.SpotNumbers != null && request.SpotNumbers.Count != 0)) throw Error("ERR_ASSIST"); if (original.Contains("X", StringComparer.Ordinal) && original.Contains("10", StringComparer.Ordinal)) throw Error("ERR_ASSIST");
                // The highest-scoring arrow becomes M, the earliest on ties. [9,10,8] gives
                // [9,M,8], total 17.
                int missIndex = Enumerable.Range(0, original.Count).OrderByDescending(i => values[i]).ThenBy(i => i).First(); awarded[missIndex] = "M"; reference = "DSB 2027 6.3.6.5";
            }
            // The total is recomputed from the awarded tokens with the same triple flag, so M
            // counts 0.
            return new BW0300KrhAssistResult { OriginalTokens = original, AwardedTokens = awarded, Total = awarded.Sum(x => (decimal)TokenValue(x, c, triple)), RuleReference = reference };
        }
    }
}
