using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZenneRia
{
    /// <summary>
    /// Marks printouts and CSV exports of the time-limited edition. Only a recognised full version
    /// (W1703EditionConfig.TimeLimited false) prints and exports without the marker.
    /// </summary>
    internal static class W6320DemoOutput
    {
        internal static bool IsDemo
        {
            get { return W1703EditionConfig.TimeLimited; }
        }

        /// <summary>
        /// German source text; the caller passes it through W500Localization.ProgramText.
        /// </summary>
        internal static string CsvMarker
        {
            get { return "DEMOVERSION – " + W1703EditionConfig.BaseDays + "-Tage-Demo, nicht für offizielle Ergebnislisten"; }
        }

        /// <summary>
        /// Draws a light diagonal "DEMO" across the bounds. It is drawn before the page content, so
        /// everything printed later stays readable on top of it. Does nothing for a full version.
        /// </summary>
        internal static void DrawWatermark(Graphics graphics, Rectangle bounds)
        {
            if (!IsDemo || graphics == null || bounds.Width <= 0 || bounds.Height <= 0) return;
            GraphicsState saved = graphics.Save();
            try
            {
                float size = System.Math.Max(12f, System.Math.Min(bounds.Width, bounds.Height) / 5f);
                using (Font font = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(40, 127, 29, 29)))
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    graphics.TranslateTransform(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f);
                    graphics.RotateTransform(-35f);
                    graphics.DrawString("DEMO", font, brush, PointF.Empty, format);
                }
            }
            finally
            {
                graphics.Restore(saved);
            }
        }
    }
}
