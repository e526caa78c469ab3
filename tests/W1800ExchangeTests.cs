using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Xunit;

namespace ZenneRia.Tests
{
    public class W1800ExchangeTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "w1800-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>
        /// A MainForm without its constructor (no licence, no UI), carrying only the data set
        /// and data folder the exchange code works on.
        /// </summary>
        internal static MainForm FormFor(string dataDirectory, AppData data)
        {
            MainForm form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            GC.SuppressFinalize(form);
            typeof(MainForm).GetField("dataDirectory", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, dataDirectory);
            typeof(MainForm).GetField("data", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, data);
            return form;
        }

        internal static object Call(object target, string name, params object[] args)
        {
            try { return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        private W1800StarterPackage Invitation(CompetitionRecord competition, string hostDir)
        {
            // As CreateW1800InvitationPackage builds it.
            W1800FeatureSettings settings = W1800Storage.LoadSettings(hostDir);
            W1800StarterPackage package = new W1800StarterPackage { PackageType = "Invitation", CompetitionId = competition.Id, CompetitionName = competition.Name, CompetitionDate = competition.Date, Deadline = new DateTime(2031, 5, 1), HostClubId = settings.LocalClubId, HostClubName = competition.HostClub, GuestClubId = "", GuestClubName = "BSC Gast", Revision = 1 };
            package.AllowedDisciplines.Add("FITA 70 m"); package.AllowedClasses.Add("Damen"); package.AllowedStarts.Add("Start 1");
            return package;
        }

        [Fact]
        public void InvitationFromOneDataSetComesBackAsSubmissionAndItsStartersLandInTheCompetition()
        {
            string hostDir = Path.Combine(root, "host"), guestDir = Path.Combine(root, "guest");
            // The host creates the invitation with the 8.1 wizard ("Einladungspaket erstellen"),
            // PDF only, with a BW-to-BW package per club.
            AppData hostData = W2007InvitationTests.Data("BSC Gast", "gast@example.org");
            CompetitionRecord competition = hostData.Competitions.Single();
            MainForm host = FormFor(hostDir, hostData);
            InvitationCampaignRecord campaign = W2007InvitationTests.Wizard(host, hostData, hostDir, true, true);
            host.RunW2007Campaign(campaign);
            string invitationFile = campaign.Recipients.Single().WsxPath;
            Assert.Equal("Einladung erstellt", W1800Storage.LoadExchangeStore(hostDir).Audit.Single().Action);

            // The guest club reads it into its own exchange store (ImportW1800InvitationPackages).
            W1800ExchangeStoreData guestStore = W1800Storage.LoadExchangeStore(guestDir);
            guestStore.Invitations.Add(W1800Storage.LoadStarterPackage(invitationFile));
            W1800Storage.SaveExchangeStore(guestDir, guestStore);
            W1800StarterPackage invitation = W1800Storage.LoadExchangeStore(guestDir).Invitations.Single();
            Assert.Equal(competition.Id, invitation.CompetitionId);
            Assert.Equal("BSC Gast", invitation.GuestClubName);
            Assert.Equal(competition.Date, invitation.CompetitionDate);
            Assert.Equal(competition.Date.AddDays(-14), invitation.Deadline);

            // ...and reports one member as CreateW1800SubmissionPackage builds the package.
            MemberRecord member = new MemberRecord { FirstName = "Erika", LastName = "Müller", Club = "BSC Gast" };
            W1800StarterPackage submission = new W1800StarterPackage { PackageType = "Submission", ParentPackageId = invitation.PackageId, CompetitionId = invitation.CompetitionId, CompetitionName = invitation.CompetitionName, CompetitionFrom = invitation.CompetitionFrom, CompetitionTo = invitation.CompetitionTo, Location = invitation.Location, Organizer = invitation.Organizer, SenderName = invitation.Organizer, ClubId = invitation.ClubId, ClubName = invitation.ClubName, GuestClubId = "LOCAL-TEST", GuestClubName = "BSC Gast", Federation = invitation.Federation, Discipline = invitation.Discipline, ClassName = invitation.ClassName };
            submission.Entries.Add(new W1800StarterEntry { MemberId = member.Id, FirstName = member.FirstName, LastName = member.LastName, Member = member.FullName, ClubName = member.Club, Discipline = invitation.AllowedDisciplines[0], ClassName = invitation.AllowedClasses[0], StartLabel = invitation.AllowedStarts[0], Status = "neu" });
            string submissionFile = Path.Combine(root, "Startermeldung.wsx");
            W1800Storage.SaveStarterPackage(submissionFile, submission);

            // The host takes the starters over as ImportW1800SubmissionPackages does.
            W1800StarterPackage received = W1800Storage.LoadStarterPackage(submissionFile);
            Assert.Equal(DateTime.MinValue, received.Deadline);
            foreach (W1800StarterEntry entry in received.Entries) Call(host, "ApplyW1800StarterEntry", received, competition, entry);
            StartRegistration registration = hostData.StartRegistrations.Single();
            Assert.Equal(competition.Id, registration.CompetitionId);
            Assert.Equal("Start 1", registration.Sight);
            Assert.Equal("Erika Müller", hostData.Members.Single(x => x.Id == registration.MemberId).FullName);
        }

        [Fact]
        public void TamperedOrUncheckedPackagesAreRefused()
        {
            CompetitionRecord competition = new CompetitionRecord { Name = "Pokal", Date = new DateTime(2031, 6, 1), HostClub = "SV Gastgeber" };
            string file = Path.Combine(root, "Einladung.wsx");
            W1800Storage.SaveStarterPackage(file, Invitation(competition, Path.Combine(root, "host")));
            string text = File.ReadAllText(file, Encoding.UTF8);
            File.WriteAllText(file, text.Replace("BSC Gast", "BSC Fremd"), new UTF8Encoding(false));
            Assert.Throws<InvalidDataException>(() => W1800Storage.LoadStarterPackage(file));
            File.WriteAllText(file, text.Replace("\"Format\":\"SCHIESSSPORT", "\"Format\":\"FREMD"), new UTF8Encoding(false));
            Assert.Throws<InvalidDataException>(() => W1800Storage.LoadStarterPackage(file));

            // A catalogue contribution (.wcat, XML) is taken only with a matching SHA-256.
            W1800CatalogPackage catalog = new W1800CatalogPackage { SenderName = "BM" };
            catalog.Disciplines.Add(new W1800CatalogDiscipline { Code = "1.10", Name = "Luftgewehr", SeriesCount = 4, ShotsPerSeries = 10, MaxPerShot = 10.9m });
            XmlSerializer xml = new XmlSerializer(typeof(W1800CatalogPackage));
            StringWriter unsigned = new StringWriter(); xml.Serialize(unsigned, catalog);
            using (SHA256 sha = SHA256.Create()) catalog.Checksum = string.Concat(sha.ComputeHash(new UTF8Encoding(false).GetBytes(unsigned.ToString())).Select(x => x.ToString("x2")));
            StringWriter signed = new StringWriter(); xml.Serialize(signed, catalog);
            string wcat = Path.Combine(root, "Katalog.wcat");
            File.WriteAllText(wcat, signed.ToString(), new UTF8Encoding(false));
            Assert.Equal("Luftgewehr", W1800Storage.LoadCatalogPackage(wcat).Disciplines.Single().Name);
            File.WriteAllText(wcat, signed.ToString().Replace("Luftgewehr", "Luftpistole"), new UTF8Encoding(false));
            Assert.Throws<InvalidDataException>(() => W1800Storage.LoadCatalogPackage(wcat));
        }

        [Fact]
        public void FeatureSwitchesFollowTheSavedSettings()
        {
            string dir = Path.Combine(root, "data");
            MainForm form = FormFor(dir, new AppData());
            Assert.True((bool)Call(form, "IsW1800StarterExchangeEnabled"));
            W1800FeatureSettings settings = W1800Storage.LoadSettings(dir);
            string clubId = settings.LocalClubId;
            settings.StarterExchangeEnabled = false;
            W1800Storage.SaveSettings(dir, settings);
            Assert.False((bool)Call(form, "IsW1800StarterExchangeEnabled"));
            Assert.Equal(clubId, W1800Storage.LoadSettings(dir).LocalClubId);
        }
    }
}
