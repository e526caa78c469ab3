using System;
using System.Collections.Generic;

namespace ZenneRia
{
    /// <summary>
    /// One invitation run for a competition: the texts, the output folder and one recipient per
    /// invited club. The letter details of the wizard are in W2007CampaignDetails.cs. Revision counts the changes made to the run.
    /// </summary>
    [Serializable]
    public partial class InvitationCampaignRecord
    {
        public string Id { get; set; }
        public string CompetitionId { get; set; }
        public string CompetitionName { get; set; }
        public DateTime CompetitionDate { get; set; }
        public DateTime Deadline { get; set; }
        public string HostClub { get; set; }
        public string Subject { get; set; }
        public string MailBody { get; set; }
        /// <summary>
        /// How invitations are sent, e.g. "E-Mail-Programm".
        /// </summary>
        public string OutputMode { get; set; }
        public string OutputFolder { get; set; }
        public List<InvitationRecipientRecord> Recipients { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }

        public InvitationCampaignRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Recipients = new List<InvitationRecipientRecord>();
        }
    }

    /// <summary>
    /// One invited club of a run with the created files and the dispatch, response and reminder
    /// state. StatusChangedManually marks a state the user set by hand.
    /// </summary>
    [Serializable]
    public class InvitationRecipientRecord
    {
        public string Id { get; set; }
        public string ClubId { get; set; }
        public string ClubName { get; set; }
        public string Email { get; set; }
        public string Status { get; set; }
        public string DispatchStatus { get; set; }
        public string ResponseStatus { get; set; }
        public string ReminderStatus { get; set; }
        public bool StatusChangedManually { get; set; }
        public string PdfPath { get; set; }
        public string WsxPath { get; set; }
        public string Error { get; set; }
        public DateTime UpdatedAt { get; set; }

        public InvitationRecipientRecord()
        {
            Id = Guid.NewGuid().ToString("N");
        }
    }
}
