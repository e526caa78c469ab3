using System;

namespace ZenneRia
{
    /// <summary>
    /// The letter content of an invitation campaign as the 8.1 wizard collects it. The PDF
    /// writer prints these as the key data of the invitation; PersonalizeW2007Text offers them as
    /// placeholders. CreatePackages asks for a BW-to-BW invitation package (.wsx) per club.
    /// </summary>
    public partial class InvitationCampaignRecord
    {
        public string StartTime { get; set; }
        public string Venue { get; set; }
        public string Address { get; set; }
        public string Disciplines { get; set; }
        public string EntryFee { get; set; }
        public string PaymentDetails { get; set; }
        public string ContactPerson { get; set; }
        public string ReplyEmail { get; set; }
        public string Notes { get; set; }
        public string InvitationText { get; set; }
        public bool CreatePackages { get; set; }

        /// <summary>
        /// The campaign as the 8.5/8.6 selection lists it: date, competition and club count.
        /// </summary>
        public override string ToString()
        {
            return CompetitionDate.ToString("dd.MM.yyyy") + " – " + CompetitionName + " – " + (Recipients == null ? 0 : Recipients.Count) + " Vereine – " + CreatedAt.ToString("dd.MM.yyyy HH:mm");
        }
    }
}
