using System;
using System.Collections.Generic;

namespace ZenneRia
{
    /// <summary>
    /// The result of one participant as a workstation or browser sends it to the server. It
    /// travels as XML inside a W6100ResultUpdateBatch, or as JSON from the browser.
    /// </summary>
    [Serializable]
    public sealed class W6100ResultUpdate
    {
        public W6100ResultUpdate()
        {
            CompetitionId = "";
            ParticipantId = "";
            SeriesValues = new List<decimal>();
            TotalCorrectionReason = "";
            Note = "";
        }
        public string CompetitionId { get; set; }
        public string ParticipantId { get; set; }
        /// <summary>
        /// The participant revision the workstation received with its lock.
        /// </summary>
        public int ExpectedRevision { get; set; }
        public List<decimal> SeriesValues { get; set; }
        public bool HasTotalCorrection { get; set; }
        public decimal CorrectedTotal { get; set; }
        public string TotalCorrectionReason { get; set; }
        public decimal TieDistanceMm { get; set; }
        public bool TieDistanceEntered { get; set; }
        public int ManualPriority { get; set; }
        public string Note { get; set; }
        public BW0300ResultDetails BowDetails { get; set; }
    }

    /// <summary>
    /// One to four result updates saved together; the server takes all or none.
    /// </summary>
    [Serializable]
    public sealed class W6100ResultUpdateBatch
    {
        public W6100ResultUpdateBatch() { Updates = new List<W6100ResultUpdate>(); }
        public List<W6100ResultUpdate> Updates { get; set; }
    }
}
