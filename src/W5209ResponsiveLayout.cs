using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// W5209: keeps windows and wrapped button rows usable on small screens and at high DPI.
    /// </summary>
    internal static class W5209ResponsiveLayout
    {
        private sealed class Marker { }

        private static readonly ConditionalWeakTable<Control, Marker> Attached = new ConditionalWeakTable<Control, Marker>();
        private static readonly ConditionalWeakTable<Control, Marker> Suppressed = new ConditionalWeakTable<Control, Marker>();

        /// <summary>
        /// A form is kept inside the working area of its screen (size and minimum size shrink to
        /// fit, the position is moved back on screen) whenever it is shown or resized. For any other
        /// control the form that hosts it is attached as soon as there is one. Each control is
        /// attached once.
        /// </summary>
        internal static void Attach(Control root)
        {
            if (root == null || root.IsDisposed) return;
            Marker marker;
            if (Attached.TryGetValue(root, out marker)) return;
            Attached.Add(root, new Marker());
            Form form = root as Form;
            if (form != null)
            {
                form.Shown += delegate { FitForm(form); };
                form.ResizeEnd += delegate { FitForm(form); };
                if (form.Visible) FitForm(form);
                return;
            }
            EventHandler attachHost = delegate
            {
                Form host = root.FindForm();
                if (host != null) Attach(host);
            };
            root.ParentChanged += attachHost;
            root.HandleCreated += attachHost;
            attachHost(root, EventArgs.Empty);
        }

        private static void FitForm(Form form)
        {
            if (form.IsDisposed || form.WindowState != FormWindowState.Normal) return;
            Rectangle area = Screen.FromControl(form).WorkingArea;
            if (area.Width <= 0 || area.Height <= 0) return;
            if (form.MinimumSize.Width > area.Width || form.MinimumSize.Height > area.Height)
                form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, area.Width), Math.Min(form.MinimumSize.Height, area.Height));
            Rectangle bounds = form.Bounds;
            bounds.Width = Math.Min(bounds.Width, area.Width);
            bounds.Height = Math.Min(bounds.Height, area.Height);
            bounds.X = Math.Max(area.Left, Math.Min(bounds.X, area.Right - bounds.Width));
            bounds.Y = Math.Max(area.Top, Math.Min(bounds.Y, area.Bottom - bounds.Height));
            if (bounds != form.Bounds) form.Bounds = bounds;
        }

        /// <summary>
        /// Lets a wrapping button row grow to the height its rows need at the current width, but
        /// never below minimumHeight. When the row sits in a table row of absolute height, that
        /// row grows with it.
        /// </summary>
        internal static void BindWrappedFlowHeight(FlowLayoutPanel flow, int minimumHeight)
        {
            if (flow == null || flow.IsDisposed) return;
            EventHandler update = delegate { UpdateFlowHeight(flow, minimumHeight); };
            flow.Resize += update;
            flow.ControlAdded += delegate { UpdateFlowHeight(flow, minimumHeight); };
            flow.ControlRemoved += delegate { UpdateFlowHeight(flow, minimumHeight); };
            flow.ParentChanged += update;
            flow.HandleCreated += update;
            UpdateFlowHeight(flow, minimumHeight);
        }

        private static void UpdateFlowHeight(FlowLayoutPanel flow, int minimumHeight)
        {
            if (flow.IsDisposed || flow.Width <= 0) return;
            int needed = flow.GetPreferredSize(new Size(flow.Width, 0)).Height;
            int height = Math.Max(minimumHeight, needed);
            TableLayoutPanel table = flow.Parent as TableLayoutPanel;
            if (table != null)
            {
                int row = table.GetRow(flow);
                if (row >= 0 && row < table.RowStyles.Count && table.RowStyles[row].SizeType == SizeType.Absolute)
                {
                    float rowHeight = height + flow.Margin.Vertical;
                    if (Math.Abs(table.RowStyles[row].Height - rowHeight) > 0.5f) table.RowStyles[row].Height = rowHeight;
                    return;
                }
            }
            if (flow.Dock != DockStyle.Fill && flow.Height != height) flow.Height = height;
        }

        /// <summary>
        /// The dialog itself never scrolls; its inner lists and panels scroll instead. AutoScroll
        /// stays off even when code switches it on later.
        /// </summary>
        internal static void SuppressOuterFormScroll(Form form)
        {
            if (form == null || form.IsDisposed) return;
            form.AutoScroll = false;
            Marker marker;
            if (Suppressed.TryGetValue(form, out marker)) return;
            Suppressed.Add(form, new Marker());
            form.Layout += delegate { if (form.AutoScroll) form.AutoScroll = false; };
        }
    }
}
