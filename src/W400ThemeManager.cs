using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// W400: the colour themes of the program and their application to forms. The dashboard picks
    /// the theme (stored as Theme= in dashboard-w5201.ini) and calls SetTheme; every open form is
    /// recoloured at once, and the watcher themes forms that are opened later. Colours that code
    /// has set on purpose (anything that is neither a system colour nor a theme colour) are kept.
    /// </summary>
    internal static class W400ThemeManager
    {
        /// <summary>
        /// One colour theme. Name is the German theme name; it is also the key of the theme label
        /// in W1101Text ("Theme." + Name) and is translated through W500Localization.T.
        /// </summary>
        internal sealed class ThemeDefinition
        {
            public String Name;
            public Color Background;
            public Color Surface;
            public Color SurfaceAlt;
            public Color Accent;
            public Color Text;
            public Color Muted;
        }

        /// <summary>
        /// Index order is the order of the dashboard's theme buttons and of the stored Theme= value.
        /// Within a theme the colours differ, so a colour found on a control tells its role.
        /// </summary>
        private static readonly ThemeDefinition[] Themes =
        {
            Define("Grün", Color.FromArgb(233, 242, 235), Color.FromArgb(214, 231, 219), Color.FromArgb(247, 251, 248), Color.FromArgb(31, 122, 69), Color.FromArgb(20, 46, 31), Color.FromArgb(88, 110, 96)),
            Define("Blau", Color.FromArgb(232, 240, 250), Color.FromArgb(212, 227, 245), Color.FromArgb(246, 249, 254), Color.FromArgb(37, 99, 175), Color.FromArgb(18, 38, 66), Color.FromArgb(86, 103, 128)),
            Define("Rot", Color.FromArgb(248, 236, 236), Color.FromArgb(239, 216, 217), Color.FromArgb(254, 248, 248), Color.FromArgb(168, 38, 44), Color.FromArgb(62, 20, 23), Color.FromArgb(121, 92, 94)),
            Define("Anthrazit", Color.FromArgb(44, 48, 55), Color.FromArgb(57, 62, 71), Color.FromArgb(69, 75, 85), Color.FromArgb(118, 170, 222), Color.FromArgb(234, 237, 241), Color.FromArgb(163, 171, 181)),
            Define("Blendfrei Weiß", Color.FromArgb(243, 241, 235), Color.FromArgb(232, 229, 221), Color.FromArgb(249, 247, 242), Color.FromArgb(94, 108, 123), Color.FromArgb(51, 51, 49), Color.FromArgb(117, 115, 109)),
            Define("Schwarz", Color.FromArgb(12, 12, 14), Color.FromArgb(28, 28, 32), Color.FromArgb(41, 41, 47), Color.FromArgb(229, 188, 58), Color.FromArgb(244, 244, 244), Color.FromArgb(168, 168, 170)),
            Define("Weiß", Color.FromArgb(255, 255, 255), Color.FromArgb(241, 243, 246), Color.FromArgb(250, 251, 253), Color.FromArgb(30, 64, 120), Color.FromArgb(17, 24, 39), Color.FromArgb(99, 109, 124))
        };

        private const int WmSetRedraw = 0x000B;

        private static int currentIndex;
        /// <summary>Raised by SetTheme; forms remember the version they were themed with.</summary>
        private static int version = 1;
        private static Timer watcher;
        private static readonly ConditionalWeakTable<Form, int[]> ThemedVersion = new ConditionalWeakTable<Form, int[]>();
        private static readonly ConditionalWeakTable<Control, int[]> DrawingSuspended = new ConditionalWeakTable<Control, int[]>();

        private static ThemeDefinition Define(string name, Color background, Color surface, Color surfaceAlt, Color accent, Color text, Color muted)
        {
            return new ThemeDefinition { Name = name, Background = background, Surface = surface, SurfaceAlt = surfaceAlt, Accent = accent, Text = text, Muted = muted };
        }

        internal static int ThemeCount { get { return Themes.Length; } }

        /// <summary>A copy of theme index, clamped to the table, so callers cannot change a theme.</summary>
        internal static ThemeDefinition DefinitionAt(int index)
        {
            ThemeDefinition t = Themes[Math.Max(0, Math.Min(index, Themes.Length - 1))];
            return Define(t.Name, t.Background, t.Surface, t.SurfaceAlt, t.Accent, t.Text, t.Muted);
        }

        internal static ThemeDefinition Current { get { return Themes[currentIndex]; } }

        /// <summary>
        /// Selects the theme and recolours every open form. The index is clamped to the table.
        /// </summary>
        internal static void SetTheme(int index)
        {
            int clamped = Math.Max(0, Math.Min(index, Themes.Length - 1));
            if (clamped == currentIndex) return;
            ThemeDefinition previous = Themes[currentIndex];
            currentIndex = clamped;
            version++;
            ApplyToOpenForms(previous);
        }

        /// <summary>
        /// Starts the watcher once per process. It runs on the UI thread and themes every open
        /// form that has not yet been themed with the current theme, such as forms shown without
        /// ShowDialogPrepared.
        /// </summary>
        internal static void StartWatcher()
        {
            if (watcher != null) return;
            watcher = new Timer { Interval = 700 };
            watcher.Tick += delegate { ApplyToOpenForms(null); };
            watcher.Start();
        }

        private static void ApplyToOpenForms(ThemeDefinition previous)
        {
            List<Form> forms = new List<Form>();
            try
            {
                foreach (Form form in Application.OpenForms) forms.Add(form);
            }
            catch (InvalidOperationException) { return; }
            foreach (Form form in forms)
            {
                int[] themed;
                if (form.IsDisposed || (ThemedVersion.TryGetValue(form, out themed) && themed[0] == version)) continue;
                if (form.InvokeRequired) continue;
                ApplyTree(form, Current, previous);
            }
        }

        /// <summary>
        /// Colours a control tree with the current theme: containers get Background, buttons and
        /// input fields SurfaceAlt, grids and tool strips Surface, texts Text. A control colour is
        /// replaced only when it is a system colour or a colour of some theme (then the same role of
        /// the current theme); colours set on purpose by code stay.
        /// </summary>
        internal static void ApplyNow(Control root)
        {
            if (root == null || root.IsDisposed) return;
            ApplyTree(root, Current, null);
        }

        private static void ApplyTree(Control root, ThemeDefinition theme, ThemeDefinition previous)
        {
            Form form = root as Form;
            if (form != null) ThemedVersion.Remove(form);
            if (form != null) ThemedVersion.Add(form, new[] { version });
            root.SuspendLayout();
            try
            {
                ThemeControl(root, theme, previous);
            }
            finally
            {
                root.ResumeLayout(false);
            }
            root.Invalidate(true);
        }

        /// <summary>
        /// Children come first, so each of them still reads its parent's old colours; an inherited
        /// (unset) system colour is then recognised as such.
        /// </summary>
        private static void ThemeControl(Control control, ThemeDefinition theme, ThemeDefinition previous)
        {
            if (control == null || control.IsDisposed) return;
            foreach (Control child in control.Controls) ThemeControl(child, theme, previous);
            if (control.ContextMenuStrip != null) ApplyMenu(control.ContextMenuStrip);

            DataGridView grid = control as DataGridView;
            if (grid != null)
            {
                ThemeGrid(grid, theme, previous);
                return;
            }
            ToolStrip strip = control as ToolStrip;
            if (strip != null)
            {
                strip.BackColor = Map(strip.BackColor, theme, previous, theme.Surface);
                strip.ForeColor = Map(strip.ForeColor, theme, previous, theme.Text);
                ThemeItems(strip.Items, theme, previous);
                return;
            }

            Color? back = null;
            if (control is Form || control is Panel || control is TableLayoutPanel || control is FlowLayoutPanel
                || control is GroupBox || control is TabPage || control is SplitContainer || control is UserControl)
                back = theme.Background;
            else if (control is ButtonBase && !(control is CheckBox) && !(control is RadioButton))
                back = theme.SurfaceAlt;
            else if (control is TextBoxBase || control is ComboBox || control is ListBox || control is UpDownBase || control is DateTimePicker || control is ListView || control is TreeView)
                back = (control is TextBoxBase && ((TextBoxBase)control).ReadOnly) ? theme.Surface : theme.SurfaceAlt;

            if (back.HasValue && control.BackColor != Color.Transparent)
            {
                Color mapped = Map(control.BackColor, theme, previous, back.Value);
                if (mapped != control.BackColor)
                {
                    control.BackColor = mapped;
                    ButtonBase button = control as ButtonBase;
                    if (button != null) button.UseVisualStyleBackColor = false;
                    TabPage page = control as TabPage;
                    if (page != null) page.UseVisualStyleBackColor = false;
                }
            }
            Color fore = Map(control.ForeColor, theme, previous, control.Enabled ? theme.Text : theme.Muted);
            if (fore != control.ForeColor) control.ForeColor = fore;
            Button flat = control as Button;
            if (flat != null && flat.FlatStyle == FlatStyle.Flat)
                flat.FlatAppearance.BorderColor = Map(flat.FlatAppearance.BorderColor.IsEmpty ? SystemColors.ControlDark : flat.FlatAppearance.BorderColor, theme, previous, theme.Accent);
        }

        private static void ThemeGrid(DataGridView grid, ThemeDefinition theme, ThemeDefinition previous)
        {
            grid.BackgroundColor = Map(grid.BackgroundColor, theme, previous, theme.Surface);
            grid.GridColor = Map(grid.GridColor, theme, previous, theme.Muted);
            DataGridViewCellStyle cells = grid.DefaultCellStyle;
            cells.BackColor = Map(cells.BackColor, theme, previous, theme.SurfaceAlt);
            cells.ForeColor = Map(cells.ForeColor, theme, previous, theme.Text);
            cells.SelectionBackColor = Map(cells.SelectionBackColor, theme, previous, theme.Accent);
            cells.SelectionForeColor = Map(cells.SelectionForeColor, theme, previous, theme.SurfaceAlt);
            DataGridViewCellStyle header = grid.ColumnHeadersDefaultCellStyle;
            Color headerBack = Map(header.BackColor, theme, previous, theme.Surface);
            if (headerBack != header.BackColor)
            {
                grid.EnableHeadersVisualStyles = false;
                header.BackColor = headerBack;
            }
            header.ForeColor = Map(header.ForeColor, theme, previous, theme.Text);
            DataGridViewCellStyle rows = grid.RowHeadersDefaultCellStyle;
            rows.BackColor = Map(rows.BackColor, theme, previous, theme.Surface);
            rows.ForeColor = Map(rows.ForeColor, theme, previous, theme.Text);
            grid.ForeColor = Map(grid.ForeColor, theme, previous, theme.Text);
        }

        /// <summary>Colours a context menu and its sub-menus with the current theme.</summary>
        internal static void ApplyMenu(ContextMenuStrip menu)
        {
            if (menu == null || menu.IsDisposed) return;
            ThemeDefinition theme = Current;
            menu.BackColor = Map(menu.BackColor, theme, null, theme.Surface);
            menu.ForeColor = Map(menu.ForeColor, theme, null, theme.Text);
            ThemeItems(menu.Items, theme, null);
        }

        private static void ThemeItems(ToolStripItemCollection items, ThemeDefinition theme, ThemeDefinition previous)
        {
            foreach (ToolStripItem item in items)
            {
                item.BackColor = Map(item.BackColor, theme, previous, theme.Surface);
                item.ForeColor = Map(item.ForeColor, theme, previous, item.Enabled ? theme.Text : theme.Muted);
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                if (dropDown != null && dropDown.HasDropDownItems)
                {
                    dropDown.DropDown.BackColor = Map(dropDown.DropDown.BackColor, theme, previous, theme.Surface);
                    ThemeItems(dropDown.DropDownItems, theme, previous);
                }
            }
        }

        /// <summary>
        /// System colours (also inherited ones) become the role colour given by the caller. A
        /// colour of the previous theme, or else of any theme, becomes the same role of the new
        /// theme. Every other colour was set on purpose and is returned unchanged.
        /// </summary>
        private static Color Map(Color current, ThemeDefinition theme, ThemeDefinition previous, Color role)
        {
            if (current.IsEmpty || current.IsSystemColor) return role;
            if (current.A == 0) return current;
            int argb = current.ToArgb();
            if (previous != null)
            {
                Color? mapped = SameRole(argb, previous, theme);
                if (mapped.HasValue) return mapped.Value;
            }
            foreach (ThemeDefinition known in Themes)
            {
                Color? mapped = SameRole(argb, known, theme);
                if (mapped.HasValue) return mapped.Value;
            }
            return current;
        }

        private static Color? SameRole(int argb, ThemeDefinition from, ThemeDefinition to)
        {
            if (from.Background.ToArgb() == argb) return to.Background;
            if (from.Surface.ToArgb() == argb) return to.Surface;
            if (from.SurfaceAlt.ToArgb() == argb) return to.SurfaceAlt;
            if (from.Accent.ToArgb() == argb) return to.Accent;
            if (from.Text.ToArgb() == argb) return to.Text;
            if (from.Muted.ToArgb() == argb) return to.Muted;
            return null;
        }

        /// <summary>
        /// Shows a dialog after putting it into the current language and theme, attaching the
        /// responsive layout and the control numbering and fitting it into the working area of its
        /// screen. An owner that is gone or has no window yet is left out.
        /// </summary>
        internal static DialogResult ShowDialogPrepared(Form form, IWin32Window owner)
        {
            if (form == null || form.IsDisposed) return DialogResult.None;
            W500Localization.Apply(form);
            ApplyNow(form);
            W5209ResponsiveLayout.Attach(form);
            W5210ControlNumbering.Attach(form);
            Control ownerControl = owner as Control;
            if (ownerControl != null && (ownerControl.IsDisposed || ownerControl.Disposing || !ownerControl.IsHandleCreated)) owner = null;
            FitIntoWorkingArea(form, ownerControl != null && owner != null ? Screen.FromControl(ownerControl) : null);
            DialogResult result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
            // A modal form that ends by hiding itself (MainForm's reusable workspace) leaves its
            // owner disabled under Mono; switching the owner off and on enables its window again.
            if (ownerControl != null && owner != null && !ownerControl.IsDisposed) { ownerControl.Enabled = false; ownerControl.Enabled = true; }
            return result;
        }

        /// <summary>
        /// Keeps a borderless window (the splash screens) inside the working area of the given
        /// screen, or of the screen it is on when screen is null, and centres it there.
        /// </summary>
        internal static void FitBorderlessToWorkingArea(Form form, Screen screen)
        {
            if (form == null || form.IsDisposed) return;
            Rectangle area = (screen ?? Screen.FromControl(form)).WorkingArea;
            FitIntoWorkingArea(form, screen);
            form.Location = new Point(area.Left + Math.Max(0, (area.Width - form.Width) / 2), area.Top + Math.Max(0, (area.Height - form.Height) / 2));
        }

        private static void FitIntoWorkingArea(Form form, Screen screen)
        {
            Rectangle area = (screen ?? Screen.FromControl(form)).WorkingArea;
            if (area.Width <= 0 || area.Height <= 0) return;
            Size minimum = form.MinimumSize;
            if (minimum.Width > area.Width || minimum.Height > area.Height)
                form.MinimumSize = new Size(Math.Min(minimum.Width, area.Width), Math.Min(minimum.Height, area.Height));
            if (form.Width > area.Width || form.Height > area.Height)
                form.Size = new Size(Math.Min(form.Width, area.Width), Math.Min(form.Height, area.Height));
        }

        /// <summary>
        /// Stops a control from redrawing until ResumeDrawing, so a rebuild shows no intermediate
        /// state. Calls nest; only a control with a window handle is affected.
        /// </summary>
        internal static void SuspendDrawing(Control control)
        {
            if (control == null || control.IsDisposed) return;
            int[] depth = DrawingSuspended.GetValue(control, delegate { return new int[1]; });
            if (depth[0]++ == 0 && control.IsHandleCreated) SendRedraw(control, false);
        }

        /// <summary>
        /// Ends one SuspendDrawing. When the outermost call ends, drawing is switched on again and,
        /// if repaint is true, the control and its children are redrawn at once.
        /// </summary>
        internal static void ResumeDrawing(Control control, bool repaint)
        {
            if (control == null || control.IsDisposed) return;
            int[] depth;
            if (!DrawingSuspended.TryGetValue(control, out depth) || depth[0] == 0) return;
            if (--depth[0] > 0) return;
            if (control.IsHandleCreated) SendRedraw(control, true);
            if (repaint)
            {
                control.Invalidate(true);
                control.Update();
            }
        }

        /// <summary>
        /// WM_SETREDRAW goes to the default window procedure of the control's window; a platform
        /// without that message simply keeps drawing.
        /// </summary>
        private static void SendRedraw(Control control, bool enabled)
        {
            try
            {
                NativeWindow window = NativeWindow.FromHandle(control.Handle);
                if (window == null) return;
                Message message = Message.Create(control.Handle, WmSetRedraw, new IntPtr(enabled ? 1 : 0), IntPtr.Zero);
                window.DefWndProc(ref message);
            }
            catch (Exception) { }
        }
    }
}
