/*
 * Serializable data holders for a casebook: a top-level record with a schema version, a
 * competition identifier, a head hash and a list of entries. Each entry holds one recorded item
 * with its kind, phase, participant, old and new values, timestamps, its own hash and the hash
 * before it.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ZenneRia
{
    [Serializable]
    public sealed class BW0300KrhCasebook
    {
        public int SchemaVersion { get; set; }
        public string CompetitionId { get; set; }
        public string HeadHash { get; set; }
        public List<BW0300KrhEntry> Entries { get; set; }
        /// <summary>
        /// New casebooks start at schema version 1 with an empty, non-null entry list, so entries
        /// can be added at once.
        /// </summary>
        public BW0300KrhCasebook()
        {
            SchemaVersion = 1;
            Entries = new List<BW0300KrhEntry>();
        }
    }

    [Serializable]
    public sealed class BW0300KrhEntry
    {
        public string Id { get; set; }
        public int Sequence { get; set; }
        public BW0300KrhKind Kind { get; set; }
        public BW0300KrhPhase Phase { get; set; }
        public BW0300KrhIncident IncidentType { get; set; }
        public BW0300KrhAppeal AppealType { get; set; }
        public string ParticipantId { get; set; }
        public string ParticipantLabelSnapshot { get; set; }
        public int EndNumber { get; set; }
        public string Actor { get; set; }
        public string Reason { get; set; }
        public string OriginalValue { get; set; }
        public string NewValue { get; set; }
        public string RuleReference { get; set; }
        public string EvidenceReference { get; set; }
        public string RelatedEntryId { get; set; }
        public string ChecklistKey { get; set; }
        public bool Confirmed { get; set; }
        public DateTime TimestampUtc { get; set; }
        /// <summary>
        /// These four times may stay unset, while TimestampUtc reads DateTime.MinValue if never
        /// assigned.
        /// </summary>
        public DateTime? ReferenceUtc { get; set; }
        public DateTime? ReceivedUtc { get; set; }
        public DateTime? NextMatchUtc { get; set; }
        public DateTime? DeadlineUtc { get; set; }
        public string CompetitionRuleSnapshot { get; set; }
        /// <summary>
        /// Both hashes are plain strings that nothing here computes or checks.
        /// </summary>
        public string PreviousHash { get; set; }
        public string Hash { get; set; }
    }
}
