using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace ZenneRia
{
    /// <summary>
    /// One competition with its discipline profile, clubs and participants. A new record gets its
    /// own Id at once, so starts and casebook entries can point at it before it is stored.
    /// CreatedAt, ModifiedAt and Revision stay empty until set; NormalizeLoadedData fills them.
    /// </summary>
    [Serializable]
    public class CompetitionRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public string Location { get; set; }
        public string Director { get; set; }
        public string Status { get; set; }
        public string EventType { get; set; }
        public string ChampionshipLevel { get; set; }
        public string VenueMode { get; set; }
        public string HostClub { get; set; }
        public string HostOrganizationId { get; set; }
        /// <summary>
        /// Older single guest club. It mirrors the first entry of GuestClubs.
        /// </summary>
        public string GuestClub { get; set; }
        public List<string> GuestClubs { get; set; }
        public string Federation { get; set; }
        public string FederationOrganizationId { get; set; }
        public string WeaponType { get; set; }
        public string DisciplineCode { get; set; }
        public string DisciplineName { get; set; }
        public string Distance { get; set; }
        public string ProfileSummary { get; set; }
        public string RuleVersion { get; set; }
        public int SeriesCount { get; set; }
        public int ShotsPerSeries { get; set; }
        public decimal MaxPerShot { get; set; }
        public decimal OfficialMaximumResultSnapshot { get; set; }
        public string BowRuleKey { get; set; }
        public string BowRuleVersion { get; set; }
        public string BowValidFrom { get; set; }
        public BW0300KrhCasebook KrhCasebook { get; set; }
        public List<ParticipantResult> Participants { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }

        public CompetitionRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            GuestClubs = new List<string>();
            Participants = new List<ParticipantResult>();
        }

        /// <summary>
        /// The text of the selection lists (BW-01.20, BW-01.21, 8.1, 9.4): date and name.
        /// </summary>
        public override string ToString()
        {
            return Date.ToString("dd.MM.yyyy") + " - " + Name;
        }
    }

    /// <summary>
    /// One participant of a competition with the entered series and the optional, justified total
    /// correction. Total is the corrected total while a correction is active, otherwise the sum
    /// of the series.
    /// </summary>
    [Serializable]
    public class ParticipantResult
    {
        public string Id { get; set; }
        public string StartNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Club { get; set; }
        public string BirthDate { get; set; }
        public string Gender { get; set; }
        public string ValueClass { get; set; }
        public string Execution { get; set; }
        public string Sight { get; set; }
        public string Team { get; set; }
        public List<decimal> SeriesValues { get; set; }
        public BW0300ResultDetails BowDetails { get; set; }
        public bool HasTotalCorrection { get; set; }
        public decimal CorrectedTotal { get; set; }
        public decimal CalculatedTotalAtCorrection { get; set; }
        public string TotalCorrectionReason { get; set; }
        public DateTime TotalCorrectedAt { get; set; }
        public decimal TieDistanceMm { get; set; }
        public bool TieDistanceEntered { get; set; }
        public int ManualPriority { get; set; }
        public string Note { get; set; }
        public string MemberId { get; set; }
        public string MemberNumberSnapshot { get; set; }
        public string FederationSnapshot { get; set; }
        public string OrganizationIdSnapshot { get; set; }
        public string OrganizationNameSnapshot { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }

        public ParticipantResult()
        {
            Id = Guid.NewGuid().ToString("N");
            SeriesValues = new List<decimal>();
        }

        /// <summary>
        /// First and last name joined by a space; "" when both are blank.
        /// </summary>
        [XmlIgnore]
        public string FullName
        {
            get { return ((FirstName ?? "").Trim() + " " + (LastName ?? "").Trim()).Trim(); }
        }

        /// <summary>
        /// Sum of the entered series.
        /// </summary>
        [XmlIgnore]
        public decimal CalculatedTotal
        {
            get { return SeriesValues == null ? 0m : SeriesValues.Sum(); }
        }

        /// <summary>
        /// The total that counts for the ranking.
        /// </summary>
        [XmlIgnore]
        public decimal Total
        {
            get { return HasTotalCorrection ? CorrectedTotal : CalculatedTotal; }
        }

        /// <summary>
        /// Total as shown in the participant list, e.g. "571" or "568 (korrigiert)".
        /// </summary>
        [XmlIgnore]
        public string TotalDisplay
        {
            get { return Total.ToString("0.##") + (HasTotalCorrection ? " (korrigiert)" : ""); }
        }
    }

    /// <summary>
    /// One start of a member in a competition, from a registration import or the demo data. The
    /// competition is named by Id where known, otherwise by name and date.
    /// </summary>
    [Serializable]
    public class StartRegistration
    {
        public string Id { get; set; }
        public string MemberId { get; set; }
        public string CompetitionId { get; set; }
        public string CompetitionName { get; set; }
        public DateTime CompetitionDate { get; set; }
        public string GuestClub { get; set; }
        public string DisciplineCode { get; set; }
        public string Execution { get; set; }
        public string Sight { get; set; }
        public string Team { get; set; }
        public string Note { get; set; }
        public DateTime ImportedAt { get; set; }
        public string FederationSnapshot { get; set; }
        public string OrganizationIdSnapshot { get; set; }
        public string OrganizationNameSnapshot { get; set; }
        public string MemberNumberSnapshot { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }

        public StartRegistration()
        {
            Id = Guid.NewGuid().ToString("N");
        }
    }
}
