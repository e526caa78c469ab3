using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZenneRia.Tests
{
    [Collection("MainForm")]
    public class W400DashboardTests
    {
        /// <summary>
        /// Starts the dashboard as Main does and calls one of its methods with target once it is
        /// shown. A timer hands every modal window to answer, which returns true while it keeps
        /// the window open, and closes the others; the run is bounded. Gives the types of the
        /// windows seen.
        /// </summary>
        private static List<string> RunDashboard(string method, string target, Func<Form, bool> answer)
        {
            var opened = new List<string>();
            Exception failure = null;
            ThreadExceptionEventHandler onError = (s, e) => failure = e.Exception;
            Application.ThreadException += onError;
            try
            {
                using (var dashboard = new W400DashboardForm())
                using (var closer = new System.Windows.Forms.Timer { Interval = 200 })
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                    closer.Tick += delegate
                    {
                        foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != dashboard && f.Visible && f.Modal).ToList())
                        {
                            opened.Add(form.GetType().Name);
                            if (answer == null || DateTime.UtcNow > deadline || !answer(form)) form.Close();
                        }
                        if (DateTime.UtcNow > deadline) Application.ExitThread();
                    };
                    closer.Start();
                    dashboard.Shown += delegate
                    {
                        try { typeof(W400DashboardForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dashboard, new object[] { target }); }
                        catch (TargetInvocationException ex) { failure = ex.InnerException; }
                        // Ends the message loop without the exit prompt and the final server backup.
                        Application.ExitThread();
                    };
                    Application.Run(dashboard);
                }
            }
            finally { Application.ThreadException -= onError; }
            Assert.Null(failure);
            return opened;
        }

        /// <summary>
        /// Tile 1.0 after a restart: the workspace shows BW-01 … BW-05 and lists a competition that
        /// was saved before, by date and name.
        /// </summary>
        [Fact]
        public void MainWorkspaceShowsItsSectionsAndTheSavedCompetitions()
        {
            string subfolder = W1703EditionConfig.DataSubfolder, message;
            W6100MultiUser.Initialize(W1703DataSeparation.WCompetitionFile(subfolder), W1703DataSeparation.SharedFile(subfolder));
            Assert.True(W6100MultiUser.SetServerEnabled(false, out message), message);
            long generation;
            AppData data = W6100MultiUser.LoadAuthoritativeData(out generation);
            var saved = new CompetitionRecord { Name = "Herbstturnier", Date = new DateTime(2027, 3, 6), Status = "In Bearbeitung", SeriesCount = 2, ShotsPerSeries = 3, MaxPerShot = 10m };
            data.Competitions.Add(saved);
            W6100MultiUser.SaveAuthoritativeData(data, generation);
            try
            {
                int panels = -1;
                List<string> history = null;
                List<Control> lowerRow = null;
                Control entry = null;
                List<string> opened = RunDashboard("OpenWTarget", "main", form =>
                {
                    MainForm workspace = form as MainForm;
                    if (workspace == null) return false;
                    panels = MainFormCompetitionTests.Get<TableLayoutPanel>(workspace, "mainLayout").Controls.Count;
                    entry = MainFormCompetitionTests.Get<Control>(workspace, "entryGroupControl");
                    lowerRow = new[] { "participantGroupControl", "rankingGroupControl" }.Select(x => MainFormCompetitionTests.Get<Control>(workspace, x)).ToList();
                    history = MainFormCompetitionTests.Get<ComboBox>(workspace, "cmbHistory").Items.Cast<object>().Select(x => x.ToString()).ToList();
                    return false;
                });
                Assert.Contains(nameof(MainForm), opened);
                Assert.Equal(5, panels);
                // The window is narrower than 1500 px: BW-04 and BW-05 keep a row below BW-03.
                Assert.All(lowerRow, x => Assert.True(x.Top >= entry.Bottom && x.Height >= 100, x.Text + " " + x.Bounds));
                Assert.Contains("06.03.2027 - Herbstturnier", history);
            }
            finally
            {
                data = W6100MultiUser.LoadAuthoritativeData(out generation);
                data.Competitions.RemoveAll(x => x.Id == saved.Id);
                W6100MultiUser.SaveAuthoritativeData(data, generation);
            }
        }

        /// <summary>
        /// Tile 3.0, then "3.1 Ergebniserfassung": the hub closes and the main workspace is shown,
        /// scrolled so that the entry section starts in its upper half.
        /// </summary>
        [Fact]
        public void ResultEntryFromTheAnalysisHubShowsTheWorkspaceAtTheEntrySection()
        {
            bool clicked = false, entryInView = false;
            string status = null;
            RunDashboard("OpenWTarget", "analysis", form =>
            {
                MainForm workspace = form as MainForm;
                if (workspace != null)
                {
                    TableLayoutPanel layout = MainFormCompetitionTests.Get<TableLayoutPanel>(workspace, "mainLayout");
                    Control entry = MainFormCompetitionTests.Get<Control>(workspace, "entryGroupControl");
                    status = MainFormCompetitionTests.Get<Label>(workspace, "lblStatus").Text;
                    entryInView = entry.Top >= 0 && entry.Top < layout.ClientSize.Height / 2;
                    return false;
                }
                if (clicked || form.Text != "3.0 Ergebnisse und Auswertungen") return false;
                clicked = true;
                MainFormCompetitionTests.All(form).OfType<Button>().First(x => x.Text == "3.1 Ergebniserfassung - BW-03").PerformClick();
                return true;
            });
            Assert.True(clicked);
            Assert.Contains("3.1 Ergebniserfassung - BW-03", status);
            Assert.True(entryInView);
        }

        /// <summary>
        /// Tile 4.0 opens the catalogue centre; its entry 4.7 opens the reference catalogues with
        /// the federations and formats of one JSON catalogue and the classes of the other.
        /// </summary>
        [Fact]
        public void CatalogueCentreOpensTheReferenceCatalogues()
        {
            bool clicked = false;
            List<int> rows = null;
            RunDashboard("ActivateTile", "catalog", form =>
            {
                if (form.Text.StartsWith("4.7 ", StringComparison.Ordinal)) { rows = MainFormCompetitionTests.All(form).OfType<DataGridView>().Select(x => x.Rows.Count).ToList(); return false; }
                Button reference = MainFormCompetitionTests.All(form).OfType<Button>().FirstOrDefault(x => x.Text.StartsWith("4.7 ", StringComparison.Ordinal));
                if (reference == null || rows != null) return false;
                // Clicked after this tick, as a user's click comes from the message loop.
                if (!clicked) form.BeginInvoke((Action)reference.PerformClick);
                clicked = true;
                return true;
            });
            Assert.NotNull(rows);
            Assert.Equal(3, rows.Count);
            Assert.All(rows, x => Assert.True(x > 0));
        }
    }
}
