/*
 * Draws the start screen animation as a function of elapsed time alone, so any frame can be drawn
 * again or skipped. RenderAt clamps the time to the form's duration, paints a vertical gradient,
 * then the target, the arrow, the pictures, four text lines and a progress bar. Most elements are
 * timed by Fade windows that are placed around FlightSeconds, so changing that constant shifts the
 * whole sequence. Every size comes from unit, one hundredth of the shorter viewport side, so the
 * scene scales with the window. The constructor loads the pictures once, and Dispose frees them;
 * after that, RenderAt draws nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;

namespace ZenneRia
{
    /// <summary>
    /// Draws the frames of the combined start screen (BW1131CombinedSplashForm) for any point in
    /// time: an arrow flies into a target, then the product name, subtitle, slogan and version fade
    /// in while a progress line runs along the bottom. The rifle and pistol pictures are embedded
    /// resources; when a build carries none, the scene is drawn without them.
    /// </summary>
    internal sealed class BW1131CombinedSplashRenderer : IDisposable
    {
        /// <summary>
        /// The arrow lands at this time. The hit flash and the name fade start here, and the
        /// subtitle, slogan and version follow 0.5, 1.1 and 1.6 seconds later.
        /// </summary>
        private const double FlightSeconds = 2.2;
        private readonly string subtitle;
        private readonly string slogan;
        private readonly string version;
        private readonly Image rifle;
        private readonly Image pistol;
        private bool disposed;

        internal BW1131CombinedSplashRenderer(string subtitle, string slogan, string version)
        {
            // Null texts are stored as "", so the fields are never null.
            this.subtitle = subtitle ?? "";
            this.slogan = slogan ?? "";
            this.version = version ?? "";
            // Either image is null when its resource is absent or unreadable, and DrawPicture
            // skips null images.
            rifle = LoadImage(BW1131CombinedSplashForm.RifleResource);
            pistol = LoadImage(BW1131CombinedSplashForm.PistolResource);
        }

        /// <summary>
        /// Returns a Bitmap copy that is independent of the resource stream, or null.
        /// Image.FromStream needs its stream for the image's lifetime, so copying lets both the
        /// stream and the source image be disposed here.
        /// </summary>
        private static Image LoadImage(string resourceName)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    // The copy no longer needs the resource stream.
                    using (Image source = Image.FromStream(stream))
                        return new Bitmap(source);
                }
            }
            catch (Exception)
            {
                // Any load failure just leaves that picture out of the scene.
                return null;
            }
        }

        /// <summary>
        /// Draws the frame for timeSeconds after the start into a viewport of the given size. Times
        /// before 0 draw the first frame, times after the end the last one.
        /// </summary>
        internal void RenderAt(Graphics graphics, Size viewport, double timeSeconds)
        {
            // After Dispose the images are freed, so drawing stops. An empty viewport would make
            // unit zero.
            if (disposed || graphics == null || viewport.Width <= 0 || viewport.Height <= 0) return;
            double duration = BW1131CombinedSplashForm.DurationSeconds;
            // For example, -1 becomes 0 and any time past the duration becomes the duration, which
            // keeps progress within 0 to 1.
            double t = Math.Max(0, Math.Min(duration, timeSeconds));
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            Rectangle bounds = new Rectangle(Point.Empty, viewport);
            using (LinearGradientBrush background = new LinearGradientBrush(bounds, Color.FromArgb(7, 21, 14), Color.FromArgb(18, 58, 38), LinearGradientMode.Vertical))
                graphics.FillRectangle(background, bounds);

            // For example, an 800×450 viewport gives unit 4.5, so the target radius of 13 units is
            // 58.5 px.
            float unit = Math.Min(viewport.Width, viewport.Height) / 100f;
            PointF target = new PointF(viewport.Width * 0.72f, viewport.Height * 0.36f);
            DrawTarget(graphics, target, unit * 13f, t);
            DrawArrow(graphics, viewport, target, unit, t);
            // The pictures start 0.4 s after the hit and are fully visible 1 s later.
            DrawPictures(graphics, viewport, unit, Fade(t, 2.6, 1.0));

            float textAlpha = (float)Fade(t, FlightSeconds, 1.2);
            // The name box starts at 56% of the height and is 11 units tall. The subtitle and
            // slogan stack directly below it at +11 and +17 units, while the version is anchored 9
            // units above the bottom.
            DrawText(graphics, "B-SOFTWARE", unit * 7.5f, FontStyle.Bold, Color.White, textAlpha, new RectangleF(0, viewport.Height * 0.56f, viewport.Width, unit * 11f));
            DrawText(graphics, subtitle, unit * 3.4f, FontStyle.Bold, Color.FromArgb(246, 183, 45), (float)Fade(t, FlightSeconds + 0.5, 1.0), new RectangleF(0, viewport.Height * 0.56f + unit * 11f, viewport.Width, unit * 6f));
            DrawText(graphics, slogan, unit * 2.4f, FontStyle.Italic, Color.FromArgb(214, 231, 219), (float)Fade(t, FlightSeconds + 1.1, 1.0), new RectangleF(0, viewport.Height * 0.56f + unit * 17f, viewport.Width, unit * 5f));
            DrawText(graphics, version, unit * 1.8f, FontStyle.Regular, Color.FromArgb(163, 190, 172), (float)Fade(t, FlightSeconds + 1.6, 1.0), new RectangleF(0, viewport.Height - unit * 9f, viewport.Width, unit * 4f));

            float progress = (float)(t / duration);
            // A translucent track spans the full width at the bottom, 1.2 units tall, and the gold
            // part is drawn over it at width × progress.
            using (SolidBrush track = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
                graphics.FillRectangle(track, 0, viewport.Height - unit * 1.2f, viewport.Width, unit * 1.2f);
            using (SolidBrush done = new SolidBrush(Color.FromArgb(246, 183, 45)))
                graphics.FillRectangle(done, 0, viewport.Height - unit * 1.2f, viewport.Width * progress, unit * 1.2f);
        }

        /// <summary>0 before start, rising linearly to 1 over length seconds.</summary>
        private static double Fade(double t, double start, double length)
        {
            // For example, Fade(2.8, 2.2, 1.2) = 0.5. The length must be above zero.
            return Math.Max(0, Math.Min(1, (t - start) / length));
        }

        private static void DrawTarget(Graphics g, PointF centre, float radius, double t)
        {
            // Ten colours come in pairs, outermost first. The loop draws the largest disc first so
            // each smaller one covers the centre of the previous one.
            Color[] rings = { Color.White, Color.White, Color.FromArgb(30, 30, 30), Color.FromArgb(30, 30, 30), Color.FromArgb(0, 140, 210), Color.FromArgb(0, 140, 210), Color.FromArgb(220, 40, 40), Color.FromArgb(220, 40, 40), Color.FromArgb(250, 210, 40), Color.FromArgb(250, 210, 40) };
            // The target grows in during the first half second.
            float scale = (float)(0.6 + 0.4 * Fade(t, 0, 0.5));
            for (int i = 0; i < rings.Length; i++)
            {
                // With i = 0 the ring has the full scaled radius, and with i = 9 it has a tenth of
                // it.
                float r = radius * scale * (rings.Length - i) / rings.Length;
                using (SolidBrush brush = new SolidBrush(rings[i]))
                    g.FillEllipse(brush, centre.X - r, centre.Y - r, 2 * r, 2 * r);
                using (Pen pen = new Pen(Color.FromArgb(90, 0, 0, 0)))
                    g.DrawEllipse(pen, centre.X - r, centre.Y - r, 2 * r, 2 * r);
            }
            // A short flash marks the hit.
            double flash = 1 - Fade(t, FlightSeconds, 0.4);
            // Before FlightSeconds, Fade is 0, so flash would be 1. The time check keeps the ring
            // hidden until the hit, after which its alpha falls from 200 to 0 over 0.4 s.
            if (t >= FlightSeconds && flash > 0)
                using (Pen pen = new Pen(Color.FromArgb((int)(200 * flash), 255, 255, 255), radius * 0.06f))
                    g.DrawEllipse(pen, centre.X - radius * 1.15f, centre.Y - radius * 1.15f, radius * 2.3f, radius * 2.3f);
        }

        private static void DrawArrow(Graphics g, Size viewport, PointF target, float unit, double t)
        {
            // Eased flight from the left edge into the centre of the target.
            double p = Fade(t, 0.3, FlightSeconds - 0.3);
            // This is an ease-out curve that decelerates near the target; for example, p = 0.5
            // becomes 0.75.
            p = 1 - (1 - p) * (1 - p);
            // The start lies 20 units left of the viewport, so the arrow enters from off screen.
            PointF start = new PointF(-unit * 20f, viewport.Height * 0.46f);
            float tipX = (float)(start.X + (target.X - start.X) * p);
            float tipY = (float)(start.Y + (target.Y - start.Y) * p);
            // The path is straight, so the angle is the same for every frame and the arrow keeps
            // its orientation.
            double angle = Math.Atan2(target.Y - start.Y, target.X - start.X);
            float length = unit * 18f;
            PointF tail = new PointF(tipX - (float)(Math.Cos(angle) * length), tipY - (float)(Math.Sin(angle) * length));
            using (Pen shaft = new Pen(Color.FromArgb(230, 230, 230), unit * 0.5f))
                g.DrawLine(shaft, tail, new PointF(tipX, tipY));
            using (SolidBrush fletching = new SolidBrush(Color.FromArgb(220, 40, 40)))
            {
                float w = unit * 1.6f;
                // This is the perpendicular of the flight direction. Two triangles, one on each
                // side of the shaft, join the tail to a point 3 units forward.
                PointF normal = new PointF((float)-Math.Sin(angle) * w, (float)Math.Cos(angle) * w);
                PointF back = new PointF(tail.X + (float)Math.Cos(angle) * unit * 3f, tail.Y + (float)Math.Sin(angle) * unit * 3f);
                g.FillPolygon(fletching, new[] { tail, new PointF(tail.X + normal.X, tail.Y + normal.Y), back });
                g.FillPolygon(fletching, new[] { tail, new PointF(tail.X - normal.X, tail.Y - normal.Y), back });
            }
        }

        private void DrawPictures(Graphics g, Size viewport, float unit, double alpha)
        {
            if (alpha <= 0) return;
            // The rifle sits above the pistol, and both have a left margin of 4 units.
            DrawPicture(g, rifle, new RectangleF(unit * 4f, viewport.Height * 0.12f, viewport.Width * 0.34f, viewport.Height * 0.22f), (float)alpha);
            DrawPicture(g, pistol, new RectangleF(unit * 4f, viewport.Height * 0.36f, viewport.Width * 0.22f, viewport.Height * 0.18f), (float)alpha);
        }

        private static void DrawPicture(Graphics g, Image image, RectangleF box, float alpha)
        {
            if (image == null || box.Width <= 0 || box.Height <= 0) return;
            // The image is fitted without distortion, left-aligned and centred vertically. For
            // example, a 200×100 image in a 340×100 box gets scale min(1.7, 1) = 1.
            float scale = Math.Min(box.Width / image.Width, box.Height / image.Height);
            RectangleF dest = new RectangleF(box.X, box.Y + (box.Height - image.Height * scale) / 2, image.Width * scale, image.Height * scale);
            using (System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes())
            {
                // Matrix33 scales the alpha channel, and the rest of the matrix stays identity, so
                // only the opacity changes.
                System.Drawing.Imaging.ColorMatrix matrix = new System.Drawing.Imaging.ColorMatrix { Matrix33 = alpha };
                attributes.SetColorMatrix(matrix);
                g.DrawImage(image, Rectangle.Round(dest), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
            }
        }

        private static void DrawText(Graphics g, string text, float size, FontStyle style, Color color, float alpha, RectangleF box)
        {
            if (string.IsNullOrEmpty(text) || alpha <= 0 || size <= 0) return;
            // The pixel unit makes the unit-based size map directly to viewport pixels.
            using (Font font = new Font("Segoe UI", size, style, GraphicsUnit.Pixel))
            using (SolidBrush brush = new SolidBrush(Color.FromArgb((int)(255 * alpha), color)))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(text, font, brush, box, format);
        }

        public void Dispose()
        {
            // A second call does nothing, so the images are released once.
            if (disposed) return;
            disposed = true;
            if (rifle != null) rifle.Dispose();
            if (pistol != null) pistol.Dispose();
        }
    }
}
