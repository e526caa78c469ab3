/*
 * Rewrites the visible text of labels, buttons, group boxes, tab pages, tool strip items and grid
 * column headers between a numbered form such as "BW-01-03-57 Startgeld" and plain text without
 * numbers. Attach or Apply walks a control tree through NumberTree, which passes each element to a
 * routine for its kind. Each routine keeps a TextState per element in a weak table, refreshes it
 * from the current text, then either writes the full number plus tail or restores the recorded
 * plain text, depending on the shared enabled flag. Older dotted or two-part hyphenated numbers
 * are converted to the three-part form by ToFullNumber and FormatFull. A later pass recognises
 * that three-part output as generated instead of recording it as new text, and SetEnabled flips
 * the flag and re-applies to the open forms.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenneRia
{
    // W5210: while enabled, static labels, buttons, tool strip items and grid column headers
    // that carry a BW number are shown with the full BW-xx-xx-xx number.  When disabled,
    // the numbers are stripped again recursively and the plain text is restored.
    internal static class W5210ControlNumbering
    {
        /// <summary>
        /// Splits a leading number from the rest: group 1 is the three-part, two-part hyphenated or
        /// dotted number, and group 2 is the text after the whitespace, so "BW-03.55.2 Startgeld"
        /// gives "BW-03.55.2" and "Startgeld". Singleline lets the tail span the line break that
        /// two-line labels contain.
        /// </summary>
        private static readonly Regex WPrefix = new Regex(@"^((?:BW-\d{2}-\d{2}-\d{2}|BW-\d{2}-\d{2}|BW-\d{2}(?:\.\d+)*))\s+(.+)$",
            RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches text that is nothing but a number in one of the same three forms, such as
        /// "BW-07" or "BW-01-03-57".
        /// </summary>
        private static readonly Regex BareWNumber = new Regex(@"^(?:BW-\d{2}-\d{2}-\d{2}|BW-\d{2}-\d{2}|BW-\d{2}(?:\.\d+)*)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches one leading dotted number, with the BW prefix or plain like "1.2", plus its
        /// whitespace; hyphenated forms are not covered, so "BW-01-03 Name" is left alone.
        /// </summary>
        private static readonly Regex LegacyAnyLeadingNumber = new Regex(@"^(?:(?:BW-\d{2}(?:\.\d+)*)|\d+(?:\.\d+)+)\s+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Same as the legacy pattern but also removes hyphenated two- and three-part numbers, for
        /// places where generated text must be stripped too.
        /// </summary>
        private static readonly Regex AnyLeadingNumber = new Regex(@"^(?:(?:BW-\d{2}-\d{2}-\d{2})|(?:BW-\d{2}-\d{2})|(?:BW-\d{2}(?:\.\d+)*)|\d+(?:\.\d+)+)\s+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Captures the chapter and up to two dotted parts, so "BW-03.55.2" gives 03, 55 and 2.
        /// </summary>
        private static readonly Regex LegacyWNumber = new Regex(@"^BW-(\d{2})(?:\.(\d+))?(?:\.(\d+))?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Two-part hyphen form, which ToFullNumber reads as chapter and field, with sub-chapter
        /// 00.
        /// </summary>
        private static readonly Regex LegacyHyphenWNumber = new Regex(@"^BW-(\d{2})-(\d{2})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The three-part target form; ToFullNumber returns it unchanged and
        /// RefreshStateFromCurrent treats it as generated output.
        /// </summary>
        private static readonly Regex FullWNumber = new Regex(@"^BW-(\d{2})-(\d{2})-(\d{2})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Per-element record: the hand-written number (null when the text had none), the tail that
        /// followed it, and the text with leading numbers removed, which is restored when numbering
        /// is off.
        /// </summary>
        private sealed class TextState
        {
            public string ExplicitWNumber;
            public string OriginalTail;
            public string NumberlessText;
        }

        private sealed class CacheMarker { }

        /// <summary>
        /// The weak tables hold state per form, control, item and column without keeping them
        /// alive. Attached records which forms already have the ControlAdded handler, so it is
        /// added only once.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, CacheMarker> Attached = new ConditionalWeakTable<Form, CacheMarker>();
        private static readonly ConditionalWeakTable<Control, TextState> ControlStates = new ConditionalWeakTable<Control, TextState>();
        private static readonly ConditionalWeakTable<ToolStripItem, TextState> ItemStates = new ConditionalWeakTable<ToolStripItem, TextState>();
        private static readonly ConditionalWeakTable<DataGridViewColumn, TextState> ColumnStates = new ConditionalWeakTable<DataGridViewColumn, TextState>();
        /// <summary>
        /// Shared switch read by every apply routine; it starts on, so numbers show until
        /// SetEnabled(false) is called.
        /// </summary>
        private static bool enabled = true;

        public static bool Enabled { get { return enabled; } }

        /// <summary>
        /// Re-applies only when the value really changes. An exception ends the pass over
        /// Application.OpenForms silently, and forms after the failing one keep their text.
        /// </summary>
        public static void SetEnabled(bool value)
        {
            if (enabled == value) return;
            enabled = value;
            try
            {
                FormCollection forms = Application.OpenForms;
                for (int i = 0; i < forms.Count; i++) Apply(forms[i]);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Numbers the tree under root. The first time a form is seen, it also subscribes to
        /// ControlAdded, so controls later added directly to the form get numbered. A root that is
        /// not yet on a form is still numbered but gets no handler.
        /// </summary>
        public static void Attach(Control root)
        {
            if (root == null || root.IsDisposed) return;
            Form form = root as Form ?? root.FindForm();
            CacheMarker attachedState;
            if (form != null && !form.IsDisposed && !Attached.TryGetValue(form, out attachedState))
            {
                Attached.Add(form, new CacheMarker());
                form.ControlAdded += delegate(object sender, ControlEventArgs e) { Apply(e.Control); };
            }
            Apply(root);
        }

        public static void Apply(Control root)
        {
            if (root == null || root.IsDisposed) return;
            NumberTree(root);
        }

        /// <summary>
        /// Depth-first walk: the control's own text first, then any tool strip items or grid
        /// headers it owns, then each child control recursively.
        /// </summary>
        private static void NumberTree(Control control)
        {
            if (control == null || control.IsDisposed) return;
            ApplyControlText(control);

            ToolStrip strip = control as ToolStrip;
            if (strip != null) ApplyToolStripItems(strip.Items, control);

            DataGridView grid = control as DataGridView;
            if (grid != null) ApplyGridColumns(grid);

            foreach (Control child in control.Controls) NumberTree(child);
        }

        /// <summary>
        /// State is created from the text the control has when first seen and refreshed on each
        /// pass, so text changed by other code is picked up. When disabled, the plain text is
        /// restored. When enabled, only texts with an explicit number are changed, and others stay
        /// as they are.
        /// </summary>
        private static void ApplyControlText(Control control)
        {
            if (!IsStaticDisplayControl(control)) return;
            TextState state = ControlStates.GetValue(control, delegate(Control c) { return Capture(c.Text); });
            RefreshStateFromCurrent(state, control.Text);

            if (!enabled)
            {
                SetControlText(control, NormalLayoutText(state, control.Text));
                return;
            }
            if (!string.IsNullOrWhiteSpace(state.ExplicitWNumber))
            {
                string prefix = ToFullNumber(state.ExplicitWNumber, control);
                // Tagged controls and field labels put the number on its own line above the tail;
                // other controls join number and tail with a space. An empty tail yields the
                // number alone.
                if (string.Equals(Convert.ToString(control.Tag), "W5210-TwoLineNumber", StringComparison.Ordinal))
                {
                    string localTail = CurrentTailForNumberedMode(state, control.Text);
                    SetControlText(control, string.IsNullOrWhiteSpace(localTail) ? prefix : prefix + Environment.NewLine + localTail);
                }
                else if (IsFieldNumberLabel(control))
                {
                    string localTail = CurrentTailForNumberedMode(state, control.Text);
                    SetControlText(control, string.IsNullOrWhiteSpace(localTail) ? prefix : prefix + Environment.NewLine + localTail);
                    // For a field label, ellipsis is turned off, an ampersand is drawn literally
                    // instead of as an access key, and the text is aligned middle-left; each
                    // property is set only when it differs.
                    Label label = control as Label;
                    if (label != null)
                    {
                        if (label.AutoEllipsis) label.AutoEllipsis = false;
                        if (label.UseMnemonic) label.UseMnemonic = false;
                        if (label.TextAlign != ContentAlignment.MiddleLeft) label.TextAlign = ContentAlignment.MiddleLeft;
                    }
                }
                else
                {
                    string tail = CurrentTailForNumberedMode(state, control.Text);
                    SetControlText(control, string.IsNullOrWhiteSpace(tail) ? prefix : prefix + " " + tail);
                }
            }
        }

        /// <summary>
        /// True for a label in a TableLayoutPanel whose right-hand cell holds an input control or
        /// container, for example a label in column 0 with a TextBox in column 1 of the same row.
        /// Lookup errors, an empty cell or a label neighbour give false.
        /// </summary>
        private static bool IsFieldNumberLabel(Control control)
        {
            Label label = control as Label;
            if (label == null || !(label.Parent is TableLayoutPanel)) return false;
            TableLayoutPanel table = (TableLayoutPanel)label.Parent;
            TableLayoutPanelCellPosition p;
            try { p = table.GetPositionFromControl(label); } catch { return false; }
            if (p.Column < 0 || p.Row < 0) return false;
            Control value = null;
            try { value = table.GetControlFromPosition(p.Column + 1, p.Row); } catch { }
            if (value == null || value is Label) return false;
            return value is TextBoxBase || value is ComboBox || value is NumericUpDown || value is DateTimePicker
                || value is CheckBox || value is RadioButton || value is Panel || value is TableLayoutPanel
                || value is FlowLayoutPanel || value is ListBox || value is CheckedListBox;
        }

        /// <summary>
        /// Only labels, button-like controls (which include check boxes and radio buttons), group
        /// boxes and tab pages are renamed.
        /// </summary>
        private static bool IsStaticDisplayControl(Control control)
        {
            if (control is TextBoxBase || control is ComboBox || control is NumericUpDown || control is DateTimePicker
                || control is ListBox || control is CheckedListBox) return false;
            return control is Label || control is ButtonBase || control is GroupBox || control is TabPage;
        }

        /// <summary>
        /// Makes the same decision as ApplyControlText for each item and recurses into drop-down
        /// items. The owning strip is passed down so ToFullNumber can see which form the items
        /// belong to.
        /// </summary>
        private static void ApplyToolStripItems(ToolStripItemCollection items, Control owner)
        {
            foreach (ToolStripItem item in items)
            {
                TextState state = ItemStates.GetValue(item, delegate(ToolStripItem i) { return Capture(i.Text); });
                RefreshStateFromCurrent(state, item.Text);
                if (enabled && !string.IsNullOrWhiteSpace(state.ExplicitWNumber))
                {
                    string tail = CurrentTailForNumberedMode(state, item.Text);
                    string prefix = ToFullNumber(state.ExplicitWNumber, owner);
                    SetItemText(item, string.IsNullOrWhiteSpace(tail) ? prefix : prefix + " " + tail);
                }
                else if (!enabled)
                {
                    SetItemText(item, NormalLayoutText(state, item.Text));
                }
                ToolStripDropDownItem parent = item as ToolStripDropDownItem;
                if (parent != null) ApplyToolStripItems(parent.DropDownItems, owner);
            }
        }

        /// <summary>
        /// Makes the same decision for each column header; cell contents are not touched.
        /// </summary>
        private static void ApplyGridColumns(DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                TextState state = ColumnStates.GetValue(column, delegate(DataGridViewColumn c) { return Capture(c.HeaderText); });
                RefreshStateFromCurrent(state, column.HeaderText);
                if (enabled && !string.IsNullOrWhiteSpace(state.ExplicitWNumber))
                {
                    string tail = CurrentTailForNumberedMode(state, column.HeaderText);
                    string prefix = ToFullNumber(state.ExplicitWNumber, grid);
                    SetColumnText(column, string.IsNullOrWhiteSpace(tail) ? prefix : prefix + " " + tail);
                }
                else if (!enabled)
                {
                    SetColumnText(column, NormalLayoutText(state, column.HeaderText));
                }
            }
        }

        private static void SetControlText(Control control, string value)
        {
            value = value ?? string.Empty;
            // Only assign when the text actually changes.
            if (!string.Equals(control.Text, value, StringComparison.Ordinal)) control.Text = value;
        }

        private static void SetItemText(ToolStripItem item, string value)
        {
            value = value ?? string.Empty;
            if (!string.Equals(item.Text, value, StringComparison.Ordinal)) item.Text = value;
        }

        private static void SetColumnText(DataGridViewColumn column, string value)
        {
            value = value ?? string.Empty;
            if (!string.Equals(column.HeaderText, value, StringComparison.Ordinal)) column.HeaderText = value;
        }

        /// <summary>
        /// Builds the initial state. A numbered text keeps its number and tail, and a bare number
        /// keeps only the number with an empty tail. Plain text keeps itself as tail with leading
        /// dotted numbers removed as its numberless form, so "1.2 Name" gives tail "1.2 Name" and
        /// numberless "Name".
        /// </summary>
        private static TextState Capture(string text)
        {
            string source = text ?? string.Empty;
            Match match = WPrefix.Match(source);
            TextState state = new TextState();
            if (match.Success)
            {
                state.ExplicitWNumber = match.Groups[1].Value;
                state.OriginalTail = match.Groups[2].Value;
                state.NumberlessText = match.Groups[2].Value;
            }
            else if (BareWNumber.IsMatch(source))
            {
                state.ExplicitWNumber = source;
                state.OriginalTail = string.Empty;
                state.NumberlessText = string.Empty;
            }
            else
            {
                state.OriginalTail = source;
                state.NumberlessText = StripLegacyNumbers(source);
            }
            return state;
        }

        /// <summary>
        /// A prefix in the current text that is not in three-part form counts as new hand-written
        /// input and replaces the record. A three-part prefix is this class's own output and leaves
        /// the record unchanged. Plain text updates only the numberless form, and only when
        /// stripping leaves something.
        /// </summary>
        private static void RefreshStateFromCurrent(TextState state, string currentText)
        {
            string current = currentText ?? string.Empty;
            Match match = WPrefix.Match(current);
            if (match.Success)
            {
                if (!FullWNumber.IsMatch(match.Groups[1].Value))
                {
                    state.ExplicitWNumber = match.Groups[1].Value;
                    state.OriginalTail = match.Groups[2].Value;
                    state.NumberlessText = StripAllNumbers(current);
                }
                return;
            }
            // Bare BW numbers are generated text and do not replace the recorded text.
            if (BareWNumber.IsMatch(current)) return;
            string stripped = StripLegacyNumbers(current);
            if (!string.IsNullOrWhiteSpace(stripped))
                state.NumberlessText = stripped;
        }

        /// <summary>
        /// Text that starts with a three-part number is taken as generated and replaced by the
        /// recorded numberless text. Otherwise the current text without leading dotted numbers is
        /// used and recorded, with a fallback to the record when nothing is left.
        /// </summary>
        private static string NormalLayoutText(TextState state, string currentText)
        {
            string current = currentText ?? string.Empty;
            if (Regex.IsMatch(current, @"^BW-\d{2}-\d{2}-\d{2}(?:\s+|$)", RegexOptions.CultureInvariant))
                return state.NumberlessText ?? string.Empty;
            string stripped = StripLegacyNumbers(current);
            if (!string.IsNullOrWhiteSpace(stripped))
            {
                state.NumberlessText = stripped;
                return stripped;
            }
            return state.NumberlessText ?? string.Empty;
        }

        /// <summary>
        /// Picks the tail printed after the number: nothing for a bare number, the text after a
        /// recognised prefix, or else the current text with all leading numbers removed. The
        /// original tail is used only when that leaves nothing. For "BW-01-03-57 Startgeld" the
        /// result is "Startgeld", so a repeated pass rebuilds the same text.
        /// </summary>
        private static string CurrentTailForNumberedMode(TextState state, string currentText)
        {
            string text = (currentText ?? string.Empty).Trim();
            if (BareWNumber.IsMatch(text)) return string.Empty;
            Match match = WPrefix.Match(currentText ?? string.Empty);
            if (match.Success) return match.Groups[2].Value;
            string stripped = StripAllNumbers(currentText ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(stripped)) return stripped;
            return state.OriginalTail ?? string.Empty;
        }

        /// <summary>
        /// Removes leading numbers one at a time until the text stops changing, so stacked numbers
        /// all go: "1.2 BW-03.1 Name" becomes "BW-03.1 Name" and then "Name". Passing an empty
        /// character array to TrimStart trims whitespace.
        /// </summary>
        private static string StripLegacyNumbers(string text)
        {
            string value = (text ?? string.Empty).TrimStart(new char[0]);
            string previous;
            do
            {
                previous = value;
                value = LegacyAnyLeadingNumber.Replace(value, string.Empty, 1).TrimStart(new char[0]);
            } while (!string.Equals(previous, value, StringComparison.Ordinal));
            return value;
        }

        /// <summary>
        /// Same loop with the wider pattern, so hyphenated generated numbers are removed too:
        /// "BW-01-03-57 BW-03.55.2 Startgeld" becomes "Startgeld".
        /// </summary>
        private static string StripAllNumbers(string text)
        {
            string value = (text ?? string.Empty).TrimStart(new char[0]);
            string previous;
            do
            {
                previous = value;
                value = AnyLeadingNumber.Replace(value, string.Empty, 1).TrimStart(new char[0]);
            } while (!string.Equals(previous, value, StringComparison.Ordinal));
            return value;
        }

        /// <summary>
        /// Converts a page number of one or two digit groups to the three-part form: "3.2" gives
        /// "BW-03-02-00" and "12" gives "BW-12-00-00". Anything else, such as "3.123", is returned
        /// trimmed but otherwise unchanged.
        /// </summary>
        public static string DashboardPageNumber(string number)
        {
            string value = (number ?? string.Empty).Trim();
            Match match = Regex.Match(value, @"^(\d{1,2})(?:\.(\d{1,2}))?$");
            if (!match.Success) return value;
            int main;
            int sub = 0;
            if (!int.TryParse(match.Groups[1].Value, out main)) return value;
            if (match.Groups[2].Success) int.TryParse(match.Groups[2].Value, out sub);
            return FormatFull(main, sub, 0);
        }

        /// <summary>
        /// Three-part numbers pass through, and "BW-02-04" becomes "BW-02-00-04". A dotted number
        /// is split into chapter a, sub b and field c. Any other text is returned as it is.
        /// </summary>
        private static string ToFullNumber(string legacyNumber, Control context)
        {
            string value = (legacyNumber ?? string.Empty).Trim();
            if (FullWNumber.IsMatch(value)) return value;
            Match hyphen = LegacyHyphenWNumber.Match(value);
            if (hyphen.Success) return FormatFull(
                int.Parse(hyphen.Groups[1].Value),
                0,
                int.Parse(hyphen.Groups[2].Value));
            Match m = LegacyWNumber.Match(value);
            if (!m.Success) return value;

            int a = int.Parse(m.Groups[1].Value);
            bool hasSub = m.Groups[2].Success;
            bool hasField = m.Groups[3].Success;
            int b = hasSub ? int.Parse(m.Groups[2].Value) : 0;
            int c = hasField ? int.Parse(m.Groups[3].Value) : 0;

            // On the main form the legacy chapters 1..5 map below main chapter 01.
            if (context != null && context.FindForm() is MainForm && a >= 1 && a <= 5)
            {
                // On the main form, "BW-02" gives "BW-01-02-00", "BW-02.7" gives "BW-01-02-07" and
                // "BW-03.1.4" gives "BW-01-03-04".
                if (!hasSub) return FormatFull(1, a, 0);
                if (hasField)
                {
                    // Sub-chapter 55 of chapter 3 maps fields 1, 2 and 3 to 56, 57 and 58, so
                    // "BW-03.55.2" becomes "BW-01-03-57"; other fields keep their value.
                    if (a == 3 && b == 55)
                    {
                        int repairedField = c == 3 ? 58 : c == 2 ? 57 : c == 1 ? 56 : c;
                        return FormatFull(1, 3, repairedField);
                    }
                    // Sub-chapter 90 of chapter 3 moves to sub-chapter 06, and single-digit fields
                    // are multiplied by ten, so "BW-03.90.4" becomes "BW-01-06-40".
                    if (a == 3 && b == 90)
                    {
                        int repairedField = c <= 9 ? c * 10 : c;
                        return FormatFull(1, 6, repairedField);
                    }
                    return FormatFull(1, a, c);
                }
                return FormatFull(1, a, b);
            }

            // Elsewhere, "BW-07" gives "BW-07-00-00" and a two-part "BW-07.5" is read as a field,
            // giving "BW-07-00-05". A sub above 99 is split into hundreds and remainder, so
            // "BW-07.1234" gives "BW-07-12-34".
            if (!hasSub) return FormatFull(a, 0, 0);
            if (hasField) return FormatFull(a, b, c);
            if (b > 99) return FormatFull(a, b / 100, b % 100);
            return FormatFull(a, 0, b);
        }

        /// <summary>
        /// Clamps each part into 0..99 and pads it to two digits, so 120 prints as 99 and 5 as 05,
        /// which keeps the result matching FullWNumber.
        /// </summary>
        private static string FormatFull(int main, int sub, int field)
        {
            main = Math.Max(0, Math.Min(99, main));
            sub = Math.Max(0, Math.Min(99, sub));
            field = Math.Max(0, Math.Min(99, field));
            return "BW-" + main.ToString("00") + "-" + sub.ToString("00") + "-" + field.ToString("00");
        }
    }
}
