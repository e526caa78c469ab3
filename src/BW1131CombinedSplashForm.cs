/*
 * Covers one monitor with a borderless, topmost splash window that plays an embedded WAV and
 * repaints about every 16 ms until 8.1 seconds have passed, then closes itself. Each frame is
 * drawn by a renderer object that receives the stopwatch's elapsed seconds, so RenderAt can also
 * draw any chosen moment onto another Graphics. Attempts by the user to close the window are
 * cancelled until the timer finishes. Dispose releases the timer, the sound player, its buffered
 * audio and the renderer.
 */
namespace ZenneRia {

    internal sealed class BW1131CombinedSplashForm : System.Windows.Forms.Form {
        internal const double DurationSeconds = 8.1;
        internal const string RifleResource = "ZenneRia.BW1131Combined.Rifle.png";
        internal const string PistolResource = "ZenneRia.BW1131Combined.Pistol.png";
        internal const string AudioResource = "ZenneRia.BW1131Combined.Audio.wav";

        private readonly System.Windows.Forms.Timer animationTimer;
        private readonly BW1131CombinedSplashRenderer scene;
        private System.IO.MemoryStream audioStream;
        private System.Media.SoundPlayer player;
        private bool completed;
        private bool started;
        private readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Uses the monitor under the mouse pointer and the first two splash texts.
        /// </summary>
        internal BW1131CombinedSplashForm()
            : this(System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position),
                BW1131StartupOptions.SplashText(0), BW1131StartupOptions.SplashText(1),
                W400Edition.VersionText) {
        }

        internal BW1131CombinedSplashForm(System.Windows.Forms.Screen monitor, string subtitle, string slogan, string version) {
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            // A null monitor falls back to the primary screen. Bounds, not WorkingArea, makes the
            // form cover the whole screen, taskbar area included.
            Bounds = (monitor ?? System.Windows.Forms.Screen.PrimaryScreen).Bounds;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            ShowInTaskbar = false;
            TopMost = true;
            ControlBox = false;
            MinimizeBox = false;
            MaximizeBox = false;
            Text = "B-SOFTWARE";
            BackColor = System.Drawing.Color.FromArgb(7, 21, 14);
            DoubleBuffered = true;
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint
                | System.Windows.Forms.ControlStyles.ResizeRedraw
                | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint
                | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            scene = new BW1131CombinedSplashRenderer(subtitle, slogan, version);
            PrepareAudio();
            animationTimer = new System.Windows.Forms.Timer { Interval = 16 };
            animationTimer.Tick += OnAnimationTick;
        }

        protected override void OnShown(System.EventArgs e) {
            base.OnShown(e);
            // Guards against a second Shown event restarting the clock and audio.
            if (started)
                return;

            started = true;
            // Paints the first frame synchronously before the clock starts, so that frame is drawn
            // at time zero.
            Refresh();

            clock.Start();
            // Playback failures are swallowed, so the splash still runs, silently.
            try {
                if (player != null)
                    player.Play();
            } catch {
            }

            animationTimer.Start();
        }

        private void OnAnimationTick(object sender, System.EventArgs e) {
            if (clock.Elapsed.TotalSeconds >= DurationSeconds) {
                // Set before Close so OnFormClosing lets this close through.
                completed = true;
                animationTimer.Stop();
                Close();
                return;
            }
            Invalidate();
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
            base.OnPaint(e);
            RenderAt(e.Graphics, ClientSize, clock.Elapsed.TotalSeconds);
        }

        internal void RenderAt(System.Drawing.Graphics graphics, System.Drawing.Size viewport, double timeSeconds) {
            scene.RenderAt(graphics, viewport, timeSeconds);
        }

        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e) {
            // Only user-initiated closes are blocked, and only before completion. Other close
            // reasons, such as Windows shutting down, pass through.
            if (!completed && e.CloseReason == System.Windows.Forms.CloseReason.UserClosing)
                e.Cancel = true;
            base.OnFormClosing(e);
        }

        private void PrepareAudio() {
            try {
                // If the resource is missing, player stays null and the splash runs silently.
                using (var resource = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(AudioResource)) {
                    if (resource == null)
                        return;
                    // The resource stream is disposed by the using block, so its bytes are copied
                    // into a stream the form owns. The player reads from that stream, and Dispose
                    // frees it later.
                    audioStream = new System.IO.MemoryStream();
                    resource.CopyTo(audioStream);
                }
                audioStream.Position = 0;
                player = new System.Media.SoundPlayer(audioStream);
                // Loads the data synchronously here rather than when playback starts in OnShown.
                player.Load();
            } catch {
                // Any failure drops both objects, leaving the form in the same silent state as a
                // missing resource.
                if (player != null) {
                    player.Dispose();
                    player = null;
                }
                if (audioStream != null) {
                    audioStream.Dispose();
                    audioStream = null;
                }
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                clock.Stop();
                if (animationTimer != null) {
                    animationTimer.Stop();
                    animationTimer.Dispose();
                }
                if (player != null) {
                    // Stop may throw; that is ignored so the remaining resources are still
                    // released.
                    try { player.Stop(); } catch { }
                    player.Dispose();
                    player = null;
                }
                if (audioStream != null) {
                    audioStream.Dispose();
                    audioStream = null;
                }
                if (scene != null)
                    scene.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
