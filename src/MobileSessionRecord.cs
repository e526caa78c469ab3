using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace ZenneRia
{
    /// <summary>
    /// A training or competition session received from the mobile app (BM/SMX exchange): the
    /// sender, the discipline, the scores and the exchange identity needed to recognise later
    /// revisions of the same session. Date, times and the placement fields keep the text of the
    /// source.
    /// </summary>
    [Serializable]
    public class MobileSessionRecord
    {
        public string Id { get; set; }
        public string MemberId { get; set; }
        public string MembershipId { get; set; }
        public string SenderName { get; set; }
        public string UserCode { get; set; }
        public string MemberNumberSnapshot { get; set; }
        public string OrganizationIdSnapshot { get; set; }
        public string OrganizationNameSnapshot { get; set; }
        public string Type { get; set; }
        public string InputMode { get; set; }
        public string ScoreUnit { get; set; }
        public string ScoreDirection { get; set; }
        public bool DerivedMetricsAvailable { get; set; }
        public string ChampionshipLevel { get; set; }
        public string EventName { get; set; }
        public string EventOrganizer { get; set; }
        public string EventLocation { get; set; }
        public string ExternalCompetitionId { get; set; }
        public string Placement { get; set; }
        public string ParticipantCount { get; set; }
        public string Date { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string DisciplineId { get; set; }
        public int DisciplineRevision { get; set; }
        public string DisciplineCode { get; set; }
        public string DisciplineName { get; set; }
        public string LocalDisciplineKey { get; set; }
        public string ConfirmedRuleChecksum { get; set; }
        public string Federation { get; set; }
        public string WeaponType { get; set; }
        public string RuleVersion { get; set; }
        public string Distance { get; set; }
        public string Position { get; set; }
        public string Caliber { get; set; }
        public string TimeRule { get; set; }
        public int ShotCount { get; set; }
        public decimal Total { get; set; }
        public decimal MaxScore { get; set; }
        public decimal Percent { get; set; }
        public decimal AveragePerShot { get; set; }
        public decimal BestSeries { get; set; }
        public decimal WorstSeries { get; set; }
        public List<MobileShotSeries> ShotSeries { get; set; }
        public string Note { get; set; }
        public string ReleaseLevel { get; set; }
        public string SourceFile { get; set; }
        public string SessionSnapshotJson { get; set; }
        public string ExchangeExtension { get; set; }
        public string ExchangeShooterId { get; set; }
        public string OriginSystem { get; set; }
        public string OriginRecordId { get; set; }
        public string OriginShooterId { get; set; }
        public string SmxExportId { get; set; }
        public string SmxPackageChecksum { get; set; }
        public string ContentChecksum { get; set; }
        public string ImportedContentChecksum { get; set; }
        public int ImportedRevision { get; set; }
        public string BaseChecksum { get; set; }
        public int BaseRevision { get; set; }
        public string WithdrawnAt { get; set; }
        public DateTime ImportedAt { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }

        public MobileSessionRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            ShotSeries = new List<MobileShotSeries>();
        }
    }

    /// <summary>
    /// One series of shot values of a mobile session, numbered from 1.
    /// </summary>
    [Serializable]
    public class MobileShotSeries
    {
        public int Number { get; set; }
        public List<decimal> Values { get; set; }

        public MobileShotSeries()
        {
            Values = new List<decimal>();
        }

        /// <summary>
        /// Sum of the shot values.
        /// </summary>
        [XmlIgnore]
        public decimal Total
        {
            get { return Values == null ? 0m : Values.Sum(); }
        }
    }
}
