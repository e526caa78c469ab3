using System;
using System.Xml.Serialization;

namespace ZenneRia
{
    /// <summary>
    /// A free (own) discipline defined by a customer. DisciplineId, OwnerCustomerId and
    /// OriginDisciplineId are the W6400 identity that W6400FreeDisciplineService assigns and
    /// keeps; Hidden removes the discipline from the choices without deleting it.
    /// </summary>
    [Serializable]
    public class CustomDisciplineRecord
    {
        public string Id { get; set; }
        public string DisciplineId { get; set; }
        public string OwnerCustomerId { get; set; }
        public string OriginDisciplineId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string WeaponType { get; set; }
        public string Caliber { get; set; }
        public string Distance { get; set; }
        public int SeriesCount { get; set; }
        public int ShotsPerSeries { get; set; }
        public decimal MaxPerShot { get; set; }
        public string TimeText { get; set; }
        public string Position { get; set; }
        public string Target { get; set; }
        public string Note { get; set; }
        public string RuleVersion { get; set; }
        public bool Hidden { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public int Revision { get; set; }

        public CustomDisciplineRecord()
        {
            Id = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Text shown in selection lists, e.g. "E-1 – Kurzbogen 12 m".
        /// </summary>
        [XmlIgnore]
        public string SelectionText
        {
            get { return ((Code ?? "").Trim() + " – " + (Name ?? "").Trim()).Trim(); }
        }
    }

    /// <summary>
    /// Protocol entry of one import (Excel registration, catalogue package, BM data, ...).
    /// </summary>
    [Serializable]
    public class ImportLogRecord
    {
        public string SourceSystem { get; set; }
        public string SourceFile { get; set; }
        public string ImportType { get; set; }
        public int NewRecords { get; set; }
        public int UpdatedRecords { get; set; }
        public int SkippedRecords { get; set; }
        public string Details { get; set; }
    }
}
