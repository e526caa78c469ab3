using System;
using System.Collections.Generic;

namespace ZenneRia
{
    /// <summary>
    /// Content of a filled-in Excel registration template: the competition, the guest club and
    /// the rows of the sheets "Schützen" and "Starts", each row as column title to cell text
    /// (e.g. "Melde-ID", "Vorname", "Disziplin").
    /// </summary>
    public class RegistrationImportFile
    {
        public string CompetitionName { get; set; }
        public DateTime CompetitionDate { get; set; }
        public string GuestClub { get; set; }
        public List<Dictionary<string, string>> MemberRows { get; set; }
        public List<Dictionary<string, string>> StartRows { get; set; }

        public RegistrationImportFile()
        {
            CompetitionName = "";
            GuestClub = "";
            MemberRows = new List<Dictionary<string, string>>();
            StartRows = new List<Dictionary<string, string>>();
        }
    }
}
