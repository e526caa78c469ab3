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
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        private static T Get<T>(MainForm form, string field) { return (T)typeof(MainForm).GetField(field, Any).GetValue(form); }

        /// <summary>
        /// Starts the dashboard as Main does and opens a tile's target; every modal window is handed
        /// to answer (which closes it, or returns true when it handled it) by a timer, and the run is
        /// bounded. Returns the type names of the modal windows seen.
        /// </summary>
        private static List<string> OpenFromDashboard(string target, Func<Form, bool> answer)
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
                            if (!answer(form)) form.Close();
                        }
                        if (DateTime.UtcNow > deadline) Application.ExitThread();
                    };
                    closer.Start();
                    dashboard.Shown += delegate
                    {
                        try { typeof(W400DashboardForm).GetMethod("OpenWTarget", Any).Invoke(dashboard, new object[] { target }); }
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
            string subfolder = W1703EditionConfig.DataSubfolder;
            W6100MultiUser.Initialize(W1703DataSeparation.WCompetitionFile(subfolder), W1703DataSeparation.SharedFile(subfolder));
            string message;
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
                List<string> opened = OpenFromDashboard("main", form =>
                {
                    MainForm workspace = form as MainForm;
                    if (workspace == null) return false;
                    panels = Get<TableLayoutPanel>(workspace, "mainLayout").Controls.Count;
                    history = Get<ComboBox>(workspace, "cmbHistory").Items.Cast<object>().Select(x => x.ToString()).ToList();
                    return false;
                });
                Assert.Contains(nameof(MainForm), opened);
                Assert.Equal(5, panels);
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
            bool clicked = false;
            string status = null;
            bool entryInView = false;
            OpenFromDashboard("analysis", form =>
            {
                MainForm workspace = form as MainForm;
                if (workspace != null)
                {
                    TableLayoutPanel layout = Get<TableLayoutPanel>(workspace, "mainLayout");
                    status = Get<Label>(workspace, "lblStatus").Text;
                    Control entry = Get<Control>(workspace, "entryGroupControl");
                    entryInView = entry.Top >= 0 && entry.Top < layout.ClientSize.Height / 2;
                    return false;
                }
                if (clicked || form.Text != "3.0 Ergebnisse und Auswertungen") return false;
                clicked = true;
                All(form).OfType<Button>().First(x => x.Text == "3.1 Ergebniserfassung - BW-03").PerformClick();
                return true;
            });
            Assert.True(clicked);
            Assert.Contains("3.1 Ergebniserfassung - BW-03", status);
            Assert.True(entryInView);
        }

        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }
    }
}
