using System;
using System.Collections.Generic;

namespace ZenneRia
{
    /// <summary>
    /// The whole data set of one BW installation. W1703DataSeparation splits it into the
    /// competition file (competitions, starts, import logs, mobile sessions, invitation campaigns)
    /// and the shared master-data file (clubs, members, disciplines, organizations, memberships,
    /// club directory, demo groups, settings). A new instance has empty lists and default settings.
    /// </summary>
    [Serializable]
    public class AppData
    {
        public List<CompetitionRecord> Competitions { get; set; }
        public List<StartRegistration> StartRegistrations { get; set; }
        public List<ImportLogRecord> ImportLogs { get; set; }
        public List<MobileSessionRecord> MobileSessions { get; set; }
        public List<InvitationCampaignRecord> InvitationCampaigns { get; set; }
        public List<string> Clubs { get; set; }
        public List<MemberRecord> Members { get; set; }
        public List<CustomDisciplineRecord> CustomDisciplines { get; set; }
        public List<OrganizationRecord> Organizations { get; set; }
        public List<MembershipRecord> Memberships { get; set; }
        public List<ClubDirectoryRecord> ClubDirectory { get; set; }
        public List<DemoGroupRecord> DemoGroups { get; set; }
        /// <summary>
        /// XmlSerializer replaces this with the stored settings, which are built by the plain
        /// StandSettings constructor, so stored lists are never mixed with the defaults.
        /// </summary>
        public StandSettings Settings { get; set; }

        public AppData()
        {
            Competitions = new List<CompetitionRecord>();
            StartRegistrations = new List<StartRegistration>();
            ImportLogs = new List<ImportLogRecord>();
            MobileSessions = new List<MobileSessionRecord>();
            InvitationCampaigns = new List<InvitationCampaignRecord>();
            Clubs = new List<string>();
            Members = new List<MemberRecord>();
            CustomDisciplines = new List<CustomDisciplineRecord>();
            Organizations = new List<OrganizationRecord>();
            Memberships = new List<MembershipRecord>();
            ClubDirectory = new List<ClubDirectoryRecord>();
            DemoGroups = new List<DemoGroupRecord>();
            Settings = StandSettings.CreateDefaults();
        }
    }
}
