using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// W500: holds the interface language of the program and translates German display texts into
    /// it. German text is the key everywhere; the other seven languages come from the existing
    /// translation tables (W6320LicenseText, W1101Text, W1101NetworkText, W1101DiagnosticText,
    /// BW0300ExchangeText, BW0300UiText, BW0300ScoringText and, for Russian, W6100RussianText).
    /// A text that no table holds stays German. The chosen index is stored by the dashboard in
    /// dashboard-w5201.ini of the data folder; this class only keeps it for the session.
    /// </summary>
    internal static class W500Localization
    {
        /// <summary>
        /// Index order of the languages, the same as MainForm.DocumentLanguageCodes and the
        /// language buttons of the dashboard: 0 German, 1 Russian, 2 English, 3 Dutch, 4 French,
        /// 5 Spanish, 6 Portuguese, 7 Greek.
        /// </summary>
        private static readonly string[] Codes = { "de", "ru", "en", "nl", "fr", "es", "pt", "el" };
        private static readonly string[] Names = { "Deutsch", "Русский", "English", "Nederlands", "Français", "Español", "Português", "Ελληνικά" };

        /// <summary>
        /// Leading control numbers such as "BW-01.80", "BW-00-00-81" or "MILELOR-02.81" are kept
        /// as they are; only the text after them is translated.
        /// </summary>
        private static readonly Regex NumberPrefix = new Regex(@"^((?:BW|MILELOR|W)-\d{2}(?:[.\-]\d+)*)(\s+)(.+)$",
            RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        private static readonly Regex LineBreak = new Regex(@"(\r\n|\n)", RegexOptions.Compiled);

        /// <summary>BW0300ScoringText returns this marker for every text it does not hold.</summary>
        private const string ScoringMissing = "[MILELOR-I18N-MISSING]";

        private static readonly object Gate = new object();
        /// <summary>Results per language, so repeated texts of large forms are looked up once.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Cache = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        /// <summary>Every translation handed out, back to its German text, for Canonical.</summary>
        private static readonly Dictionary<string, string> Reverse = new Dictionary<string, string>(StringComparer.Ordinal);
        private static Dictionary<string, string> licenseCanonical;

        private sealed class TextState
        {
            public string German;
            public string Shown;
        }

        private sealed class ItemState
        {
            public List<string> German = new List<string>();
            public List<string> Shown = new List<string>();
        }

        private sealed class ToolTipState
        {
            public ToolTip ToolTip;
            public string German;
        }

        private static readonly ConditionalWeakTable<object, TextState> TextStates = new ConditionalWeakTable<object, TextState>();
        private static readonly ConditionalWeakTable<ComboBox, ItemState> ItemStates = new ConditionalWeakTable<ComboBox, ItemState>();
        private static readonly ConditionalWeakTable<Control, ToolTipState> ToolTips = new ConditionalWeakTable<Control, ToolTipState>();

        private static int currentIndex;
        private static string dataDirectory = "";

        /// <summary>
        /// Raised after SetLanguage switched to another language. Forms refresh their texts in the
        /// handler; the event may be raised on any thread.
        /// </summary>
        internal static event EventHandler LanguageChanged;

        internal static int LanguageCount { get { return Codes.Length; } }

        internal static int CurrentIndex { get { return currentIndex; } }

        /// <summary>Lower-case code of the interface language ("de", "ru", "en", ...).</summary>
        internal static string CurrentLanguage { get { return Codes[currentIndex]; } }

        /// <summary>Upper-case code used in document folder and file names ("DE", "EN", ...).</summary>
        internal static string CurrentDocumentSuffix { get { return Codes[currentIndex].ToUpperInvariant(); } }

        /// <summary>Name of the current language in that language, e.g. "Français".</summary>
        internal static string CurrentLanguageName { get { return Names[currentIndex]; } }

        internal static string DataDirectory { get { return dataDirectory; } }

        /// <summary>
        /// Binds the localisation to the data folder and selects the language index the caller
        /// has read from its settings. An index outside 0..LanguageCount-1 is clamped; callers read
        /// CurrentIndex back afterwards.
        /// </summary>
        internal static void Initialize(string directory, int index)
        {
            dataDirectory = directory ?? "";
            SetLanguage(index);
        }

        /// <summary>
        /// Switches the interface language. LanguageChanged is raised only when the index really
        /// changes.
        /// </summary>
        internal static void SetLanguage(int index)
        {
            int clamped = Math.Max(0, Math.Min(index, Codes.Length - 1));
            if (clamped == currentIndex) return;
            currentIndex = clamped;
            EventHandler handler = LanguageChanged;
            if (handler != null) handler(null, EventArgs.Empty);
        }

        /// <summary>Translates a German text into the current language.</summary>
        internal static string T(string german)
        {
            return Translate(german, CurrentLanguage);
        }

        /// <summary>
        /// Translates a German program text into the current language. Control numbers in front,
        /// surrounding blanks, a trailing colon and line breaks are kept; every part that no table
        /// holds stays German.
        /// </summary>
        internal static string ProgramText(string german)
        {
            return Translate(german, CurrentLanguage);
        }

        /// <summary>
        /// Like ProgramText, but for the given language code ("EN", "fr", ...). An unknown code
        /// gives German.
        /// </summary>
        internal static string ProgramTextForLanguage(string german, string languageCode)
        {
            return Translate(german, NormalizeCode(languageCode));
        }

        /// <summary>
        /// Returns the German text behind a displayed text in any language, so values read back
        /// from translated combo boxes and imported files compare against the German keys. A text
        /// that is not recognised is returned unchanged.
        /// </summary>
        internal static string Canonical(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string german;
            lock (Gate)
            {
                if (Reverse.TryGetValue(text, out german)) return german;
                if (licenseCanonical == null)
                {
                    licenseCanonical = new Dictionary<string, string>(StringComparer.Ordinal);
                    W6320LicenseText.AddCanonicalTranslations(licenseCanonical);
                }
                if (licenseCanonical.TryGetValue(text, out german)) return german;
            }
            german = W6100RussianText.Canonical(text);
            if (!string.Equals(german, text, StringComparison.Ordinal)) return german;
            if (BW0300UiText.TryTranslateProfile(text, "de", out german)) return german;
            if (BW0300ExchangeText.TryTranslate(text, "de", out german)) return german;
            Match number = NumberPrefix.Match(text);
            if (number.Success) return number.Groups[1].Value + number.Groups[2].Value + Canonical(number.Groups[3].Value);
            return text;
        }

        /// <summary>Translates a profile text such as a sight, device or distance label.</summary>
        internal static string ProfileText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text ?? "";
            string translated;
            if (BW0300UiText.TryTranslateProfile(text.Trim(), CurrentLanguage, out translated))
            {
                Remember(text.Trim(), translated);
                return translated;
            }
            return ProgramText(text);
        }

        /// <summary>Translates a single profile value (position, calibre, time rule).</summary>
        internal static string ProfileValueText(string text)
        {
            return ProfileText(text);
        }

        /// <summary>Translates a discipline or profile name.</summary>
        internal static string ProfileNameText(string name)
        {
            return ProfileText(name);
        }

        /// <summary>Translates the rule version or rule status stored with a catalogue entry.</summary>
        internal static string RuleStatusText(string ruleVersion)
        {
            return ProfileText(ruleVersion);
        }

        /// <summary>
        /// Translates the German profile summary stored with a competition at display time. Each
        /// line "Label: value" gets its label translated as program text and its value as profile
        /// text; the stored summary itself stays German.
        /// </summary>
        internal static string ProfileSummaryText(string summary)
        {
            if (string.IsNullOrEmpty(summary) || CurrentIndex == 0) return summary ?? "";
            string[] parts = LineBreak.Split(summary);
            for (int i = 0; i < parts.Length; i += 2)
            {
                string line = parts[i];
                if (line.Length == 0) continue;
                int colon = line.IndexOf(": ", StringComparison.Ordinal);
                parts[i] = colon > 0
                    ? ProgramText(line.Substring(0, colon + 2)) + ProfileText(line.Substring(colon + 2))
                    : ProfileText(line);
            }
            return string.Concat(parts);
        }

        /// <summary>
        /// Sets a control text from its German source and remembers the source, so Apply can show
        /// it in another language later.
        /// </summary>
        internal static void SetLocalizedText(Control control, string german)
        {
            if (control == null) return;
            TextState state = TextStates.GetValue(control, delegate { return new TextState(); });
            state.German = german ?? "";
            state.Shown = ProgramText(state.German);
            control.Text = state.Shown;
        }

        /// <summary>
        /// Sets a tool tip from its German source and remembers it for later language changes.
        /// </summary>
        internal static void SetToolTip(ToolTip toolTip, Control control, string german)
        {
            if (toolTip == null || control == null) return;
            ToolTipState state = ToolTips.GetValue(control, delegate { return new ToolTipState(); });
            state.ToolTip = toolTip;
            state.German = german ?? "";
            toolTip.SetToolTip(control, ProgramText(state.German));
        }

        /// <summary>
        /// Shows the texts of a control tree in the current language: captions of forms, labels,
        /// buttons, check boxes, group boxes and tab pages, string items of combo boxes, tool strip
        /// items, context menus, grid column headers, tool tips set through SetToolTip and text
        /// boxes tagged LOCALIZE_CONTENT. A control tagged NO_LOCALIZE is skipped with everything
        /// inside it. The German source of each text is remembered, so the tree can be switched to
        /// any language and back again.
        /// </summary>
        internal static void Apply(Control root)
        {
            if (root == null || root.IsDisposed) return;
            ApplyTree(root);
        }

        private static void ApplyTree(Control control)
        {
            if (control == null || control.IsDisposed || HasTag(control.Tag, "NO_LOCALIZE")) return;
            if (control is Form || control is Label || control is ButtonBase || control is GroupBox || control is TabPage
                || (control is TextBoxBase && HasTag(control.Tag, "LOCALIZE_CONTENT")))
            {
                string shown = Localize(control, control.Text);
                if (!string.Equals(shown, control.Text, StringComparison.Ordinal)) control.Text = shown;
            }
            ComboBox combo = control as ComboBox;
            if (combo != null) LocalizeItems(combo);
            ToolStrip strip = control as ToolStrip;
            if (strip != null) LocalizeItems(strip.Items);
            if (control.ContextMenuStrip != null) LocalizeItems(control.ContextMenuStrip.Items);
            DataGridView grid = control as DataGridView;
            if (grid != null)
            {
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    string header = Localize(column, column.HeaderText);
                    if (!string.Equals(header, column.HeaderText, StringComparison.Ordinal)) column.HeaderText = header;
                }
            }
            ToolTipState tip;
            if (ToolTips.TryGetValue(control, out tip) && tip.ToolTip != null)
                tip.ToolTip.SetToolTip(control, ProgramText(tip.German));
            foreach (Control child in control.Controls) ApplyTree(child);
        }

        private static void LocalizeItems(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                if (HasTag(item.Tag, "NO_LOCALIZE")) continue;
                string shown = Localize(item, item.Text);
                if (!string.Equals(shown, item.Text, StringComparison.Ordinal)) item.Text = shown;
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                if (dropDown != null && dropDown.HasDropDownItems) LocalizeItems(dropDown.DropDownItems);
            }
        }

        /// <summary>
        /// Only plain string items are translated; bound lists and objects with their own
        /// ToString are left to their owners. The selected index stays the same.
        /// </summary>
        private static void LocalizeItems(ComboBox combo)
        {
            if (combo.DataSource != null || combo.Items.Count == 0) return;
            ItemState state = ItemStates.GetValue(combo, delegate { return new ItemState(); });
            int selected = combo.SelectedIndex;
            for (int i = 0; i < combo.Items.Count; i++)
            {
                string item = combo.Items[i] as string;
                if (item == null) continue;
                string german = i < state.Shown.Count && string.Equals(state.Shown[i], item, StringComparison.Ordinal)
                    ? state.German[i] : Canonical(item);
                string shown = ProgramText(german);
                while (state.German.Count <= i) { state.German.Add(null); state.Shown.Add(null); }
                state.German[i] = german;
                state.Shown[i] = shown;
                if (!string.Equals(shown, item, StringComparison.Ordinal)) combo.Items[i] = shown;
            }
            if (selected >= 0 && selected < combo.Items.Count && combo.SelectedIndex != selected) combo.SelectedIndex = selected;
        }

        /// <summary>
        /// A text still equal to what was last shown keeps its remembered German source; a text
        /// set by other code since then becomes the new source.
        /// </summary>
        private static string Localize(object owner, string current)
        {
            if (string.IsNullOrEmpty(current)) return current;
            TextState state = TextStates.GetValue(owner, delegate { return new TextState(); });
            string german = state.Shown != null && string.Equals(state.Shown, current, StringComparison.Ordinal)
                ? state.German : Canonical(current);
            state.German = german;
            state.Shown = ProgramText(german);
            return state.Shown;
        }

        private static bool HasTag(object tag, string flag)
        {
            string text = tag as string;
            if (string.IsNullOrEmpty(text)) return false;
            return text.Split(';').Any(x => string.Equals(x.Trim(), flag, StringComparison.OrdinalIgnoreCase));
        }

        internal static DialogResult ShowMessage(string text)
        {
            return Show(null, text, "BW", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        internal static DialogResult ShowMessage(IWin32Window owner, string text)
        {
            return Show(owner, text, "BW", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        internal static DialogResult ShowMessage(string text, string caption)
        {
            return Show(null, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        internal static DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Show(null, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
        }

        internal static DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return Show(null, text, caption, buttons, icon, defaultButton);
        }

        internal static DialogResult ShowMessage(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Show(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
        }

        internal static DialogResult ShowMessage(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return Show(owner, text, caption, buttons, icon, defaultButton);
        }

        /// <summary>
        /// Message and caption are translated as program texts. An owner that is already disposed
        /// is dropped so the box still appears.
        /// </summary>
        private static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            string message = ProgramText(text ?? "");
            string title = ProgramText(caption ?? "");
            Control ownerControl = owner as Control;
            if (ownerControl != null && (ownerControl.IsDisposed || ownerControl.Disposing)) owner = null;
            return owner == null
                ? MessageBox.Show(message, title, buttons, icon, defaultButton)
                : MessageBox.Show(owner, message, title, buttons, icon, defaultButton);
        }

        private static string NormalizeCode(string languageCode)
        {
            string code = (languageCode ?? "").Trim().ToLowerInvariant();
            return Array.IndexOf(Codes, code) >= 0 ? code : "de";
        }

        private static string Translate(string german, string language)
        {
            if (string.IsNullOrEmpty(german) || language == "de") return german;
            Dictionary<string, string> cache;
            string result;
            lock (Gate)
            {
                if (!Cache.TryGetValue(language, out cache))
                {
                    cache = new Dictionary<string, string>(StringComparer.Ordinal);
                    Cache.Add(language, cache);
                }
                if (cache.TryGetValue(german, out result)) return result;
            }
            result = TranslateParts(german, language, 0);
            lock (Gate)
            {
                cache[german] = result;
                Remember(german, result);
            }
            return result;
        }

        private static void Remember(string german, string translated)
        {
            lock (Gate)
            {
                if (!string.IsNullOrEmpty(translated) && !string.Equals(german, translated, StringComparison.Ordinal) && !Reverse.ContainsKey(translated))
                    Reverse.Add(translated, german);
            }
        }

        /// <summary>
        /// Whole text first; then the text without its control number, without surrounding blanks
        /// and a trailing colon, and line by line. Russian finally gets the fragment replacement of
        /// W6100RussianText.
        /// </summary>
        private static string TranslateParts(string text, string language, int depth)
        {
            string result;
            if (TryExact(text, language, out result)) return result;
            if (depth < 6)
            {
                Match number = NumberPrefix.Match(text);
                if (number.Success)
                    return number.Groups[1].Value + number.Groups[2].Value + TranslateParts(number.Groups[3].Value, language, depth + 1);
                if (text.IndexOf('\n') >= 0)
                {
                    string[] parts = LineBreak.Split(text);
                    for (int i = 0; i < parts.Length; i += 2)
                        if (parts[i].Length > 0) parts[i] = TranslateParts(parts[i], language, depth + 1);
                    return string.Concat(parts);
                }
                string core = text.Trim();
                string lead = text.Substring(0, text.Length - text.TrimStart().Length);
                string trail = text.Substring(text.TrimEnd().Length);
                string colon = "";
                if (core.EndsWith(":", StringComparison.Ordinal))
                {
                    core = core.Substring(0, core.Length - 1).TrimEnd();
                    colon = ":";
                }
                if (core.Length > 0 && core.Length < text.Length && TryExact(core, language, out result))
                    return lead + result + colon + trail;
            }
            if (language == "ru" && W6100RussianText.CanTranslate(text)) return W6100RussianText.Translate(text);
            return text;
        }

        private static bool TryExact(string text, string language, out string result)
        {
            result = text;
            if (W6320LicenseText.CanTranslateExact(text))
            {
                result = W6320LicenseText.ForLanguage(text, language);
                return true;
            }
            if (language == "ru" && W6100RussianText.CanTranslateExact(text))
            {
                result = W6100RussianText.TranslateExact(text);
                return true;
            }
            if (W1101Text.TryTranslateGerman(text, language, out result)) return true;
            if (W1101NetworkText.TryTranslate(text, language, out result)) return true;
            if (W1101DiagnosticText.TryTranslate(text, language, out result)) return true;
            if (BW0300ExchangeText.TryTranslate(text, language, out result)) return true;
            if (BW0300UiText.TryTranslateProfile(text, language, out result)) return true;
            if (string.Equals(language, CurrentLanguage, StringComparison.Ordinal))
            {
                string scoring = BW0300ScoringText.T(text);
                if (!string.Equals(scoring, ScoringMissing, StringComparison.Ordinal))
                {
                    result = scoring;
                    return true;
                }
            }
            result = text;
            return false;
        }
    }
}
