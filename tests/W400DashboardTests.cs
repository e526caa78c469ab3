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
        /// Starts the dashboard as Main does and opens tile 1.0, the main workspace; every modal
        /// window is closed by a timer, and the run is bounded.
        /// </summary>
        [Fact]
        public void DashboardStartsAndOpensTheMainWorkspace()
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
                            form.Close();
                        }
                        if (DateTime.UtcNow > deadline) Application.ExitThread();
                    };
                    closer.Start();
                    dashboard.Shown += delegate
                    {
                        try { typeof(W400DashboardForm).GetMethod("OpenWTarget", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dashboard, new object[] { "main" }); }
                        catch (TargetInvocationException ex) { failure = ex.InnerException; }
                        // Ends the message loop without the exit prompt and the final server backup.
                        Application.ExitThread();
                    };
                    Application.Run(dashboard);
                }
            }
            finally { Application.ThreadException -= onError; }
            Assert.Null(failure);
            Assert.Contains(nameof(MainForm), opened);
        }
    }
}
