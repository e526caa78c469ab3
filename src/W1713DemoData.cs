/*
 * Builds and removes a self-contained set of demo records in AppData: four clubs with six shooters
 * each, their memberships and directory entries, one shared archery competition holding all 24
 * results, and a start registration for each shooter. Every record it creates carries IsDemo, the
 * group id and the demo source tag. Exists, NeedsSharedCompetitionMigration and Remove find these
 * records again mainly through IsGroupDemo. CreateOrReplace calls Remove first, so repeated calls
 * replace the set rather than adding a second copy. Scores come from a fixed rank table through
 * BuildSeries, so every run produces the same 24 distinct totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenneRia
{
    internal static class W1713DemoData
    {
        /// <summary>
        /// Compared case-insensitively (ordinal) against the DemoGroups entry and against each
        /// record's DemoGroupId.
        /// </summary>
        public const string GroupId = "BW-DEMO-BOGEN-4X6-V1";
        public const string GroupName = "BW-Demodaten BOGEN – gemeinsamer Vereinsvergleich mit vier Vereinen und je sechs Schützen";
        /// <summary>
        /// Source tag set on every demo record. IsGroupDemo treats a matching SourceSystem as demo
        /// even when IsDemo is false. Remove deletes mobile sessions and import logs by this tag
        /// alone.
        /// </summary>
        private const string DemoSource = "BW-DEMO";

        /// <summary>
        /// Used as the Name of the organization and directory entry and as each member's Club. The
        /// index order must match the rows of DemoShooterNames and RankByClubAndShooter. Remove
        /// uses these names to decide which entries of data.Clubs may be dropped.
        /// </summary>
        private static readonly string[] DemoClubNames = new[]
        {
            "DEMO – SV Morgenstern",
            "DEMO – Schützengilde Eichenhain",
            "DEMO – Bogenschützen Falkenhorst",
            "DEMO – Schützenfreunde Silberwald"
        };

        /// <summary>
        /// One row of six "first|last" pairs per club, split on '|' into FirstName and LastName.
        /// The inner loop in CreateOrReplace reads exactly six entries per row.
        /// </summary>
        private static readonly string[][] DemoShooterNames = new[]
        {
            new[] { "Aurelia|Sonnenlauf", "Benno|Falkenwind", "Celine|Mondtal", "Dario|Eichenquell", "Elara|Sternhain", "Fabian|Silberbach" },
            new[] { "Greta|Morgenfels", "Hanno|Waldstern", "Ilva|Rosenquell", "Jaron|Lichtberg", "Kira|Tannenwind", "Lio|Nebelhain" },
            new[] { "Mira|Falkenrot", "Niko|Sonnenfels", "Ophelia|Wiesenstern", "Peer|Eichenwind", "Runa|Silberquell", "Silas|Morgenhain" },
            new[] { "Talia|Wolkenbach", "Urian|Lindenstern", "Vera|Falkenquell", "Wido|Sonnenhain", "Xenia|Abendrot", "Yaro|Bergwind" }
        };

        /// <summary>
        /// Final placing of each shooter, with row = club and column = shooter. The values 1 to 24
        /// each occur exactly once, so BuildSeries yields 24 different totals. The first shooters
        /// of the four clubs take ranks 1 to 4.
        /// </summary>
        private static readonly int[,] RankByClubAndShooter = new[,]
        {
            { 1, 8, 12, 17, 21, 24 },
            { 2, 6, 11, 15, 20, 23 },
            { 3, 7, 10, 14, 18, 22 },
            { 4, 5, 9, 13, 16, 19 }
        };

        /// <summary>
        /// Returns false for null data. Otherwise it is true when the group record is present or,
        /// failing that, when any competition counts as group demo, so data whose group record was
        /// lost is still detected.
        /// </summary>
        public static bool Exists(AppData data)
        {
            if (data == null) return false;
            bool groupExists = data.DemoGroups != null && data.DemoGroups.Any(x => x != null && string.Equals(x.Id, GroupId, StringComparison.OrdinalIgnoreCase));
            if (!groupExists && data.Competitions != null)
                groupExists = data.Competitions.Any(x => IsGroupDemo(x?.IsDemo == true, x?.DemoGroupId, x?.SourceSystem));
            return groupExists;
        }

        /// <summary>
        /// True when demo data exists but lacks the shared layout CreateOrReplace builds: exactly
        /// one demo competition with 24 participants from four distinct club names. Club names are
        /// compared case-insensitively, with null counted as empty. Null participants count toward
        /// the 24 but not toward the clubs. Two demo competitions, or one with 6 participants, give
        /// true.
        /// </summary>
        public static bool NeedsSharedCompetitionMigration(AppData data)
        {
            if (!Exists(data) || data == null || data.Competitions == null) return false;
            var demoCompetitions = data.Competitions.Where(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem)).ToList();
            if (demoCompetitions.Count != 1) return true;
            CompetitionRecord comp = demoCompetitions[0];
            if (comp.Participants == null || comp.Participants.Count != 24) return true;
            int clubCount = comp.Participants.Where(x => x != null).Select(x => x.Club ?? "").Distinct(StringComparer.CurrentCultureIgnoreCase).Count();
            return clubCount != 4;
        }

        /// <summary>
        /// Throws ArgumentNullException for null data. Removes any earlier demo set, then adds the
        /// group record, the organizations with directory entries, the members with primary
        /// memberships, one competition and the start registrations. It counts clubs, members and
        /// starts as they are added and sets Competitions to 1.
        /// </summary>
        public static W1713DemoDataResult CreateOrReplace(AppData data)
        {
            if (data == null) throw new ArgumentNullException("data");
            // Guarantees that the lists used by the Add calls below exist; Remove runs it as well.
            EnsureLists(data);
            // Clearing first makes a second run replace the set instead of duplicating clubs,
            // members and the competition.
            Remove(data);
            if (data.Settings == null) data.Settings = StandSettings.CreateDefaults();
            // Remove sets this flag too, so it ends up true whether demo data is created or
            // removed.
            data.Settings.K2DemoDataProvisioned = true;

            W3DataTools.EnsureW3Data(data);
            // One timestamp is shared by all created records, so CreatedAt and ModifiedAt are
            // identical across the set.
            DateTime now = DateTime.Now;
            // Looked up after EnsureW3Data has run. If no organization with that short name is
            // found, the demo clubs get an empty ParentId.
            OrganizationRecord federation = W3DataTools.FindByShortName(data, "DSB");
            data.DemoGroups.Add(new DemoGroupRecord
            {
                Id = GroupId,
                Name = GroupName,
                Description = "Ausschließlich künstliche Testdaten. Ein gemeinsamer BOGEN-Wettkampf enthält alle 24 Schützen aus vier Vereinen. Jeder Datensatz ist technisch als Demo markiert und separat löschbar.",
                Version = "2",
                CreatedAt = now,
                Active = true
            });

            W1713DemoDataResult result = new W1713DemoDataResult();
            var clubs = new List<OrganizationRecord>();
            // Collects each member together with its club and indices. The competition is built
            // only after all clubs exist, and this list lets it assign results and start numbers
            // in club-then-shooter order.
            var starters = new List<DemoSeed>();

            for (int clubIndex = 0; clubIndex < DemoClubNames.Length; clubIndex++)
            {
                string clubName = DemoClubNames[clubIndex];
                // The code and short name use the one-based club number with two digits; for
                // example, clubIndex 2 gives DEMO-BOGEN-03 and DEMO 03. SortOrder starts at 9000.
                var club = new OrganizationRecord
                {
                    OrganizationCode = "DEMO-BOGEN-" + (clubIndex + 1).ToString("00"),
                    Name = clubName,
                    ShortName = "DEMO " + (clubIndex + 1).ToString("00"),
                    OrganizationType = W3DataTools.ClubType,
                    Federation = "DSB",
                    ParentId = federation == null ? "" : federation.Id,
                    Region = "Fantasieland",
                    SortOrder = 9000 + clubIndex,
                    Active = true,
                    SourceSystem = DemoSource,
                    RecordStatus = "demo",
                    IsDemo = true,
                    DemoGroupId = GroupId,
                    CreatedAt = now,
                    ModifiedAt = now,
                    Revision = 1
                };
                data.Organizations.Add(club);
                clubs.Add(club);

                // The plain club name list gets an entry only if no case-insensitive match exists
                // yet, so an existing entry with the same name is not duplicated.
                if (!data.Clubs.Any(x => string.Equals(x, clubName, StringComparison.CurrentCultureIgnoreCase)))
                    data.Clubs.Add(clubName);
                // The postal code is "0000" plus the one-based number, e.g. 00001 for the first
                // club.
                data.ClubDirectory.Add(new ClubDirectoryRecord
                {
                    Name = clubName,
                    ShortName = club.ShortName,
                    PostalCode = "0000" + (clubIndex + 1).ToString(),
                    City = "Demostadt " + (clubIndex + 1).ToString(),
                    State = "Fantasieland",
                    Federation = "DSB",
                    OrganizationCode = club.OrganizationCode,
                    DataSource = DemoSource,
                    DataStatus = "Demo",
                    Active = true,
                    UserDefined = false,
                    SourceSystem = DemoSource,
                    RecordStatus = "demo",
                    IsDemo = true,
                    DemoGroupId = GroupId,
                    CreatedAt = now,
                    ModifiedAt = now,
                    Revision = 1
                });
                result.Clubs++;

                for (int shooterIndex = 0; shooterIndex < 6; shooterIndex++)
                {
                    // Index 0 is the first name and index 1 the last name.
                    string[] splitName = DemoShooterNames[clubIndex][shooterIndex].Split('|');
                    // BirthDate is built as yyyy-MM-dd. The year is 1972 + 4·clubIndex +
                    // shooterIndex, giving 1972 to 1989; the month is shooterIndex + 1 and the day
                    // 3·shooterIndex + 1. Because shooterIndex stays below 6, neither modulo
                    // wraps. Gender alternates, starting with weiblich at index 0. MemberNumber
                    // joins the two-digit club and shooter numbers: clubIndex 1 and shooterIndex 2
                    // give D0203 and UserCode DEMO-02-03.
                    MemberRecord member = new MemberRecord
                    {
                        FirstName = splitName[0],
                        LastName = splitName[1],
                        BirthDate = (1972 + clubIndex * 4 + shooterIndex).ToString("0000") + "-" + ((shooterIndex % 9) + 1).ToString("00") + "-" + ((shooterIndex * 3 % 24) + 1).ToString("00"),
                        Gender = shooterIndex % 2 == 0 ? "weiblich" : "männlich",
                        Club = clubName,
                        MemberNumber = "D" + (clubIndex + 1).ToString("00") + (shooterIndex + 1).ToString("00"),
                        FederationNumber = "DEMO-DSB",
                        UserCode = "DEMO-" + (clubIndex + 1).ToString("00") + "-" + (shooterIndex + 1).ToString("00"),
                        Active = true,
                        Note = "DEMO – künstlicher Schützendatensatz",
                        SourceSystem = DemoSource,
                        RecordStatus = "demo",
                        IsDemo = true,
                        DemoGroupId = GroupId,
                        CreatedAt = now,
                        ModifiedAt = now,
                        Revision = 1
                    };
                    data.Members.Add(member);
                    // Links member and club through their Id values and starts one year before
                    // today. SortOrder follows the shooter position, 1 to 6.
                    data.Memberships.Add(new MembershipRecord
                    {
                        MemberId = member.Id,
                        Federation = "DSB",
                        OrganizationId = club.Id,
                        OrganizationName = clubName,
                        MemberNumber = member.MemberNumber,
                        StartDate = DateTime.Today.AddYears(-1).ToString("yyyy-MM-dd"),
                        IsPrimary = true,
                        Active = true,
                        SortOrder = shooterIndex + 1,
                        SourceSystem = DemoSource,
                        RecordStatus = "demo",
                        IsDemo = true,
                        DemoGroupId = GroupId,
                        CreatedAt = now,
                        ModifiedAt = now,
                        Revision = 1
                    });
                    starters.Add(new DemoSeed { Member = member, Club = club, ClubIndex = clubIndex, ShooterIndex = shooterIndex });
                    result.Members++;
                }
            }

            // All shooters share this one competition. The first club is host, the second is
            // GuestClub, and the other three are listed in GuestClubs. Twenty series of three
            // shots at up to 10 points give the 600 stored as the official maximum.
            CompetitionRecord competition = new CompetitionRecord
            {
                Name = "DEMO BOGEN – Vereinsvergleich 4 × 6",
                Date = new DateTime(2027, 1, 1),
                VenueMode = "Neutraler Austragungsort",
                HostClub = clubs[0].Name,
                GuestClub = clubs[1].Name,
                GuestClubs = clubs.Skip(1).Select(x => x.Name).ToList(),
                Location = "DEMO-Schießstand",
                Director = "Demo-Schießleitung",
                Federation = "DSB",
                EventType = "Wettkampf",
                ChampionshipLevel = "Vereinsvergleich",
                WeaponType = "Bogen",
                DisciplineCode = "6.20",
                DisciplineName = "Recurvebogen in der Halle",
                Distance = "18 m",
                ProfileSummary = "DEMO – DSB BOGEN, gemeinsamer Vereinsvergleich, 20 Passen × 3 Pfeile; DSB 2027; simuliert",
                SeriesCount = 20,
                ShotsPerSeries = 3,
                MaxPerShot = 10m,
                Status = "Abgeschlossen",
                HostOrganizationId = clubs[0].Id,
                RuleVersion = "DSB 2027 - gültig ab 01.01.2027",
                BowRuleKey = "DSB_TARGET_INDOOR_2027",
                BowRuleVersion = "2027",
                BowValidFrom = "2027-01-01",
                OfficialMaximumResultSnapshot = 600m,
                SourceSystem = DemoSource,
                RecordStatus = "demo",
                IsDemo = true,
                DemoGroupId = GroupId,
                CreatedAt = now,
                ModifiedAt = now,
                Revision = 1,
                Participants = new List<ParticipantResult>()
            };

            // Start numbers run from 001 in the order the starters were collected, so the first
            // club holds 001–006, the second 007–012, and so on.
            int startNumber = 1;
            foreach (DemoSeed seed in starters)
            {
                MemberRecord member = seed.Member;
                OrganizationRecord club = seed.Club;
                // Each participant's twenty series values come from its rank in
                // RankByClubAndShooter.
                var series = BuildSeries(seed.ClubIndex, seed.ShooterIndex);
                competition.Participants.Add(new ParticipantResult
                {
                    StartNumber = startNumber.ToString("000"),
                    FirstName = member.FirstName,
                    LastName = member.LastName,
                    Club = club.Name,
                    BirthDate = member.BirthDate,
                    Gender = member.Gender,
                    ValueClass = "Offene Wertung",
                    Execution = "BOGEN DEMO",
                    Sight = "offen",
                    Team = club.ShortName,
                    SeriesValues = series,
                    Note = "DEMO – BOGEN-Ergebnis im gemeinsamen Vereinsvergleich",
                    MemberId = member.Id,
                    FederationSnapshot = "DSB",
                    OrganizationIdSnapshot = club.Id,
                    OrganizationNameSnapshot = club.Name,
                    MemberNumberSnapshot = member.MemberNumber,
                    SourceSystem = DemoSource,
                    RecordStatus = "demo",
                    IsDemo = true,
                    DemoGroupId = GroupId,
                    CreatedAt = now,
                    ModifiedAt = now,
                    Revision = 1
                });
                // Each participant also gets a start registration that points at the competition's
                // Id, name and date, with the shooter's club as GuestClub.
                data.StartRegistrations.Add(new StartRegistration
                {
                    MemberId = member.Id,
                    CompetitionId = competition.Id,
                    CompetitionName = competition.Name,
                    CompetitionDate = competition.Date,
                    GuestClub = club.Name,
                    DisciplineCode = "6.20",
                    Execution = "BOGEN DEMO",
                    Sight = "offen",
                    Team = club.ShortName,
                    Note = "DEMO – Startmeldung im gemeinsamen Vereinsvergleich",
                    ImportedAt = now,
                    FederationSnapshot = "DSB",
                    OrganizationIdSnapshot = club.Id,
                    OrganizationNameSnapshot = club.Name,
                    MemberNumberSnapshot = member.MemberNumber,
                    SourceSystem = DemoSource,
                    RecordStatus = "demo",
                    IsDemo = true,
                    DemoGroupId = GroupId,
                    CreatedAt = now,
                    ModifiedAt = now,
                    Revision = 1
                });
                result.Starts++;
                startNumber++;
            }

            // The competition is added only after all participants are attached.
            data.Competitions.Add(competition);
            result.Competitions = 1;
            return result;
        }

        /// <summary>
        /// Returns an empty result for null data. Otherwise it deletes the records IsGroupDemo
        /// matches in competitions, starts, memberships, members, directory entries and
        /// organizations, plus mobile sessions and import logs with the demo source tag and the
        /// group record. The result counts competitions, starts, members and organizations (as
        /// Clubs), but not memberships or directory entries.
        /// </summary>
        public static W1713DemoDataResult Remove(AppData data)
        {
            W1713DemoDataResult result = new W1713DemoDataResult();
            if (data == null) return result;
            EnsureLists(data);
            if (data.Settings == null) data.Settings = StandSettings.CreateDefaults();
            // The provisioned flag is set here too, so removing the demo data still marks
            // provisioning as done.
            data.Settings.K2DemoDataProvisioned = true;

            result.Competitions = data.Competitions.RemoveAll(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem));
            result.Starts = data.StartRegistrations.RemoveAll(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem));
            data.MobileSessions.RemoveAll(x => x != null && string.Equals(x.SourceSystem, DemoSource, StringComparison.OrdinalIgnoreCase));
            data.ImportLogs.RemoveAll(x => x != null && string.Equals(x.SourceSystem, DemoSource, StringComparison.OrdinalIgnoreCase));
            data.Memberships.RemoveAll(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem));
            result.Members = data.Members.RemoveAll(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem));
            data.ClubDirectory.RemoveAll(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem));
            result.Clubs = data.Organizations.RemoveAll(x => x != null && IsGroupDemo(x.IsDemo, x.DemoGroupId, x.SourceSystem));
            data.DemoGroups.RemoveAll(x => x != null && string.Equals(x.Id, GroupId, StringComparison.OrdinalIgnoreCase));

            // A demo club name leaves data.Clubs only when no non-demo member, no non-demo
            // competition naming it as HostClub or GuestClub, and no non-demo organization of that
            // name remains. The check runs after the demo records are deleted, so they cannot keep
            // the name alive.
            foreach (string demoClubName in DemoClubNames)
            {
                bool realMemberExists = data.Members.Any(x => x != null && !x.IsDemo && string.Equals(x.Club, demoClubName, StringComparison.CurrentCultureIgnoreCase));
                bool realCompetitionExists = data.Competitions.Any(x => x != null && !x.IsDemo && (string.Equals(x.HostClub, demoClubName, StringComparison.CurrentCultureIgnoreCase) || string.Equals(x.GuestClub, demoClubName, StringComparison.CurrentCultureIgnoreCase)));
                bool realOrganizationExists = data.Organizations.Any(x => x != null && !x.IsDemo && string.Equals(x.Name, demoClubName, StringComparison.CurrentCultureIgnoreCase));
                if (!realMemberExists && !realCompetitionExists && !realOrganizationExists)
                    data.Clubs.RemoveAll(x => string.Equals(x, demoClubName, StringComparison.CurrentCultureIgnoreCase));
            }
            return result;
        }

        /// <summary>
        /// Spreads a total of 597 minus the rank over 20 series as evenly as possible. The first
        /// total % 20 series get one point more than the rest.
        /// </summary>
        private static List<decimal> BuildSeries(int clubIndex, int shooterIndex)
        {
            int rank = RankByClubAndShooter[clubIndex, shooterIndex];
            int total = 597 - rank; // rank 1 ergibt 596, letzter Schütze 573.
            // For example, rank 1 gives 596 = 29 × 20 remainder 16, which is 16 series of 30 and 4
            // of 29. Rank 24 gives 573 = 13 × 29 + 7 × 28. No series exceeds 30, the maximum for
            // three shots of 10.
            int baseValue = total / 20;
            int remainder = total % 20;
            var values = new List<decimal>();
            for (int series = 0; series < 20; series++)
                values.Add(baseValue + (series < remainder ? 1 : 0));
            return values;
        }

        /// <summary>
        /// A record belongs to the demo set when it is flagged IsDemo and carries this group id
        /// (case-insensitive). It also belongs when its SourceSystem equals the demo tag, whatever
        /// the flag says.
        /// </summary>
        private static bool IsGroupDemo(bool isDemo, string demoGroupId, string sourceSystem)
        {
            return (isDemo && string.Equals(demoGroupId, GroupId, StringComparison.OrdinalIgnoreCase)) ||
                string.Equals(sourceSystem, DemoSource, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces each null list on data with an empty one, so the Any, Add and RemoveAll calls
        /// in this class can run. Settings is handled separately by the callers.
        /// </summary>
        private static void EnsureLists(AppData data)
        {
            if (data.Competitions == null) data.Competitions = new List<CompetitionRecord>();
            if (data.Clubs == null) data.Clubs = new List<string>();
            if (data.Members == null) data.Members = new List<MemberRecord>();
            if (data.StartRegistrations == null) data.StartRegistrations = new List<StartRegistration>();
            if (data.Organizations == null) data.Organizations = new List<OrganizationRecord>();
            if (data.Memberships == null) data.Memberships = new List<MembershipRecord>();
            if (data.ImportLogs == null) data.ImportLogs = new List<ImportLogRecord>();
            if (data.MobileSessions == null) data.MobileSessions = new List<MobileSessionRecord>();
            if (data.ClubDirectory == null) data.ClubDirectory = new List<ClubDirectoryRecord>();
            if (data.DemoGroups == null) data.DemoGroups = new List<DemoGroupRecord>();
        }

        /// <summary>
        /// Pairs a created member with its club and the indices BuildSeries needs, carrying them
        /// from the club loop to the competition loop.
        /// </summary>
        private sealed class DemoSeed
        {
            public MemberRecord Member { get; set; }
            public OrganizationRecord Club { get; set; }
            public int ClubIndex { get; set; }
            public int ShooterIndex { get; set; }
        }
    }
}
