/*
 * These tests cover how W6100DataSafety stores AppData. SavePair splits the data into a
 * competition file and a shared master-data file, and LoadPair joins them again. When a save was
 * cut short, LoadPair falls back to the last complete pair, and it refuses a file that stands
 * alone or matches nothing it recorded. Verified full backups and merged snapshots carry a SHA-256
 * that makes a changed payload fail to load. xUnit builds a new instance for each test, so each
 * test gets its own empty temp folder, and Dispose removes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ZenneRia.Tests
{
    /// <summary>
    /// The data pair (competition file + shared master-data file) and the verified backups of
    /// W6100DataSafety, each test in its own temp folder.
    /// </summary>
    public class W6100DataSafetyTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives the GUID as 32 hex digits without hyphens, so every instance gets
        /// its own folder name.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "bw-data-" + Guid.NewGuid().ToString("N"));
        private string CompetitionFile { get { return Path.Combine(folder, "w-wettkaempfe.xml"); } }
        private string SharedFile { get { return Path.Combine(folder, "gemeinsame-stammdaten.xml"); } }

        public W6100DataSafetyTests() { Directory.CreateDirectory(folder); }

        /// <summary>
        /// Errors from the delete are swallowed, so cleanup can never fail a test that passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch { } }

        /// <summary>
        /// Builds one competition with one participant, linked by Id to one member and to one start
        /// registration. The series 29 + 28 = 57 match CalculatedTotalAtCorrection, while
        /// CorrectedTotal is 55, so after loading Total must read 55 and CalculatedTotal 57. The
        /// other set fields give the round trip something to check in each part of the data.
        /// </summary>
        private static AppData Sample(string competitionName)
        {
            AppData data = new AppData();
            data.Clubs.Add("SV Morgenrot");
            var member = new MemberRecord { FirstName = "Anna", LastName = "Berg", Club = "SV Morgenrot", ExternalResultsInOverallStatistics = true };
            data.Members.Add(member);
            data.Settings.EnableMultipleClubs = true;
            data.Settings.AdditionalGuestClubCount = 3;
            data.Settings.CertificateTextRules.Add(new CertificateTextRule { FromPlace = 1, ToPlace = 3, Text = "Siegertext" });
            var competition = new CompetitionRecord { Name = competitionName, Date = new DateTime(2027, 3, 6), SeriesCount = 2, ShotsPerSeries = 3, MaxPerShot = 10m, Revision = 4 };
            competition.GuestClubs.Add("SG Eichenhain");
            competition.Participants.Add(new ParticipantResult
            {
                StartNumber = "001", FirstName = "Anna", LastName = "Berg", Club = "SV Morgenrot", MemberId = member.Id,
                SeriesValues = new List<decimal> { 29m, 28m }, HasTotalCorrection = true, CorrectedTotal = 55m, CalculatedTotalAtCorrection = 57m,
                TotalCorrectionReason = "Rechenfehler", TieDistanceMm = 12.5m, TieDistanceEntered = true,
                BowDetails = new BW0300ResultDetails { DetailsEntered = true, ArrowTokens = new List<string> { "X", "10", "9" } }
            });
            data.Competitions.Add(competition);
            data.StartRegistrations.Add(new StartRegistration { MemberId = member.Id, CompetitionId = competition.Id, CompetitionName = competitionName });
            return data;
        }

        [Fact]
        public void SavePair_LoadPair_RoundTripSplitsAndJoinsBothFiles()
        {
            AppData data = Sample("Vereinsmeisterschaft");
            W6100DataSafety.SavePair(data, CompetitionFile, SharedFile);

            // The competition file carries no master data, the shared file no competitions.
            Assert.Empty(W1703DataSeparation.TryLoad(CompetitionFile).Members);
            // The split is checked on each file alone before the two are joined again.
            Assert.Empty(W1703DataSeparation.TryLoad(SharedFile).Competitions);

            AppData loaded = W6100DataSafety.LoadPair(CompetitionFile, SharedFile);
            CompetitionRecord competition = Assert.Single(loaded.Competitions);
            ParticipantResult participant = Assert.Single(competition.Participants);
            MemberRecord member = Assert.Single(loaded.Members);
            // The Ids and Revision 4 must come back unchanged, or the links and the revision
            // counting would break after a reload.
            Assert.Equal(data.Competitions[0].Id, competition.Id);
            Assert.Equal(4, competition.Revision);
            Assert.Equal(new[] { "SG Eichenhain" }, competition.GuestClubs);
            Assert.Equal(member.Id, participant.MemberId);
            Assert.Equal("Anna Berg", participant.FullName);
            Assert.Equal(55m, participant.Total);
            Assert.Equal(57m, participant.CalculatedTotal);
            Assert.Equal(12.5m, participant.TieDistanceMm);
            Assert.Equal(new[] { "X", "10", "9" }, participant.BowDetails.ArrowTokens);
            Assert.True(member.ExternalResultsInOverallStatistics);
            Assert.Equal(competition.Id, Assert.Single(loaded.StartRegistrations).CompetitionId);
            Assert.Equal(3, loaded.Settings.AdditionalGuestClubCount);
            Assert.Equal("Siegertext", Assert.Single(loaded.Settings.CertificateTextRules).Text);
            // Stored distance lists are read as stored, not added to the defaults.
            Assert.Equal(StandSettings.CreateDefaults().HomeHandgunDistances, loaded.Settings.HomeHandgunDistances);
        }

        [Fact]
        public void LoadPair_AfterInterruptedSave_KeepsLastCompleteGeneration()
        {
            // Two complete generations are written. The second adds the club "Neuer Verein", which
            // lives in the shared file.
            W6100DataSafety.SavePair(Sample("Generation 1"), CompetitionFile, SharedFile);
            AppData second = Sample("Generation 2");
            second.Clubs.Add("Neuer Verein");
            W6100DataSafety.SavePair(second, CompetitionFile, SharedFile);

            // SavePair breaks off after the competition file: the new file stands beside the old
            // shared file, and the last recorded pair is found again.
            AppData third = Sample("Generation 3");
            // Only the competition file of generation 3 is written, which leaves the pair
            // unmatched.
            W1703DataSeparation.SaveCompetition(third, CompetitionFile);
            AppData loaded = W6100DataSafety.LoadPair(CompetitionFile, SharedFile);
            Assert.Equal("Generation 2", Assert.Single(loaded.Competitions).Name);
            Assert.Contains("Neuer Verein", loaded.Clubs);

            // A file that matches neither itself nor its .bak copy is refused.
            File.WriteAllText(CompetitionFile + ".bak", File.ReadAllText(CompetitionFile));
            // Copying the unmatched file over its .bak copy removes the last way back, so loading
            // must throw instead of joining the mismatched pair.
            Assert.Throws<InvalidDataException>(() => W6100DataSafety.LoadPair(CompetitionFile, SharedFile));
        }

        [Fact]
        public void LoadPair_NoFilesGivesEmptyData_OneFileAloneIsRefused()
        {
            // With neither file present, LoadPair returns empty data with a Settings object and
            // does not throw.
            AppData fresh = W6100DataSafety.LoadPair(CompetitionFile, SharedFile);
            Assert.Empty(fresh.Competitions);
            Assert.NotNull(fresh.Settings);

            // Only the shared file exists here, and one file of the pair alone is refused.
            W1703DataSeparation.SaveShared(Sample("x"), SharedFile);
            Assert.Throws<InvalidDataException>(() => W6100DataSafety.LoadPair(CompetitionFile, SharedFile));
        }

        [Fact]
        public void DemoData_KeepTheirLinksThroughSavePairAndLoadPair()
        {
            AppData data = new AppData();
            // The demo data holds 24 members, and the counts below expect one participant for each
            // of them.
            W1713DemoDataResult result = W1713DemoData.CreateOrReplace(data);
            Assert.Equal(24, result.Members);
            W6100DataSafety.SavePair(data, CompetitionFile, SharedFile);

            AppData loaded = W6100DataSafety.LoadPair(CompetitionFile, SharedFile);
            Assert.True(loaded.Settings.K2DemoDataProvisioned);
            Assert.False(W1713DemoData.NeedsSharedCompetitionMigration(loaded));
            // Members, clubs and the competition got their ids when they were built, so every
            // link made from them leads to a stored record.
            CompetitionRecord competition = Assert.Single(loaded.Competitions);
            Assert.False(string.IsNullOrEmpty(competition.Id));
            // Both counts being 24 shows that no two participants and no two members share an Id
            // after the round trip.
            Assert.Equal(24, competition.Participants.Select(x => x.Id).Distinct().Count());
            Assert.Equal(24, loaded.Members.Select(x => x.Id).Distinct().Count());
            Assert.All(competition.Participants, p => Assert.Contains(loaded.Members, m => m.Id == p.MemberId));
            Assert.All(loaded.StartRegistrations, s => Assert.Equal(competition.Id, s.CompetitionId));
            // Each membership must point at a stored organization, and so must the competition's
            // host.
            Assert.All(loaded.Memberships, m => Assert.Contains(loaded.Organizations, o => o.Id == m.OrganizationId));
            Assert.Contains(loaded.Organizations, o => o.Id == competition.HostOrganizationId);
        }

        [Fact]
        public void FullBackup_IsWrittenRestoredAndRefusedAfterOnePayloadByteChanged()
        {
            string path = Path.Combine(folder, "Sicherung.xml");
            // The returned hash must equal the file's SHA-256, so the sidecar and the check agree.
            string hash = W6100DataSafety.SaveVerifiedFullBackup(Sample("Landesmeisterschaft"), path);
            // The returned hash is the file's SHA-256, as the .sha256.txt sidecars record it.
            Assert.Equal(W1703DataSeparation.Sha256File(path), hash);

            AppData restored;
            string error;
            Assert.True(W6100DataSafety.TryLoadVerifiedFullBackup(path, out restored, out error), error);
            Assert.Equal("Landesmeisterschaft", Assert.Single(restored.Competitions).Name);
            Assert.Equal("Anna", Assert.Single(restored.Members).FirstName);

            // The backup is XML whose PayloadBase64 element holds the payload. The bytes are
            // decoded, one byte at the position of the name is set to 'K', and the payload is
            // written back without updating the stored hash.
            XDocument document = XDocument.Load(path);
            XElement payloadElement = document.Root.Element("PayloadBase64");
            byte[] payload = Convert.FromBase64String(payloadElement.Value);
            int index = Encoding.UTF8.GetString(payload).IndexOf("Landesmeisterschaft", StringComparison.Ordinal);
            payload[index] = (byte)'K';
            payloadElement.Value = Convert.ToBase64String(payload);
            document.Save(path);

            // A hash mismatch fails the load with a null result and an error that names SHA-256.
            Assert.False(W6100DataSafety.TryLoadVerifiedFullBackup(path, out restored, out error));
            Assert.Null(restored);
            Assert.Contains("SHA-256", error);
        }

        [Fact]
        public void MergedSnapshot_IsNewFileEachTimeAndLoadsAsBackup()
        {
            string snapshotFolder = Path.Combine(folder, "Datenrettung");
            // Two calls with the same prefix leave two files matching "MILELOR-Auto-*.xml", so the
            // second snapshot does not overwrite the first.
            string first = W6100DataSafety.CreateVerifiedMergedSnapshot(Sample("Stand A"), snapshotFolder, "MILELOR-Auto");
            string second = W6100DataSafety.CreateVerifiedMergedSnapshot(Sample("Stand B"), snapshotFolder, "MILELOR-Auto");
            Assert.NotEqual(first, second);
            Assert.Equal(2, Directory.GetFiles(snapshotFolder, "MILELOR-Auto-*.xml").Length);

            AppData restored;
            string label;
            // A snapshot loads through the same verified reader as a full backup, and it still
            // holds the state passed to that call.
            Assert.True(W6100DataSafety.TryLoadVerifiedFullBackup(first, out restored, out label), label);
            Assert.Equal("Stand A", Assert.Single(restored.Competitions).Name);
            Assert.Single(restored.Members);
        }
    }
}
