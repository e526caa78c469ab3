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

        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        /// <summary>
        /// Opens tile 1.0, the main workspace.
        /// </summary>
        [Fact]
        public void DashboardStartsAndOpensTheMainWorkspace()
        {
            Assert.Contains(nameof(MainForm), RunDashboard("OpenWTarget", "main", null));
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
                if (form.Text.StartsWith("4.7 ", StringComparison.Ordinal)) { rows = All(form).OfType<DataGridView>().Select(x => x.Rows.Count).ToList(); return false; }
                Button reference = All(form).OfType<Button>().FirstOrDefault(x => x.Text.StartsWith("4.7 ", StringComparison.Ordinal));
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
