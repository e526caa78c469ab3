/*
 * Translates text through exact lookup tables, where the override table wins over the general one,
 * and otherwise by substituting each ordered key found inside the text. It can also map a
 * translated string back to the key it came from, using a reverse table built from both lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZenneRia
{
    internal static partial class W6100RussianText
    {
        static Dictionary<string, string> BuildCanonicalExact()
        {
            // Keys are translated values, matched case-insensitively under the current culture, so
            // a translation maps back to its source key.
            var canonical = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            // Overrides are added first, and a value already present is skipped, so an override's
            // key wins over an Exact key with the same translation.
            AddCanonicalExact(canonical, ProgramExactOverrides);
            AddCanonicalExact(canonical, Exact);
            return canonical;
        }

        static void AddCanonicalExact(Dictionary<string, string> canonical, Dictionary<string, string> source)
        {
            foreach (var pair in source)
            {
                if (pair.Value != null && !canonical.ContainsKey(pair.Value))
                    canonical.Add(pair.Value, pair.Key);
            }
        }
        internal static bool CanTranslate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (Exact.ContainsKey(text) || Fragments.ContainsKey(text)) return true;
            // Also true when any ordered key occurs anywhere in the text as an ordinal substring,
            // even if a full lookup would fail.
            return OrderedExact.Any(x => text.IndexOf(x.Key, StringComparison.Ordinal) >= 0) ||
                   OrderedFragments.Any(x => text.IndexOf(x.Key, StringComparison.Ordinal) >= 0);
        }

        internal static bool CanTranslateExact(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            return ProgramExactOverrides.ContainsKey(text) || Exact.ContainsKey(text);
        }

        internal static string TranslateExact(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string value;
            if (ProgramExactOverrides.TryGetValue(text, out value)) return value;
            return Exact.TryGetValue(text, out value) ? value : text;
        }

        internal static string Translate(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string value;
            if (ProgramExactOverrides.TryGetValue(text, out value)) return value;
            if (Exact.TryGetValue(text, out value)) return value;
            var result = text;
            // Exact pairs run before fragments, and each replacement works on the previous result,
            // so list order decides overlaps.
            foreach (var pair in OrderedExact) result = Replace(result, pair.Key, pair.Value);
            foreach (var pair in OrderedFragments) result = Replace(result, pair.Key, pair.Value);
            return result;
        }

        internal static string Canonical(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string value;
            return CanonicalExact.TryGetValue(text, out value) ? value : text;
        }

        static string Replace(string text, string source, string target)
        {
            if (string.IsNullOrEmpty(source) || text.IndexOf(source, StringComparison.Ordinal) < 0) return text;
            // A letter-or-digit key of up to 14 characters is replaced only as a whole word:
            // "Datei" changes inside "Datei öffnen" but not inside "Dateien". Keys containing
            // spaces use a plain replace.
            var shortWord = Regex.IsMatch(source, @"^[\p{L}\p{N}ÄÖÜäöüß-]+$") && source.Length <= 14;
            return shortWord
                ? Regex.Replace(text, @"(?<![\p{L}\p{N}_])" + Regex.Escape(source) + @"(?![\p{L}\p{N}_])", target)
                : text.Replace(source, target);
        }
    }
}
