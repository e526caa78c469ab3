/*
 * Restyles WinForms control trees with the colors of the current theme and keeps restyling
 * controls that are added later. Apply first colors the existing tree, then Attach records each
 * control in a static set and subscribes to it, so controls added later at any depth are colored
 * and watched themselves; disposal removes them from the set again. A second path builds a text
 * quality report: it gathers texts, names and grid column headers from a tree, checks a fixed list
 * of field identifiers against them as case-insensitive substrings, and counts visible input
 * controls still painted pure white. WriteAudit saves that report as a UTF-8 file in a data
 * directory and swallows any failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// Die Optik des aktuellen Themas dauerhaft in jedes sichtbare Steuerelement einhaengen,
    /// inkl. nachtraeglich erzeugter Editoren/Dialoge.
    /// </summary>
    internal static class W5223QualityHardening
    {
        /// <summary>
        /// Static and shared by every root passed to Apply; membership stops Attach from
        /// subscribing the same control twice, and the Disposed handler removes entries again.
        /// </summary>
        private static readonly HashSet<Control> Observed = new HashSet<Control>();

        /// <summary>
        /// Returns without work for null or disposed roots. Styling runs before Attach so the whole
        /// existing tree is colored once, whereas Attach itself only colors controls added
        /// afterwards.
        /// </summary>
        public static void Apply(Control root, string dataDirectory)
        {
            if (root == null || root.IsDisposed)
            {
                return;
            }

            HardenTree(root);
            Attach(root);
        }

        private static void Attach(Control control)
        {
            if (control == null || control.IsDisposed || Observed.Contains(control))
            {
                return;
            }

            // Added before the handlers are hooked, so a repeat call for the same control returns
            // at the check above.
            Observed.Add(control);
            // ControlAdded fires for direct children only; styling the new control's subtree and
            // attaching it recursively covers anything nested inside it.
            control.ControlAdded += delegate(object sender, ControlEventArgs e)
            {
                if (e == null || e.Control == null)
                {
                    return;
                }

                HardenTree(e.Control);
                Attach(e.Control);
            };

            control.Disposed += delegate
            {
                Observed.Remove(control);
            };

            // Existing children are watched too, so additions deep in the tree are caught, not
            // only those on the root.
            foreach (Control child in control.Controls)
            {
                Attach(child);
            }
        }

        private static void HardenTree(Control control)
        {
            if (control == null || control.IsDisposed)
            {
                return;
            }

            // Read on every call, so controls styled later get whatever theme is current then
            // rather than the one at Apply time.
            var theme = W400ThemeManager.Current;
            // The type checks below are independent; a control matching none of them is left
            // unchanged, but its children are still visited.
            Button button = control as Button;
            if (button != null)
            {
                // Visual-style back color and a non-flat style would keep WinForms from using
                // BackColor and the FlatAppearance colors, so both are switched off first.
                button.UseVisualStyleBackColor = false;
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = theme.Accent;
                // Colors follow Enabled at the moment of the call; nothing here runs again when
                // Enabled changes.
                if (button.Enabled)
                {
                    button.BackColor = theme.SurfaceAlt;
                    button.ForeColor = theme.Text;
                    // Hover and pressed states are the alt surface tinted 12% and 28% toward the
                    // accent.
                    button.FlatAppearance.MouseOverBackColor = Blend(theme.SurfaceAlt, theme.Accent, 0.12f);
                    button.FlatAppearance.MouseDownBackColor = Blend(theme.SurfaceAlt, theme.Accent, 0.28f);
                }
                else
                {
                    // Disabled buttons get the same color for all states, so hovering or pressing
                    // shows no feedback.
                    button.BackColor = theme.Surface;
                    button.ForeColor = theme.Muted;
                    button.FlatAppearance.MouseOverBackColor = theme.Surface;
                    button.FlatAppearance.MouseDownBackColor = theme.Surface;
                }
            }

            TextBoxBase textBox = control as TextBoxBase;
            if (textBox != null)
            {
                // Read-only or disabled boxes take the plain surface to look non-editable; only
                // enabled boxes get the normal text color.
                textBox.BackColor = textBox.ReadOnly || !textBox.Enabled ? theme.Surface : theme.SurfaceAlt;
                textBox.ForeColor = textBox.Enabled ? theme.Text : theme.Muted;
                textBox.BorderStyle = BorderStyle.FixedSingle;
            }

            ComboBox combo = control as ComboBox;
            if (combo != null)
            {
                combo.BackColor = combo.Enabled ? theme.SurfaceAlt : theme.Surface;
                combo.ForeColor = combo.Enabled ? theme.Text : theme.Muted;
            }

            NumericUpDown number = control as NumericUpDown;
            if (number != null)
            {
                number.BackColor = number.Enabled ? theme.SurfaceAlt : theme.Surface;
                number.ForeColor = number.Enabled ? theme.Text : theme.Muted;
            }

            DateTimePicker picker = control as DateTimePicker;
            if (picker != null)
            {
                picker.BackColor = picker.Enabled ? theme.SurfaceAlt : theme.Surface;
                picker.ForeColor = picker.Enabled ? theme.Text : theme.Muted;
            }

            foreach (Control child in control.Controls)
            {
                HardenTree(child);
            }
        }

        /// <summary>
        /// Linear interpolation per RGB channel, with amount clamped to 0..1 and alpha kept from
        /// the source. Example: from.R 40, to.R 200, amount 0.12 gives 40 + 160 × 0.12 = 59.2,
        /// rounded to 59.
        /// </summary>
        private static Color Blend(Color from, Color to, float amount)
        {
            amount = Math.Max(0f, Math.Min(1f, amount));
            int r = (int)Math.Round(from.R + ((to.R - from.R) * amount));
            int g = (int)Math.Round(from.G + ((to.G - from.G) * amount));
            int b = (int)Math.Round(from.B + ((to.B - from.B) * amount));
            return Color.FromArgb(from.A, r, g, b);
        }

        /// <summary>
        /// Adds the same amount to R, G and B and caps each at 255, so 250 plus 10 gives 255; alpha
        /// is unchanged.
        /// </summary>
        private static Color Lighten(Color color, int amount)
        {
            return Color.FromArgb(color.A, Math.Min(255, color.R + amount), Math.Min(255, color.G + amount), Math.Min(255, color.B + amount));
        }

        /// <summary>
        /// Each entry must appear somewhere in the text gathered from the tree for the numbering
        /// check to pass; the report prints the array length as the number checked.
        /// </summary>
        private static readonly string[] RequiredSupportIds = new[]
        {
            "MILELOR-00.10", "MILELOR-00.20", "MILELOR-00.30", "MILELOR-00.40", "MILELOR-00.50",
            "MILELOR-01.10", "MILELOR-01.20", "MILELOR-01.30", "MILELOR-01.40", "MILELOR-01.50", "MILELOR-01.60", "MILELOR-01.70", "MILELOR-01.80",
            "MILELOR-02.10", "MILELOR-02.20", "MILELOR-02.30", "MILELOR-02.40", "MILELOR-02.50", "MILELOR-02.60", "MILELOR-02.70", "MILELOR-02.71", "MILELOR-02.72", "MILELOR-02.73", "MILELOR-02.80", "MILELOR-02.81",
            "MILELOR-03.10", "MILELOR-03.20", "MILELOR-03.30", "MILELOR-03.40", "MILELOR-03.50", "MILELOR-03.55", "MILELOR-03.60", "MILELOR-03.61", "MILELOR-03.62", "MILELOR-03.70", "MILELOR-03.80", "MILELOR-03.81", "MILELOR-03.82", "MILELOR-03.83", "MILELOR-03.84",
            "MILELOR-04.10", "MILELOR-04.20", "MILELOR-04.30", "MILELOR-04.40", "MILELOR-04.50", "MILELOR-04.60", "MILELOR-04.70",
            "MILELOR-05.10", "MILELOR-05.20", "MILELOR-05.30", "MILELOR-05.40", "MILELOR-05.50", "MILELOR-05.60"
        };

        /// <summary>
        /// Builds the report only from the control tree passed in; the timestamp uses local time.
        /// </summary>
        public static string BuildAuditReport(Control root)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("BOGENSPORT-MANAGER MILELOR-2.0.0.0 - QUALITAETSPRUEFUNG");
            builder.AppendLine("Erstellt: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            builder.AppendLine();

            List<string> searchable = new List<string>();
            CollectSearchText(root, searchable);

            // An id counts as present if any collected string contains it, ignoring case, so a
            // control named for example "txtMILELOR-03.55" satisfies "MILELOR-03.55". All
            // collected strings are scanned for each id.
            List<string> missing = new List<string>(RequiredSupportIds.Where(delegate(string id)
            {
                return !searchable.Any(delegate(string value)
                {
                    return value.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0;
                });
            }));

            builder.AppendLine("Feldkennungen gepr\u00fcft: " + RequiredSupportIds.Length);
            builder.AppendLine("Fehlende Feldkennungen: " + missing.Count);
            foreach (string item in missing)
            {
                builder.AppendLine("FEHLT: " + item);
            }

            builder.AppendLine();

            // Meant to run after styling; any matching control still white is counted, and a
            // nonzero count switches the display result from OK to PRÜFEN.
            int whiteInteractive = CountWhiteInteractiveControls(root);
            builder.AppendLine("Interaktive wei\u00dfe Felder/Schaltfl\u00e4chen nach Theme-Anwendung: " + whiteInteractive);
            builder.AppendLine(whiteInteractive == 0
                ? "ERGEBNIS DARSTELLUNG: OK"
                : "ERGEBNIS DARSTELLUNG: PR\u00dcFEN");
            builder.AppendLine(missing.Count == 0
                ? "ERGEBNIS NUMMERIERUNG: OK"
                : "ERGEBNIS NUMMERIERUNG: PR\u00dcFEN");
            builder.AppendLine();
            builder.AppendLine("Hinweis: Die Laufzeitpr\u00fcfung unter Windows erg\u00e4nzt diese statische Kontrolle. Drucker, DPI-Skalierung und echte Bedienabl\u00e4ufe m\u00fcssen im MILELOR-Demo-Pr\u00fcfpaket praktisch gepr\u00fcft werden.");
            return builder.ToString();
        }

        private static void WriteAudit(Control root, string dataDirectory)
        {
            try
            {
                // A blank directory means no file is written.
                if (string.IsNullOrWhiteSpace(dataDirectory))
                {
                    return;
                }

                Directory.CreateDirectory(dataDirectory);
                // UTF8Encoding(true) writes a byte order mark; an existing report with the same
                // name is overwritten.
                File.WriteAllText(Path.Combine(dataDirectory, "QUALITAETSPRUEFUNG-MILELOR-2.0.0.0.txt"), BuildAuditReport(root), new UTF8Encoding(true));
            }
            catch
            {
                // Der Prüfbericht ist rein diagnostisch. I/O-Fehler dürfen weder beim
                // Programmstart noch beim Aufbau einzelner Arbeitsbereiche die
                // fachliche Nutzbarkeit blockieren.
            }
        }

        /// <summary>
        /// Depth-first walk that appends text, name, accessible name and accessible description of
        /// every control, null values as empty strings, plus name and header text of each grid
        /// column.
        /// </summary>
        private static void CollectSearchText(Control control, List<string> values)
        {
            if (control == null || control.IsDisposed)
            {
                return;
            }

            values.Add(control.Text ?? "");
            values.Add(control.Name ?? "");
            values.Add(control.AccessibleName ?? "");
            values.Add(control.AccessibleDescription ?? "");

            DataGridView grid = control as DataGridView;
            if (grid != null)
            {
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    values.Add(column.Name ?? "");
                    values.Add(column.HeaderText ?? "");
                }
            }

            foreach (Control child in control.Controls)
            {
                CollectSearchText(child, values);
            }
        }

        /// <summary>
        /// Counts only buttons, text boxes, combo boxes, numeric up-downs and date pickers; other
        /// controls add nothing themselves, but their children are still searched.
        /// </summary>
        private static int CountWhiteInteractiveControls(Control control)
        {
            if (control == null || control.IsDisposed)
            {
                return 0;
            }

            int count = 0;
            if (control is Button || control is TextBoxBase || control is ComboBox || control is NumericUpDown || control is DateTimePicker)
            {
                // Colors are compared via ToArgb because Color equality also compares whether a
                // color is named, so a white built from components would differ from Color.White.
                // Visible is false when any parent is hidden, so hidden parts of the tree are not
                // counted.
                if (control.Visible && control.BackColor.ToArgb() == Color.White.ToArgb())
                {
                    count++;
                }
            }

            foreach (Control child in control.Controls)
            {
                count += CountWhiteInteractiveControls(child);
            }

            return count;
        }
    }
}
