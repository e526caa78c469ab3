/*
 * Shows a borderless, topmost splash window that draws a themed card with a title, version and
 * build line, an animated bow scene and a footer hint, then closes itself when the scene finishes.
 * Colours come from the theme manager's definitions, picked by a "Theme=" entry in a dashboard ini
 * file under the edition's data root. Once the form is shown it starts the scene and a 16 ms
 * timer, and each tick advances the scene, repaints when needed and checks for the end. All
 * painting uses a fixed 1150x800 layout that is scaled evenly and centred in whatever client size
 * the window ends up with.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ZenneRia
{
    internal sealed class W400SplashForm : Form
    {
        /// <summary>
        /// Holds the five colours copied from one theme definition, so painting only needs this
        /// object.
        /// </summary>
        private sealed class SplashTheme
        {
            public Color Background;
            public Color Surface;
            public Color Accent;
            public Color Text;
            public Color Muted;
        }

        /// <summary>
        /// If this resource is missing or unreadable, bowImage stays null and only scene frames can
        /// be drawn.
        /// </summary>
        private const string BowResource = "ZenneRia.BWStart.Bow.png";

        private readonly Timer closeTimer;
        private readonly SplashTheme theme;
        private readonly Image bowImage;
        private readonly BW1113BowSplash bowScene;

        public W400SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(1150, 800);
            MinimumSize = new Size(820, 570);
            DoubleBuffered = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            W400ThemeManager.FitBorderlessToWorkingArea(this, null);

            theme = LoadSavedTheme();
            BackColor = theme.Background;
            bowImage = LoadEmbeddedImage(BowResource);

            bowScene = new BW1113BowSplash();
            closeTimer = new Timer();
            // 16 ms gives roughly 60 ticks per second. A WinForms Timer ticks on the UI thread, so
            // the handler can call Invalidate and Close directly.
            closeTimer.Interval = 16;
            closeTimer.Tick += delegate(object sender, EventArgs e)
            {
                // A repaint is requested only when Advance returns true, so ticks that change
                // nothing cost no redraw.
                if (bowScene.Advance()) Invalidate();
                if (bowScene.Finished)
                {
                    // The timer and scene are stopped before Close so no later tick runs against a
                    // closing form.
                    closeTimer.Stop();
                    bowScene.Stop();
                    Close();
                }
            };

            Shown += delegate
            {
                // The fit to the working area is done again once the window is actually shown.
                W400ThemeManager.FitBorderlessToWorkingArea(this, null);
                Invalidate();
                // Update paints at once, so the first frame is on screen before the animation
                // clock starts.
                Update();
                bowScene.Start();
                closeTimer.Start();
            };
            // Stops both here as well, so closing by any other route also halts the animation.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                closeTimer.Stop();
                bowScene.Stop();
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // For example, an 820x570 client gives scale = min(0.713, 0.7125) = 0.7125, so left =
            // (820 - 819.375) / 2 ≈ 0.31 and top = 0. The layout keeps its aspect ratio, with any
            // spare space split evenly on both sides.
            float scale = Math.Min(ClientSize.Width / 1150f, ClientSize.Height / 800f);
            float left = (ClientSize.Width - 1150f * scale) / 2f;
            float top = (ClientSize.Height - 800f * scale) / 2f;
            // Saving the state lets the final Restore undo the translate and scale.
            GraphicsState state = g.Save();
            g.TranslateTransform(left, top);
            g.ScaleTransform(scale, scale);

            using (SolidBrush background = new SolidBrush(theme.Background))
            {
                g.FillRectangle(background, 0, 0, 1150, 800);
            }

            using (GraphicsPath card = BuildRoundedPath(new RectangleF(24, 24, 1102, 752), 24))
            using (SolidBrush cardBrush = new SolidBrush(theme.Surface))
            using (Pen cardBorder = new Pen(theme.Accent, 4.8f))
            {
                g.FillPath(cardBrush, card);
                g.DrawPath(cardBorder, card);
            }

            using (Font titleFont = new Font("Segoe UI", 31, FontStyle.Bold))
            using (Font versionFont = new Font("Segoe UI", 17, FontStyle.Bold))
            using (Font buildFont = new Font("Segoe UI", 12, FontStyle.Regular))
            using (SolidBrush titleBrush = new SolidBrush(theme.Text))
            using (SolidBrush mutedBrush = new SolidBrush(theme.Muted))
            {
                DrawCentered(g, W500Localization.T("Bogen- und Armbrustsport"), titleFont, titleBrush, new RectangleF(50, 48, 1050, 58));
                DrawCentered(g, W400Edition.VersionText, versionFont, titleBrush, new RectangleF(50, 105, 1050, 34));
                DrawCentered(g, W500Localization.T("Interne Build-ID") + " " + W400Edition.InternalBuildId + " · " + W500Localization.T(W400Edition.EditionText), buildFont, mutedBrush, new RectangleF(50, 139, 1050, 28));
            }

            // The scene's current frame is preferred, with the still image as a fallback. If both
            // are null the picture area is skipped, leaving only text on the card.
            Image displayedFrame = bowScene.CurrentFrame ?? bowImage;
            if (displayedFrame != null)
            {
                RectangleF imageRect = FitInside(displayedFrame, new RectangleF(120, 173, 910, 555));
                // The clip gets its own save and restore so the rounded clip does not cut off the
                // footer drawn afterwards.
                GraphicsState imageState = g.Save();
                using (GraphicsPath clip = BuildRoundedPath(imageRect, 18))
                using (SolidBrush matte = new SolidBrush(Color.FromArgb(10, 43, 32)))
                {
                    g.SetClip(clip);
                    g.FillRectangle(matte, imageRect);
                    g.DrawImage(displayedFrame, imageRect);
                }
                g.Restore(imageState);
            }

            using (Font footerFont = new Font("Segoe UI", 9.5f, FontStyle.Regular))
            using (SolidBrush footerBrush = new SolidBrush(theme.Muted))
            {
                DrawCentered(g, BW0300UiText.T("splash_continue"), footerFont, footerBrush, new RectangleF(50, 744, 1050, 22));
            }

            g.Restore(state);
        }

        private static RectangleF FitInside(Image image, RectangleF bounds)
        {
            // The smaller ratio makes the image fit on both axes. For example, a 1000x500 image in
            // 910x555 gives factor 0.91, a size of 910x455, and a top offset of (555 - 455) / 2 =
            // 50.
            float factor = Math.Min(bounds.Width / image.Width, bounds.Height / image.Height);
            float width = image.Width * factor;
            float height = image.Height * factor;

            return new RectangleF(
                bounds.Left + (bounds.Width - width) / 2f,
                bounds.Top + (bounds.Height - height) / 2f,
                width,
                height);
        }

        private static GraphicsPath BuildRoundedPath(RectangleF rectangle, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            // The diameter is kept at least 2 so the arcs stay valid when the radius is zero or
            // tiny.
            float diameter = Math.Max(2, radius * 2);
            RectangleF arc = new RectangleF(rectangle.X, rectangle.Y, diameter, diameter);

            // The arcs run clockwise: top-left (180°), top-right (270°), bottom-right (0°) and
            // bottom-left (90°). CloseFigure adds the straight edges between them.
            path.AddArc(arc, 180, 90);
            arc.X = rectangle.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = rectangle.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = rectangle.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        private static void DrawCentered(Graphics g, string value, Font font, Brush brush, RectangleF bounds)
        {
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                g.DrawString(value, font, brush, bounds, format);
            }
        }

        private static SplashTheme LoadSavedTheme()
        {
            // Builds one SplashTheme for each definition index from 0 to ThemeCount - 1, so the
            // saved number indexes straight into this array.
            SplashTheme[] themes = Enumerable.Range(0, W400ThemeManager.ThemeCount)
                .Select(index => W400ThemeManager.DefinitionAt(index))
                .Select(t => new SplashTheme
                {
                    Background = t.Background,
                    Surface = t.Surface,
                    Accent = t.Accent,
                    Text = t.Text,
                    Muted = t.Muted
                })
                .ToArray();

            int selected = 0;
            try
            {
                string file = Path.Combine(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), "dashboard-w5201.ini");
                if (File.Exists(file))
                {
                    foreach (string raw in File.ReadAllLines(file))
                    {
                        // Only the first line that starts with "Theme=" (ignoring case and leading
                        // spaces) counts. The break below stops the search even if its value fails
                        // to parse.
                        if (!raw.TrimStart().StartsWith("Theme=", StringComparison.OrdinalIgnoreCase)) continue;
                        int value;
                        if (int.TryParse(raw.Substring(raw.IndexOf('=') + 1).Trim(), out value))
                            selected = Math.Max(0, Math.Min(value, themes.Length - 1));
                        break;
                    }
                }
            }
            catch { }

            return themes[selected];
        }

        private static Image LoadEmbeddedImage(string resourceName)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    // The pixels are copied into a new Bitmap, so the returned image does not rely
                    // on the stream that is disposed when this block ends.
                    using (Image source = Image.FromStream(stream))
                        return new Bitmap(source);
                }
            }
            catch
            {
                return null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Managed parts are released only when disposing is true, and the timer is stopped
                // before disposal.
                if (closeTimer != null) { closeTimer.Stop(); closeTimer.Dispose(); }
                if (bowScene != null) bowScene.Dispose();
                if (bowImage != null) bowImage.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
