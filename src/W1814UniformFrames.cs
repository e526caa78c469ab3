using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// W1814: gives grids, list boxes and multi-line text boxes one uniform one-pixel frame in the
    /// given colour instead of their own 3D or single borders. The frame is drawn by the parent
    /// around the control. A control whose AccessibleDescription or Tag contains
    /// NO_UNIFORM_FRAME keeps its own border.
    /// </summary>
    internal static class W1814UniformFrames
    {
        private sealed class FrameState
        {
            public Color Color;
            public readonly List<Control> Framed = new List<Control>();
        }

        private static readonly ConditionalWeakTable<Control, FrameState> Parents = new ConditionalWeakTable<Control, FrameState>();

        internal static void Apply(Control root, Color frameColor)
        {
            if (root == null || root.IsDisposed) return;
            Visit(root, frameColor);
        }

        private static void Visit(Control control, Color color)
        {
            foreach (Control child in control.Controls)
            {
                if (child.IsDisposed) continue;
                // A control that fills a plain panel leaves no room for a frame; it keeps its own.
                bool room = control is TableLayoutPanel || control is FlowLayoutPanel || child.Dock != DockStyle.Fill;
                if (room && Wants(child)) Frame(control, child, color);
                Visit(child, color);
            }
        }

        private static bool Wants(Control control)
        {
            if (Excluded(control.AccessibleDescription) || Excluded(control.Tag as string)) return false;
            if (control is DataGridView || control is ListBox || control is ListView || control is TreeView) return true;
            TextBox text = control as TextBox;
            return text != null && text.Multiline;
        }

        private static bool Excluded(string marker)
        {
            return !string.IsNullOrEmpty(marker) && marker.IndexOf("NO_UNIFORM_FRAME", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void Frame(Control parent, Control child, Color color)
        {
            DataGridView grid = child as DataGridView;
            if (grid != null) grid.BorderStyle = BorderStyle.None;
            TextBoxBase text = child as TextBoxBase;
            if (text != null) text.BorderStyle = BorderStyle.None;
            ListBox list = child as ListBox;
            if (list != null) list.BorderStyle = BorderStyle.None;
            ListView view = child as ListView;
            if (view != null) view.BorderStyle = BorderStyle.None;
            TreeView tree = child as TreeView;
            if (tree != null) tree.BorderStyle = BorderStyle.None;
            // The frame needs one pixel around the control inside the parent.
            if (child.Margin.Left < 1 || child.Margin.Top < 1 || child.Margin.Right < 1 || child.Margin.Bottom < 1)
                child.Margin = new Padding(Math.Max(1, child.Margin.Left), Math.Max(1, child.Margin.Top), Math.Max(1, child.Margin.Right), Math.Max(1, child.Margin.Bottom));

            FrameState state;
            if (!Parents.TryGetValue(parent, out state))
            {
                state = new FrameState();
                Parents.Add(parent, state);
                FrameState captured = state;
                parent.Paint += delegate(object sender, PaintEventArgs e) { Draw(captured, e.Graphics); };
            }
            state.Color = color;
            if (!state.Framed.Contains(child))
            {
                state.Framed.Add(child);
                child.LocationChanged += delegate { parent.Invalidate(); };
                child.SizeChanged += delegate { parent.Invalidate(); };
                child.VisibleChanged += delegate { parent.Invalidate(); };
                child.Disposed += delegate { state.Framed.Remove(child); };
            }
            parent.Invalidate();
        }

        private static void Draw(FrameState state, Graphics graphics)
        {
            using (Pen pen = new Pen(state.Color))
            {
                foreach (Control child in state.Framed)
                {
                    if (child.IsDisposed || !child.Visible) continue;
                    Rectangle bounds = child.Bounds;
                    graphics.DrawRectangle(pen, bounds.X - 1, bounds.Y - 1, bounds.Width + 1, bounds.Height + 1);
                }
            }
        }
    }
}
