using System;

namespace ZenneRia
{
    /// <summary>
    /// One line of a ranking: place within the value class, the participant and the total, with
    /// the series as text and the tie decision that set the order.
    /// </summary>
    public class RankedRow
    {
        public int Place { get; set; }
        public string ParticipantId { get; set; }
        public string StartNumber { get; set; }
        public string Name { get; set; }
        public string Club { get; set; }
        public string ValueClass { get; set; }
        public string Series { get; set; }
        public decimal Total { get; set; }
        public string Decision { get; set; }
    }

    /// <summary>
    /// The texts of one certificate to print, already formatted for the page.
    /// </summary>
    public class CertificatePrintItem
    {
        public string Recipient { get; set; }
        public string Club { get; set; }
        public string ClubLocation { get; set; }
        public string ParticipantClub { get; set; }
        public string Competition { get; set; }
        public string Discipline { get; set; }
        public string ValueClass { get; set; }
        public string Result { get; set; }
        public string Place { get; set; }
        public string Location { get; set; }
        public string DateText { get; set; }
        public string BodyText { get; set; }
    }

    /// <summary>
    /// Counts of the demo records created or removed by W1713DemoData.
    /// </summary>
    public class W1713DemoDataResult
    {
        public int Clubs { get; set; }
        public int Members { get; set; }
        public int Competitions { get; set; }
        public int Starts { get; set; }
    }
}
