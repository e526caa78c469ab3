using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// W2309: a panel that holds one content control at a fixed inset. Insets given in millimetres
    /// are converted with the DPI of the panel when it is created and again when its window is created, so the gap keeps
    /// its physical size; insets given as Padding are pixels and stay as they are. A framed panel
    /// draws a one-pixel line around the content area in the current theme's muted colour.
    /// </summary>
    internal class W2309FixedInsetPanel : Panel
    {
        private readonly double[] millimetres;
        private readonly bool framed;
        private int minimumContentMillimetres;

        internal W2309FixedInsetPanel(int left, int top, int right, int bottom, bool framed)
            : this((double)left, top, right, bottom, framed)
        {
        }

        internal W2309FixedInsetPanel(double left, double top, double right, double bottom, bool framed)
        {
            millimetres = new[] { left, top, right, bottom };
            this.framed = framed;
            Initialize();
            ApplyInset();
        }

        internal W2309FixedInsetPanel(Padding inset, bool framed)
        {
            this.framed = framed;
            Initialize();
            Padding = inset;
        }

        private void Initialize()
        {
            Dock = DockStyle.Fill;
            Margin = new Padding(0);
            AutoScroll = false;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>Puts the content into the panel, filling the area inside the inset.</summary>
        internal void AddContent(Control content)
        {
            if (content == null) return;
            content.Dock = DockStyle.Fill;
            content.Margin = new Padding(0);
            Controls.Add(content);
        }

        /// <summary>
        /// Gives the panel a fixed outer margin and lets it shrink in its layout cell down to the
        /// inset plus minimumContentMillimetres of content, so neighbouring rows keep their room.
        /// </summary>
        internal void FixMargin(Padding margin, int minimumContentMillimetres)
        {
            Margin = margin;
            this.minimumContentMillimetres = Math.Max(0, minimumContentMillimetres);
            UpdateMinimumSize();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyInset();
        }

        private void ApplyInset()
        {
            if (millimetres != null)
            {
                float dpi = Dpi();
                Padding inset = new Padding(Pixels(millimetres[0], dpi), Pixels(millimetres[1], dpi),
                    Pixels(millimetres[2], dpi), Pixels(millimetres[3], dpi));
                if (framed) inset = new Padding(inset.Left + 1, inset.Top + 1, inset.Right + 1, inset.Bottom + 1);
                if (Padding != inset) Padding = inset;
            }
            UpdateMinimumSize();
        }

        private void UpdateMinimumSize()
        {
            if (minimumContentMillimetres <= 0) return;
            MinimumSize = new Size(0, Padding.Vertical + Pixels(minimumContentMillimetres, Dpi()));
        }

        /// <summary>
        /// Horizontal DPI of the panel's window, or of the screen before the window exists.
        /// </summary>
        private float Dpi()
        {
            try
            {
                using (Graphics g = IsHandleCreated ? CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero))
                    return g.DpiX > 0 ? g.DpiX : 96f;
            }
            catch (Exception) { return 96f; }
        }

        /// <summary>Millimetres to whole pixels, as MainForm.W2309LogicalMillimetres rounds them.</summary>
        private static int Pixels(double millimetres, float dpi)
        {
            return Math.Max(0, (int)Math.Round(millimetres * dpi / 25.4, MidpointRounding.AwayFromZero));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!framed) return;
            Rectangle frame = new Rectangle(Padding.Left - 1, Padding.Top - 1,
                ClientSize.Width - Padding.Horizontal + 1, ClientSize.Height - Padding.Vertical + 1);
            if (frame.Width <= 0 || frame.Height <= 0) return;
            using (Pen pen = new Pen(W400ThemeManager.Current.Muted))
                e.Graphics.DrawRectangle(pen, frame);
        }
    }
}
