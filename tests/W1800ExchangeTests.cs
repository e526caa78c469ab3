/*
 * Tests the exchange of starter packages between a host data set and a guest data set, the refusal
 * of changed packages, and the saved feature switch. FormFor places a data folder and a data set
 * into a MainForm, either a started one or one made without its constructor. Private MainForm
 * methods are then called by reflection. AnswerDialogs drives the modal dialogs those methods open
 * with a timer while the call runs. The main test carries an invitation from host to guest, a
 * submission back, and checks the registration, member, campaign status and audit that result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

namespace ZenneRia.Tests
{
    [Collection("MainForm")]
    public class W1800ExchangeTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temporary folder under which the host and guest data
        /// folders are created.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "w1800-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Only IOException is ignored when deleting; any other failure still fails the test.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>
        /// A MainForm without its constructor (no licence, no UI), or the started one given,
        /// carrying the data set and data folder the exchange code works on.
        /// </summary>
        internal static MainForm FormFor(string dataDirectory, AppData data, MainForm started = null)
        {
            // GetUninitializedObject skips every constructor, so fields hold their defaults until
            // set here.
            MainForm form = started ?? (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            // The finalizer of a form that was never constructed is suppressed so that it does not
            // run later on that uninitialized state.
            if (started == null) GC.SuppressFinalize(form);
            typeof(MainForm).GetField("dataDirectory", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, dataDirectory);
            typeof(MainForm).GetField("data", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, data);
            return form;
        }

        internal static object Call(object target, string name, params object[] args)
        {
            // Only private instance methods are found; the inner exception is thrown with a new
            // stack trace, but its type is kept for Assert.Throws.
            try { return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>
        /// Runs action while a bounded UI timer answers each new modal window once, as a user
        /// would: a file dialog with path, the list of members by ticking the first and creating
        /// the file, any other by Yes or its default button, or else it is closed. Clicks run after
        /// the tick, so the dialogs they open are answered too. Gives up after 20 s.
        /// </summary>
        private static void AnswerDialogs(Action action, string path)
        {
            var answered = new HashSet<Form>();
            // Mono's save dialog opens in the desktop folder and refuses any file while that
            // folder is missing, as on a fresh CI account.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            Stopwatch watch = Stopwatch.StartNew();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    Form open = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && x.Modal);
                    // A window already answered is skipped until 20 seconds have passed; after
                    // that it is handled again, and since no button is chosen then, it is closed.
                    if (open == null || (!answered.Add(open) && watch.Elapsed < TimeSpan.FromSeconds(20))) return;
                    List<Control> controls = MainFormCompetitionTests.All(open).ToList();
                    // The combo box in drop-down style is taken to be the file name field of a
                    // file dialog.
                    ComboBox fileName = controls.OfType<ComboBox>().FirstOrDefault(x => x.DropDownStyle == ComboBoxStyle.DropDown);
                    DataGridView members = controls.OfType<DataGridView>().FirstOrDefault();
                    if (fileName != null) fileName.Text = path;
                    // Ticks the Selected cell of the first row only, so exactly one member is
                    // reported.
                    if (members != null) members.Rows[0].Cells["Selected"].Value = true;
                    // After the time limit no button is used; a members grid uses its create
                    // button, and any other window uses Yes or else its accept button.
                    Button button = watch.Elapsed > TimeSpan.FromSeconds(20) ? null : members != null ? controls.OfType<Button>().Single(x => x.Text == "Meldedatei erstellen") : controls.OfType<Button>().FirstOrDefault(x => x.Text == "Yes") ?? open.AcceptButton as Button;
                    if (button == null) open.Close(); else open.BeginInvoke(new Action(button.PerformClick));
                };
                timer.Start();
                try { action(); } finally { timer.Stop(); }
            }
        }

        private W1800StarterPackage Invitation(CompetitionRecord competition, string hostDir)
        {
            // As CreateW1800InvitationPackage builds it.
            W1800FeatureSettings settings = W1800Storage.LoadSettings(hostDir);
            // The guest club id is left empty, and the deadline is fixed rather than derived from
            // the competition date.
            W1800StarterPackage package = new W1800StarterPackage { PackageType = "Invitation", CompetitionId = competition.Id, CompetitionName = competition.Name, CompetitionDate = competition.Date, Deadline = new DateTime(2031, 5, 1), HostClubId = settings.LocalClubId, HostClubName = competition.HostClub, GuestClubId = "", GuestClubName = "BSC Gast", Revision = 1 };
            package.AllowedDisciplines.Add("FITA 70 m"); package.AllowedClasses.Add("Damen"); package.AllowedStarts.Add("Start 1");
            return package;
        }

        [Fact]
        public void InvitationFromOneDataSetComesBackAsSubmissionAndItsStartersLandInTheCompetition()
        {
            string hostDir = Path.Combine(root, "host"), guestDir = Path.Combine(root, "guest"), submissionFile = Path.Combine(root, "Startermeldung.wsx");
            // The host creates the invitation with the 8.1 wizard ("Einladungspaket erstellen"),
            // PDF only, with a BW-to-BW package per club.
            AppData hostData = W2007InvitationTests.Data("BSC Gast", "gast@example.org");
            CompetitionRecord competition = hostData.Competitions.Single();
            using MainForm host = FormFor(hostDir, hostData, MainFormCompetitionTests.NewForm());
            InvitationCampaignRecord campaign = W2007InvitationTests.Wizard(host, hostData, hostDir, true, true);
            host.RunW2007Campaign(campaign);
            // The wizard created one recipient, whose package path is read here.
            string invitationFile = campaign.Recipients.Single().WsxPath;
            // Creating the invitation leaves exactly one audit entry in the host's exchange store.
            Assert.Equal("Einladung erstellt", W1800Storage.LoadExchangeStore(hostDir).Audit.Single().Action);

            // The guest club reads it into its own exchange store (ImportW1800InvitationPackages).
            W1800ExchangeStoreData guestStore = W1800Storage.LoadExchangeStore(guestDir);
            guestStore.Invitations.Add(W1800Storage.LoadStarterPackage(invitationFile));
            // Saving and then loading again checks that the invitation survives a round trip
            // through the guest store on disk.
            W1800Storage.SaveExchangeStore(guestDir, guestStore);
            W1800StarterPackage invitation = W1800Storage.LoadExchangeStore(guestDir).Invitations.Single();
            Assert.Equal(competition.Id, invitation.CompetitionId);
            Assert.Equal("BSC Gast", invitation.GuestClubName);
            Assert.Equal(competition.Date, invitation.CompetitionDate);
            // The wizard sets the deadline 14 days before the competition date.
            Assert.Equal(competition.Date.AddDays(-14), invitation.Deadline);

            // ...and reports one member with 8.7 "Schützen melden".
            AppData guestData = new AppData();
            guestData.Members.Add(new MemberRecord { FirstName = "Erika", LastName = "Müller", Club = "BSC Gast", ExternalId = "DSB-4711" });
            // The guest uses a started form of its own, disposed right after the submission is
            // written.
            using (MainForm guest = FormFor(guestDir, guestData, MainFormCompetitionTests.NewForm()))
                AnswerDialogs(() => Call(guest, "CreateW1800SubmissionPackage"), submissionFile);
            // A submission package carries no deadline, which reads back as DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, W1800Storage.LoadStarterPackage(submissionFile).Deadline);

            // The host reads it in with 8.7.1 "Starterliste einlesen": the campaign's club has
            // answered, and the audit names it.
            AnswerDialogs(() => Call(host, "ImportW1800SubmissionPackages"), submissionFile);
            Assert.Equal("Starterliste eingegangen", campaign.Recipients.Single().ResponseStatus);
            W1800ExchangeAuditRecord audit = W1800Storage.LoadExchangeStore(hostDir).Audit.Last();
            Assert.Equal("Startermeldung übernommen", audit.Action);
            Assert.Equal("BSC Gast", audit.ClubName);
            StartRegistration registration = hostData.StartRegistrations.Single();
            Assert.Equal(competition.Id, registration.CompetitionId);
            // The start slot comes from the invitation's allowed starts and is stored in the Sight
            // field.
            Assert.Equal("Start 1", registration.Sight);
            // The reported member is found in the host's own member list, holding the guest's name
            // and external id.
            MemberRecord reported = hostData.Members.Single(x => x.Id == registration.MemberId);
            Assert.Equal("Erika Müller", reported.FullName);
            Assert.Equal("DSB-4711", reported.ExternalId);
        }

        [Fact]
        public void TamperedOrUncheckedPackagesAreRefused()
        {
            CompetitionRecord competition = new CompetitionRecord { Name = "Pokal", Date = new DateTime(2031, 6, 1), HostClub = "SV Gastgeber" };
            string file = Path.Combine(root, "Einladung.wsx");
            // The package is saved with its checksum, and each edit below must then fail to load.
            W1800Storage.SaveStarterPackage(file, Invitation(competition, Path.Combine(root, "host")));
            string text = File.ReadAllText(file, Encoding.UTF8);
            // Changing one value without updating the checksum makes the load fail.
            File.WriteAllText(file, text.Replace("BSC Gast", "BSC Fremd"), new UTF8Encoding(false));
            Assert.Throws<InvalidDataException>(() => W1800Storage.LoadStarterPackage(file));
            // A package whose format string was changed is refused as well.
            File.WriteAllText(file, text.Replace("\"Format\":\"SCHIESSSPORT", "\"Format\":\"FREMD"), new UTF8Encoding(false));
            Assert.Throws<InvalidDataException>(() => W1800Storage.LoadStarterPackage(file));

            // A catalogue contribution (.wcat, XML) is taken only with a matching SHA-256.
            W1800CatalogPackage catalog = new W1800CatalogPackage { SenderName = "BM" };
            catalog.Disciplines.Add(new W1800CatalogDiscipline { Code = "1.10", Name = "Luftgewehr", SeriesCount = 4, ShotsPerSeries = 10, MaxPerShot = 10.9m });
            XmlSerializer xml = new XmlSerializer(typeof(W1800CatalogPackage));
            // The hash is taken over the XML written while Checksum is still unset, and that value
            // is then stored in a second serialization.
            StringWriter unsigned = new StringWriter(); xml.Serialize(unsigned, catalog);
            using (SHA256 sha = SHA256.Create()) catalog.Checksum = string.Concat(sha.ComputeHash(new UTF8Encoding(false).GetBytes(unsigned.ToString())).Select(x => x.ToString("x2")));
            StringWriter signed = new StringWriter(); xml.Serialize(signed, catalog);
            string wcat = Path.Combine(root, "Katalog.wcat");
            File.WriteAllText(wcat, signed.ToString(), new UTF8Encoding(false));
            Assert.Equal("Luftgewehr", W1800Storage.LoadCatalogPackage(wcat).Disciplines.Single().Name);
            // Changing one name after signing makes the loader refuse the file.
            File.WriteAllText(wcat, signed.ToString().Replace("Luftgewehr", "Luftpistole"), new UTF8Encoding(false));
            Assert.Throws<InvalidDataException>(() => W1800Storage.LoadCatalogPackage(wcat));
        }

        [Fact]
        public void FeatureSwitchesFollowTheSavedSettings()
        {
            string dir = Path.Combine(root, "data");
            MainForm form = FormFor(dir, new AppData());
            // With no settings saved in the folder, starter exchange is reported as enabled.
            Assert.True((bool)Call(form, "IsW1800StarterExchangeEnabled"));
            W1800FeatureSettings settings = W1800Storage.LoadSettings(dir);
            string clubId = settings.LocalClubId;
            settings.StarterExchangeEnabled = false;
            W1800Storage.SaveSettings(dir, settings);
            Assert.False((bool)Call(form, "IsW1800StarterExchangeEnabled"));
            // Saving the settings keeps the local club id that was created when they were first
            // loaded.
            Assert.Equal(clubId, W1800Storage.LoadSettings(dir).LocalClubId);
        }
    }
}
