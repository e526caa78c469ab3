/*
 * Validates and converts result exchange packages held as SmxJsonNode trees.
 * ValidateIncomingEnvelope and Preview check an incoming BM-TO-BW package and classify each record
 * against local MobileSessionRecord entries. Capture and ApplySnapshot copy an accepted record's
 * SessionSnapshot into a local record, and CreateReturn builds the BW-TO-BM return package from
 * selected records. Each snapshot that Preview, ApplySnapshot or CreateReturn handles passes
 * ValidateSnapshot, which checks shot values, totals and counts against the bow or crossbow
 * profile built by BowCompetitionForSnapshot. Integrity rests on SHA-256 hashes of a canonical
 * JSON text, both per snapshot and over the whole package. The only static state written at run
 * time is a lock-guarded cache of reachable totals per discipline code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZenneRia {
  internal static class W1101Exchange {
    /// <summary>
    /// IsExtended accepts both markers. Capture always records Extension, and CreateReturn writes
    /// only Extension, so a record imported under the older marker is returned under the newer one.
    /// </summary>
    internal const string LegacyExtension = "BM-BW-EXTERNAL-EVENTS-AND-RETURN/1";
    internal const string Extension = "BM-BW-EXTERNAL-EVENTS-AND-RETURN/2";
    internal const string WireFormat = "SCHIESSSPORT-MANAGER-EXCHANGE";
    /// <summary>
    /// These are the only top-level property names a SessionSnapshot may have. ValidateSnapshot
    /// rejects a snapshot with any other name. Names are split on single spaces, so each
    /// concatenated piece must keep its trailing space.
    /// </summary>
    private static readonly string[] SnapshotFields = ("bowDetailsVersion innerHits mouchen equipmentNote personalCorrections "
    + "preparationForRule type date startTime endTime disciplineId disciplineUuid membershipId inputMode totalScore plannedShotCount "
    + "recordedShotCount shotValues seriesIds shotIds resultFieldIds programVariantId officialProfileId federation weaponType distance "
    + "stance caliber timeRule note "
    + "disciplineCodeSnapshot disciplineNameSnapshot ruleVersionSnapshot federationSnapshot organizationIdSnapshot organizationNameSnapshot "
    + "memberNumberSnapshot ruleSnapshot disciplineRevision eventName eventOrganizer eventLocation championshipLevel "
    + "placement participantCount includeInOverallStatistics recordStatus").Split(' ');
    /// <summary>
    /// A null node, a missing key or a JSON null-less absence all yield "", so callers compare with
    /// "" instead of checking for null. For example, Text(null, "Id") is "".
    /// </summary>
    internal static string Text(SmxJsonNode node, string key) { return node != null && node.Get(key) != null ? node.Get(key).AsString() : ""; }
    /// <summary>
    /// Hashes the UTF-8 bytes, without a byte-order mark, and returns 64 lowercase hex digits. The
    /// encoder is created to throw on invalid surrogates, so malformed text fails instead of being
    /// hashed with replacement characters.
    /// </summary>
    internal static string Hash(string text) { using (SHA256 sha = SHA256.Create()) return string.Concat(sha.ComputeHash(new UTF8Encoding(false, true).GetBytes(text)).Select(x => x.ToString("x2", CultureInfo.InvariantCulture))); }
    /// <summary>
    /// Matches five listed status strings after lowercasing, so case differences are ignored. A
    /// null status becomes "" and counts as not withdrawn.
    /// </summary>
    internal static bool IsWithdrawn(string status) { return new[] { "zurueckgezogen", "geloescht", "inaktiv", "zurückgezogen", "gelöscht" }.Contains((status ?? "").ToLowerInvariant()); }
    internal static bool IsExtended(SmxJsonNode root) { return Text(root, "Extension") == Extension || Text(root, "Extension") == LegacyExtension; }
    internal static void ValidateIncomingEnvelope(SmxJsonNode package) {
      // SchemaVersion must have the text "9" and also be a JSON number, so a string "9" is
      // rejected. Direction and the extension marker are both enforced here, before any record is
      // read.
      if (package == null || package.Kind != SmxJsonKind.Object || Text(package, "Format") != WireFormat || Text(package, "FormatVersion") != "1.0"
      || Text(package, "SchemaVersion") != "9" || package.Get("SchemaVersion").Kind != SmxJsonKind.Number || Text(package, "SourceSystem") != "BM"
      || Text(package, "Direction") != "BM-TO-BW" || !IsExtended(package)) throw new InvalidDataException("BW erwartet ein eindeutig gekennzeichnetes BM-BW-Austauschpaket. W-/M-Pakete und unbekannte Formate werden nicht übernommen.");
      // A package must carry between 1 and 50000 records. Both an empty array and a missing or
      // non-array Records property are rejected.
      if (package.Get("Records") == null || package.Get("Records").Kind != SmxJsonKind.Array
      || package.Get("Records").ArrayItems.Count < 1 || package.Get("Records").ArrayItems.Count > 50000) throw new InvalidDataException("Das BM-Paket besitzt keinen gültigen Datensatzbestand.");
    }
    /// <summary>
    /// Builds the scoring profile for a snapshot from its ruleSnapshot and throws
    /// InvalidDataException on any mismatch. Both ValidateSnapshot and ApplySnapshot rely on the
    /// returned SeriesCount, ShotsPerSeries and MaxPerShot.
    /// </summary>
    internal static CompetitionRecord BowCompetitionForSnapshot(SmxJsonNode snapshot) {
      SmxJsonNode rule = snapshot == null ? null : snapshot.Get("ruleSnapshot");
      if (rule == null || rule.Kind != SmxJsonKind.Object) throw new InvalidDataException("Der Bogen-/Armbrust-Regelsnapshot fehlt.");
      string code = Text(rule, "code"), weapon = Text(rule, "weaponType"); string key;
      // Only the listed discipline codes map to a rule key, and the comparison is exact. Any other
      // code, including "" for a missing code, ends in the default branch and throws.
      switch (code) {
        case "6.10": case "6.15": case "6.16": key = "DSB_TARGET_OUTDOOR_2027"; break; case "6.20": case "6.25": case "6.26": key = "DSB_TARGET_INDOOR_2027"; break;
        case "6.30": case "6.40": case "6.50": key = "DSB_FIELD_2027"; break; case "6.60": case "6.65": case "6.66": case "6.67": case "6.68": key = "DSB_3D_2027"; break;
        case "5.10": case "5.20": key = "DSB_CROSSBOW_MATCH_2027"; break; case "5.11": key = "DSB_CROSSBOW_REST_2027"; break;
        case "5.31": key = "DSB_CROSSBOW_NATIONAL_TARGET_2027"; break; case "5.41": case "5.43": key = "DSB_CROSSBOW_FIELD_2027"; break;
        default: throw new InvalidDataException("Die Disziplin ist im geprüften BW-Wertungsbestand unbekannt oder gesperrt. Vor dem Import fachlich klären.");
      }
      // The bowRuleKey and validFrom fields are checked only when the snapshot declares
      // bowDetailsVersion. Snapshots without it pass this step regardless of those two fields.
      if (snapshot.Get("bowDetailsVersion") != null && (Text(rule, "bowRuleKey") != key || Text(rule, "validFrom") != "2027-01-01")) throw new InvalidDataException("Das versionierte BM-Regelprofil oder Gültigkeitsdatum widerspricht der DSB-Kennzahl.");
      // Codes starting with "6." must declare weapon "Bogen". All other accepted codes must
      // declare "Armbrust". Both caliber fields must be empty.
      string expectedWeapon = code.StartsWith("6.", StringComparison.Ordinal) ? "Bogen" : "Armbrust";
      if (Text(rule, "federation") != "DSB" || Text(rule, "ruleVersion") != "2027" || weapon != expectedWeapon || Text(rule, "caliber") != "" || Text(snapshot, "caliber") != "") throw new InvalidDataException("Das Paket passt nicht zum freigegebenen DSB-Bogen-/Armbrustprofil 2027.");
      // Each listed snapshot field is optional. When it is present and non-empty, it must equal
      // the value from the rule snapshot. For example, disciplineCodeSnapshot "6.20" against rule
      // code "6.10" throws.
      foreach (var pair in new[] { new[] { "weaponType", weapon }, new[] { "federation", "DSB" }, new[] { "federationSnapshot", "DSB" }, new[] { "disciplineCodeSnapshot", code }, new[] { "ruleVersionSnapshot", "2027" } })
        if (Text(snapshot, pair[0]) != "" && Text(snapshot, pair[0]) != pair[1]) throw new InvalidDataException("Die Disziplinangaben widersprechen dem unveränderlichen Regelsnapshot.");
      DateTime date; if (!DateTime.TryParseExact(Text(snapshot, "date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) throw new InvalidDataException("Ungültiges Ergebnisdatum.");
      // The three round sizes come from the rule via Revision with zero=false. Each must therefore
      // be a plain positive integer, and a missing, fractional or signed value throws.
      CompetitionRecord record = new CompetitionRecord { Federation = "DSB", WeaponType = weapon, DisciplineCode = code, Date = date,
        BowRuleKey = key, BowRuleVersion = "2027", BowValidFrom = "2027-01-01", SeriesCount = Revision(rule, "serien", false), ShotsPerSeries = Revision(rule, "schuesseProSerie", false),
        MaxPerShot = Revision(rule, "maxProSchuss", false), Distance = Text(rule, "distance") };
      // The round is capped at 60 series of at most 100 shots each, which also keeps the
      // reachable-totals loop bounded.
      if (record.SeriesCount > 60 || record.ShotsPerSeries > 100) throw new InvalidDataException("Unzulässige Bogen-/Armbrust-Rundengröße.");
      // Runs the profile through BW0300Scoring.Validate with SeriesCount zero values. Any
      // exception it throws propagates and rejects the snapshot.
      BW0300Scoring.Validate(record, new ParticipantResult { SeriesValues = Enumerable.Repeat(0m, record.SeriesCount).ToList() });
      return record;
    }
    /// <summary>
    /// Reads an integer property. The node must be a JSON number whose raw text consists of digits
    /// only (NumberStyles.None), so "-1", "1.0" and "1e2" all throw. The zero flag sets the minimum
    /// to 0 instead of 1. For example, raw "0" passes with zero=true and throws with zero=false.
    /// </summary>
    internal static int Revision(SmxJsonNode node, string name, bool zero) { int value; SmxJsonNode item = node == null ? null : node.Get(name);
      if (item == null || item.Kind != SmxJsonKind.Number || !int.TryParse(item.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value < (zero ? 0 : 1)) throw new InvalidDataException(name + ": ungültige Revision.");
      return value; }
    /// <summary>
    /// Accepts an identifier of 1 to 256 characters that is not all whitespace and has no character
    /// below 32.
    /// </summary>
    internal static void RequireId(string value) { if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Any(x => x < 32)) throw new InvalidDataException("Eine dauerhafte Kennung fehlt oder ist ungültig."); }
    /// <summary>
    /// Requires exactly 64 hex digits in either case and returns them lowercased. Callers compare
    /// the result with Hash output, which is lowercase.
    /// </summary>
    internal static string RequireHash(string value) { if (value == null || value.Length != 64 || value.Any(x => !Uri.IsHexDigit(x))) throw new InvalidDataException("Ungültige Inhaltsprüfsumme."); return value.ToLowerInvariant(); }
    /// <summary>
    /// Requires at least 20 characters with 'T' at index 10, meaning a full date, 'T' and a time
    /// with seconds. The text must then parse with RoundtripKind. The parsed value is discarded.
    /// </summary>
    internal static void RequireTime(string value) { DateTime parsed; if (value == null || value.Length < 20 || value[10] != 'T' || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) throw new InvalidDataException("Ungültiger Änderungszeitpunkt."); }
    internal static string Quote(string value) {
      StringBuilder result = new StringBuilder("\""); string text = value ?? "";
      for (int i = 0; i < text.Length; i++) { char current = text[i];
        if (current == '"') result.Append("\\\""); else if (current == '\\') result.Append("\\\\");
        else if (current == '\b') result.Append("\\b"); else if (current == '\f') result.Append("\\f");
        else if (current == '\n') result.Append("\\n"); else if (current == '\r') result.Append("\\r");
        else if (current == '\t') result.Append("\\t"); else if (current == '\v') result.Append("\\u" + ((int)current).ToString("x4", CultureInfo.InvariantCulture));
        else if (current < 32) result.Append("\\u" + ((int)current).ToString("x4", CultureInfo.InvariantCulture)); else result.Append(current); }
      return result.Append('"').ToString();
    }
    /// <summary>
    /// Sets both Text and the quoted Raw form, so the node reads back and serializes consistently.
    /// A null value becomes "".
    /// </summary>
    internal static SmxJsonNode String(string value) { return new SmxJsonNode { Kind = SmxJsonKind.String, Text = value ?? "", Raw = Quote(value) }; }
    internal static SmxJsonNode Number(int value) { return new SmxJsonNode { Kind = SmxJsonKind.Number, Raw = value.ToString(CultureInfo.InvariantCulture) }; }
    /// <summary>
    /// G29 writes the decimal without trailing zeros, so 1.50m is written as "1.5".
    /// </summary>
    internal static SmxJsonNode Number(decimal value) { return new SmxJsonNode { Kind = SmxJsonKind.Number, Raw = value.ToString("G29", CultureInfo.InvariantCulture) }; }
    internal static SmxJsonNode Object() { return new SmxJsonNode { Kind = SmxJsonKind.Object }; }
    /// <summary>
    /// Replaces the value of an existing property with the same ordinal name, or appends a new one.
    /// First insertion order is kept, which is the order the compact JSON and the package hash see.
    /// </summary>
    internal static void Set(SmxJsonNode node, string name, SmxJsonNode value) { SmxJsonProperty old = node.Properties.FirstOrDefault(x => x.Name == name); if (old == null) node.Properties.Add(new SmxJsonProperty { Name = name, NameRaw = Quote(name), Value = value }); else old.Value = value; }
    /// <summary>
    /// Serializes and reparses, so the result is a separate tree that can be edited without
    /// touching the source.
    /// </summary>
    internal static SmxJsonNode Copy(SmxJsonNode value) { return SmxJsonParser.Parse(value.ToCompactJson(false)); }
    /// <summary>
    /// Hashes the canonical rule snapshot after dropping capturedAt, disciplineId and
    /// disciplineUuid, so two rules that differ only in those fields hash alike. The copy protects
    /// the caller's snapshot from the removal.
    /// </summary>
    internal static string SemanticRuleChecksum(SmxJsonNode snapshot) {
      SmxJsonNode rule = Copy(snapshot.Get("ruleSnapshot"));
      rule.Properties.RemoveAll(x => x.Name == "capturedAt" || x.Name == "disciplineId" || x.Name == "disciplineUuid");
      return Hash(Canonical(rule));
    }
    /// <summary>
    /// Builds the text whose hash is a content checksum. Object properties are sorted by ordinal
    /// name, arrays keep their order, strings are requoted from Text, and numbers are normalized.
    /// Null, booleans and any other kinds keep their raw text. Two trees that differ only in key
    /// order or number spelling therefore hash the same.
    /// </summary>
    internal static string Canonical(SmxJsonNode value) {
      if (value == null) return "null";
      // Both sides hash the same canonical text regardless of key order, because the sort is
      // ordinal and not culture-dependent.
      if (value.Kind == SmxJsonKind.Object) return "{" + string.Join(",", value.Properties.OrderBy(x => x.Name, StringComparer.Ordinal).Select(x => Quote(x.Name) + ":" + Canonical(x.Value)).ToArray()) + "}";
      if (value.Kind == SmxJsonKind.Array) return "[" + string.Join(",", value.ArrayItems.Select(Canonical).ToArray()) + "]";
      if (value.Kind == SmxJsonKind.String) return Quote(value.Text);
      if (value.Kind == SmxJsonKind.Number) {
        double number;
        // Numbers are compared as doubles. A raw value that does not parse, or that overflows to
        // infinity, throws instead of producing a checksum.
        if (!double.TryParse(value.Raw, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.IsInfinity(number) || double.IsNaN(number)) throw new InvalidDataException("Ungültiger Zahlenwert.");
        // Both 0 and -0 become "0".
        if (number == 0) return "0";
        // The round-trip form is lowercased so that an exponent reads as 'e'. For example, raw
        // "2.50" becomes "2.5".
        string text = number.ToString("R", CultureInfo.InvariantCulture).ToLowerInvariant();
        int exponent = text.IndexOf('e');
        if (exponent >= 0) {
          int value10 = int.Parse(text.Substring(exponent + 1), CultureInfo.InvariantCulture);
          // Magnitudes from 1e-6 up to but not including 1e21 are rewritten without an exponent.
          // Others keep the mantissa with a signed exponent that has no leading zeros. For
          // example, 1e15 gives "1000000000000000", and 1e-7 formats as "1E-07" and ends as
          // "1e-7".
          text = Math.Abs(number) >= 0.000001 && Math.Abs(number) < 1e21
            ? number.ToString("0.##############################", CultureInfo.InvariantCulture)
            : text.Substring(0, exponent) + "e" + (value10 >= 0 ? "+" : "-") + Math.Abs(value10).ToString(CultureInfo.InvariantCulture);
        }
        return text;
      }
      return value.Raw;
    }
    /// <summary>
    /// Checks a SessionSnapshot against its own rule profile and throws InvalidDataException at the
    /// first violation. Preview, ApplySnapshot and CreateReturn all call it before using the
    /// snapshot's content.
    /// </summary>
    internal static void ValidateSnapshot(SmxJsonNode snapshot) {
      if (snapshot == null || snapshot.Kind != SmxJsonKind.Object || snapshot.Properties.Any(x => !SnapshotFields.Contains(x.Name))) throw new InvalidDataException("Unbekannter oder fehlender SMX-Ergebnisinhalt.");
      CompetitionRecord bow = BowCompetitionForSnapshot(snapshot);
      string type = Text(snapshot, "type"); if (type != "training" && type != "wettkampf" && type != "meisterschaft") throw new InvalidDataException("Ergebnisart fehlt.");
      DateTime date; if (!DateTime.TryParseExact(Text(snapshot, "date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) throw new InvalidDataException("Ungültiges Ergebnisdatum.");
      RequireId(Text(snapshot, "disciplineId"));
      // snapshotVersion must be exactly 1, and the rule must name the same disciplineId as the
      // snapshot. This keeps a rule snapshot from being moved onto another discipline.
      SmxJsonNode rule = snapshot.Get("ruleSnapshot"); if (rule == null || rule.Kind != SmxJsonKind.Object || rule.Get("snapshotVersion") == null || Revision(rule, "snapshotVersion", false) != 1
      || Text(rule, "disciplineId") != Text(snapshot, "disciplineId")) throw new InvalidDataException("Der unveränderliche Regelsnapshot fehlt oder gehört zu einer anderen Disziplin.");
      SmxJsonNode values = snapshot.Get("shotValues"); string mode = Text(snapshot, "inputMode");
      // shotValues must be an array of arrays in both modes. In "total" mode it must be empty, so
      // the total stands alone.
      if ((mode != "shots" && mode != "total") || values == null || values.Kind != SmxJsonKind.Array || values.ArrayItems.Any(x => x.Kind != SmxJsonKind.Array) || (mode == "total" && values.ArrayItems.Count != 0)) throw new InvalidDataException("Ungültige Eingabeart oder Schusswerte.");
      bool bowDetailsV2 = snapshot.Get("bowDetailsVersion") != null;
      // innerHits and mouchen are allowed only together with bowDetailsVersion, and that version
      // must be exactly 1.
      if (!bowDetailsV2 && (snapshot.Get("innerHits") != null || snapshot.Get("mouchen") != null)) throw new InvalidDataException("Separate BM-Treffermerkmale benötigen Trefferdetails-Version 1 im Vertrag /2.");
      if (bowDetailsV2 && Revision(snapshot, "bowDetailsVersion", false) != 1) throw new InvalidDataException("Unbekannte BM-Trefferdetails-Version.");
      foreach (SmxJsonNode item in values.ArrayItems.SelectMany(x => x.ArrayItems)) {
        // Null and "" entries are skipped here as gaps. Shots mode rejects them further down.
        if (item.Kind != SmxJsonKind.Null && !(item.Kind == SmxJsonKind.String && item.Text == "")) {
          // With hit details, the tokens "X" and "M" are accepted without a numeric range check.
          // ApplySnapshot later counts them as 10 and 0.
          if (bowDetailsV2 && item.Kind == SmxJsonKind.String && (item.AsString() == "X" || item.AsString() == "M")) continue;
          // Only a leading sign and a decimal point are allowed, so exponent or thousands forms
          // fail. A value must be a whole number from 0 to MaxPerShot. For example, "7.0" passes
          // and "7.5" throws.
          decimal shotValue; if ((item.Kind != SmxJsonKind.Number && item.Kind != SmxJsonKind.String) || !decimal.TryParse(item.AsString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out shotValue)) throw new InvalidDataException("Ungültiger Schusswert.");
          if (shotValue < 0 || shotValue > bow.MaxPerShot || shotValue != decimal.Truncate(shotValue)) throw new InvalidDataException("Der importierte Pfeil-/Bolzenwert liegt außerhalb des BW-Profils."); }
      }
      if (mode == "total") {
        // A total-only result cannot carry hit details, so innerHits and mouchen must be absent or
        // 0.
        if ((snapshot.Get("innerHits") != null && Revision(snapshot, "innerHits", true) != 0) || (snapshot.Get("mouchen") != null && Revision(snapshot, "mouchen", true) != 0)) throw new InvalidDataException("Ohne Einzelwerte sind keine Innen-Treffer oder Mouchen zulässig.");
        decimal total; if (!decimal.TryParse(Text(snapshot, "totalScore"), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out total)) throw new InvalidDataException("Ungültiges Gesamtergebnis.");
        // The total must be a whole number between 0 and SeriesCount × ShotsPerSeries ×
        // MaxPerShot. For example, 2 series of 3 shots with max 10 allow 0 to 60.
        if (total < 0 || total > bow.SeriesCount * bow.ShotsPerSeries * bow.MaxPerShot || total != decimal.Truncate(total)) throw new InvalidDataException("Das importierte Gesamtergebnis liegt außerhalb des BW-Profils.");
        // With hit details, the total must also be a sum that the profile's allowed shot values
        // can produce.
        if (bowDetailsV2 && !IsReachableSnapshotTotal(bow, (int)total)) throw new InvalidDataException("Diese BM-Gesamtsumme ist mit den erlaubten Pfeil-/Bolzenwerten des Profils nicht erreichbar.");
      }
      // In either mode, a snapshot may not have more series than the profile or more shots in any
      // series than the profile.
      if (values.ArrayItems.Count > bow.SeriesCount || values.ArrayItems.Any(x => x.ArrayItems.Count > bow.ShotsPerSeries)) throw new InvalidDataException("Die importierte Passen-/Pfeilzahl überschreitet das BW-Profil.");
      // The declared shot counts are optional. When present, each must be a non-negative integer
      // no larger than the profile's total shot count.
      foreach (string countName in new[] { "plannedShotCount", "recordedShotCount" })
        if (snapshot.Get(countName) != null && Revision(snapshot, countName, true) > bow.SeriesCount * bow.ShotsPerSeries) throw new InvalidDataException("Die importierte Passen-/Pfeilzahl überschreitet das BW-Profil.");
      if (mode == "shots") {
        // Shots mode requires every series to be complete with no gaps. With hit details, the
        // series count must also match the profile exactly. Without them, fewer series are
        // allowed.
        if ((bowDetailsV2 && values.ArrayItems.Count != bow.SeriesCount)
        || values.ArrayItems.Any(x => x.ArrayItems.Count != bow.ShotsPerSeries || x.ArrayItems.Any(v => v.Kind == SmxJsonKind.Null || (v.Kind == SmxJsonKind.String && v.Text == ""))))
          throw new InvalidDataException("BM-Einzeldaten müssen das vollständige Profil enthalten; Eingabelücken zuerst in BM klären.");
        // With hit details, tokens keep their text, including "X" and "M". Otherwise each value is
        // rewritten as an integer string such as "9".
        BW0300ResultDetails details = new BW0300ResultDetails { DetailsEntered = true,
          ArrowTokens = values.ArrayItems.SelectMany(x => x.ArrayItems).Select(v => bowDetailsV2 ? v.AsString() : v.AsDecimal().ToString("0", CultureInfo.InvariantCulture)).ToList(),
          InnerHits = snapshot.Get("innerHits") == null ? 0 : Revision(snapshot, "innerHits", true), Mouchen = snapshot.Get("mouchen") == null ? 0 : Revision(snapshot, "mouchen", true) };
        // With hit details, the series rebuilt from the tokens are validated together with the
        // details. Without them, SeriesFromTokens runs only so that any exception it throws
        // rejects the snapshot.
        if (bowDetailsV2) BW0300Scoring.Validate(bow, new ParticipantResult { SeriesValues = BW0300Scoring.SeriesFromTokens(bow, details), BowDetails = details });
        else BW0300Scoring.SeriesFromTokens(bow, details);
      }
      // A "meisterschaft" result needs non-blank event name, organizer, location and championship
      // level.
      if (type == "meisterschaft" && new[] { "eventName", "eventOrganizer", "eventLocation", "championshipLevel" }.Any(x => string.IsNullOrWhiteSpace(Text(snapshot, x)))) throw new InvalidDataException("Veranstaltung, Veranstalter, Ort und Turnierart sind Pflicht.");
      // Placement and participant count are optional. The 0 returned for a missing value skips the
      // comparison. For example, placement 5 with 3 participants throws.
      int placement = OptionalPositiveInteger(snapshot.Get("placement")), entrants = OptionalPositiveInteger(snapshot.Get("participantCount"));
      if (placement > 0 && entrants > 0 && placement > entrants) throw new InvalidDataException("Die Platzierung übersteigt die Teilnehmerzahl.");
      // Only the two listed status values are valid. Preview further requires the value to agree
      // with the record's RecordStatus.
      if (Text(snapshot, "recordStatus") != "aktiv" && Text(snapshot, "recordStatus") != "zurueckgezogen") throw new InvalidDataException("Ungültiger Ergebnisstatus.");
    }
    /// <summary>
    /// Guards SnapshotTotals, so concurrent validations cannot build or read the cache while it is
    /// being filled.
    /// </summary>
    private static readonly object SnapshotTotalsLock = new object();
    /// <summary>
    /// Caches, per discipline code, the set of every total reachable in a full round. Each set is
    /// built on the first request for that code.
    /// </summary>
    private static readonly Dictionary<string, HashSet<int>> SnapshotTotals = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
    /// <summary>
    /// Builds the reachable set step by step: start from {0} and, for each shot position, add every
    /// allowed value to every total so far. For example, with allowed values {0,5,8,10,11} and two
    /// shots, the first step gives {0,5,8,10,11} and the second adds sums such as 16, 21 and 22. A
    /// total of 1 is never reachable.
    /// </summary>
    private static bool IsReachableSnapshotTotal(CompetitionRecord bow, int total) {
      lock (SnapshotTotalsLock) {
        HashSet<int> totals;
        if (!SnapshotTotals.TryGetValue(bow.DisciplineCode, out totals)) {
          totals = new HashSet<int> { 0 };
          // Runs once per shot in the round, up to 60 × 100 positions. Each set holds at most
          // positions × MaxPerShot + 1 totals.
          for (int i = 0; i < bow.SeriesCount * bow.ShotsPerSeries; i++) {
            int[] values = Enumerable.Range(0, (int)bow.MaxPerShot + 1).ToArray();
            // The allowed values depend on the rule key or discipline code. For code "5.43", only
            // shot positions from index 60 onward use the reduced set. All other cases allow every
            // integer from 0 to MaxPerShot.
            if (bow.BowRuleKey == "DSB_3D_2027") values = new[] { 0, 5, 8, 10, 11 }; else if (bow.DisciplineCode == "6.15") values = new[] { 0, 5, 6, 7, 8, 9, 10 };
            else if (bow.DisciplineCode == "6.20" || bow.DisciplineCode == "6.25" || bow.DisciplineCode == "5.41" || (bow.DisciplineCode == "5.43" && i >= 60)) values = new[] { 0, 6, 7, 8, 9, 10 };
            HashSet<int> next = new HashSet<int>();
            foreach (int current in totals) foreach (int value in values) next.Add(current + value);
            totals = next;
          }
          // The cache key is the discipline code alone. Later calls for the same code reuse this
          // set, whatever round size their profile has.
          SnapshotTotals.Add(bow.DisciplineCode, totals);
        }
        return totals.Contains(total);
      }
    }
    /// <summary>
    /// Returns 0 when a value is absent, JSON null or "". Otherwise the value must be a JSON number
    /// of digits only, from 1 to 1000000, or the method throws.
    /// </summary>
    private static int OptionalPositiveInteger(SmxJsonNode value) {
      int number;
      if (value == null || value.Kind == SmxJsonKind.Null || (value.Kind == SmxJsonKind.String && value.Text == "")) return 0;
      if (value.Kind != SmxJsonKind.Number || !int.TryParse(value.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1 || number > 1000000)
        throw new InvalidDataException("Platzierung/Teilnehmerzahl müssen positive ganze Zahlen sein.");
      return number;
    }
    /// <summary>
    /// Validates a whole package and returns one preview entry per record, in package order. Each
    /// entry holds the incoming record, the matched local record, a status text, an Apply flag and,
    /// for conflicts, a reason. Any invalid record throws and rejects the whole package, so no
    /// partial result is returned.
    /// </summary>
    internal static List<W1101ExchangePreview> Preview(SmxJsonNode package, IEnumerable<MobileSessionRecord> local) {
      ValidateIncomingEnvelope(package);
      bool extended = IsExtended(package);
      if (Text(package, "Extension") != "" && !extended) throw new InvalidDataException("Die SMX-Erweiterung wird nicht unterstützt.");
      if (extended && Text(package, "Direction") != "BM-TO-BW") throw new InvalidDataException("Falsche Übertragungsrichtung.");
      // The sender Id is the shooter every record and origin must match.
      string shooter = Text(package.Get("Sender"), "Id"); RequireId(shooter);
      if (extended) {
        // The package checksum must be a SHA-256 hex hash over the package's compact JSON text. It
        // is compared without regard to case.
        RequireId(Text(package, "ExportId")); RequireHash(Text(package, "Checksum"));
        if (Text(package, "ChecksumAlgorithm") != "SHA-256" || !string.Equals(Hash(package.ToCompactJson(true)), Text(package, "Checksum"), StringComparison.OrdinalIgnoreCase))
          throw new InvalidDataException("Die SHA-256-Prüfsumme des erweiterten SMX-Pakets stimmt nicht.");
      }
      // Null local entries are dropped before matching.
      List<MobileSessionRecord> allLocal = local.Where(x => x != null).ToList();
      // Record ids are unique without regard to case, matching the local lookup below. Origin keys
      // use ordinal comparison.
      HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      HashSet<string> origins = new HashSet<string>(StringComparer.Ordinal);
      List<W1101ExchangePreview> result = new List<W1101ExchangePreview>();
      foreach (SmxJsonNode record in package.Get("Records").ArrayItems) {
        if (record.Kind != SmxJsonKind.Object) throw new InvalidDataException("Ungültiger Datensatz.");
        string id = Text(record, "Id"); RequireId(id); if (!ids.Add(id)) throw new InvalidDataException("Doppelte Datensatzkennung im Paket.");
        // Revision must be a positive integer.
        int incomingRevision = Revision(record, "Revision", false);
        // Matches a local record by Id without regard to case. SingleOrDefault throws if more than
        // one local record has that Id.
        MobileSessionRecord existing = allLocal.SingleOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        // Every entry starts as a new record to be applied. The checks below may downgrade it.
        W1101ExchangePreview item = new W1101ExchangePreview { Incoming = record, Existing = existing, Apply = true, Status = "neu" };
        if (extended) {
          SmxJsonNode origin = record.Get("Origin"), snapshot = record.Get("SessionSnapshot");
          if (Text(record, "ShooterId") != shooter || Text(origin, "ShooterId") != shooter || (Text(origin, "System") != "BM" && Text(origin, "System") != "BW")) throw new InvalidDataException("Das Paket enthält Ergebnisse eines anderen Schützen oder einen unbekannten Ursprung.");
          // The origin key is System:RecordId. For example, "BM:42" may appear only once per
          // package.
          RequireId(Text(origin, "RecordId")); string originKey = Text(origin, "System") + ":" + Text(origin, "RecordId"); if (!origins.Add(originKey)) throw new InvalidDataException("Doppelter Ursprungsdatensatz im Paket.");
          List<MobileSessionRecord> byOrigin = allLocal.Where(x => x.OriginSystem == Text(origin, "System") && x.OriginRecordId == Text(origin, "RecordId") && x.OriginShooterId == shooter).ToList();
          // A local record found by origin must be the same object as the one found by Id. Two
          // local records with the same origin also throw.
          if (byOrigin.Count > 1 || (existing != null && byOrigin.Count == 1 && existing != byOrigin[0])) throw new InvalidDataException("Datensatz- und Ursprungskennung widersprechen sich.");
          // When no local record has the Id, the record found by origin is used instead.
          existing = existing ?? byOrigin.FirstOrDefault(); item.Existing = existing;
          // A local record already bound to an exchange shooter must keep the same shooter and the
          // same origin.
          if (existing != null && !string.IsNullOrEmpty(existing.ExchangeShooterId) && (existing.ExchangeShooterId != shooter || existing.OriginSystem != Text(origin, "System") || existing.OriginRecordId != Text(origin, "RecordId")))
            throw new InvalidDataException("Ein vorhandener Datensatz gehört zu einem anderen Ursprung.");
          // The older extension marker may not carry hit details.
          if (Text(package, "Extension") == LegacyExtension && snapshot.Get("bowDetailsVersion") != null) throw new InvalidDataException("Trefferdetails benötigen den BM-BW-Vertrag /2.");
          ValidateSnapshot(snapshot);
          SmxJsonNode rule = snapshot.Get("ruleSnapshot");
          foreach (string[] assertion in new[] { new[] { "WeaponType", Text(rule, "weaponType") }, new[] { "Federation", "DSB" }, new[] { "DisciplineCode", Text(rule, "code") } })
            if (Text(record, assertion[0]) != "" && Text(record, assertion[0]) != assertion[1]) throw new InvalidDataException("Die Datensatzfelder widersprechen dem geprüften Bogen-/Armbrust-Regelsnapshot.");
          // The content checksum is recomputed from the canonical snapshot text and compared
          // ordinally with the lowercased declared value.
          string checksum = RequireHash(Text(record, "ContentChecksum")); if (Hash(Canonical(snapshot)) != checksum) throw new InvalidDataException("Die Inhaltsprüfsumme eines Ergebnisses stimmt nicht.");
          int baseRevision = Revision(record, "BaseRevision", true); string baseChecksum = Text(record, "BaseChecksum");
          // BaseRevision 0 means the record has no base, and the base checksum must then be empty.
          // Otherwise the base checksum must be a valid hash; RequireHash is called here only for
          // its check. The base may not be newer than the incoming revision.
          if (baseRevision > incomingRevision || (baseRevision == 0 ? baseChecksum != "" : RequireHash(baseChecksum) == "")) throw new InvalidDataException("Ungültiger Ausgangsstand.");
          // A record whose revision equals its base revision must have unchanged content. For
          // example, revision 3 on base 3 with a different checksum throws.
          if (incomingRevision == baseRevision && !string.Equals(baseChecksum, checksum, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Inhalt wurde ohne neue Revision geändert.");
          RequireTime(Text(record, "CreatedAt")); RequireTime(Text(record, "ModifiedAt")); bool withdrawn = IsWithdrawn(Text(record, "RecordStatus"));
          // The record-level status must match the snapshot's recordStatus. A withdrawn record
          // also needs a valid WithdrawnAt.
          if (Text(snapshot, "recordStatus") != (withdrawn ? "zurueckgezogen" : "aktiv")) throw new InvalidDataException("Rücknahmestatus und Inhalt widersprechen sich.");
          if (withdrawn) RequireTime(Text(record, "WithdrawnAt"));
          if (existing != null) {
            // Equal content needs no update. A change is accepted in two cases: the local record
            // is unedited since the last import and the incoming revision is newer, or the local
            // record is still at the incoming record's base state. Anything else is a conflict and
            // is not applied.
            if (existing.ContentChecksum == checksum) { item.Status = "unverändert"; item.Apply = false; }
            else if (!string.IsNullOrEmpty(existing.SessionSnapshotJson) && existing.ImportedRevision == existing.Revision && existing.ContentChecksum == existing.ImportedContentChecksum && incomingRevision > existing.ImportedRevision) item.Status = withdrawn ? "zurückgezogen/gelöscht" : "geändert";
            else if (existing.ContentChecksum == baseChecksum && existing.Revision == baseRevision) item.Status = withdrawn ? "zurückgezogen/gelöscht" : "geändert";
            else { item.Status = "Konflikt"; item.Conflict = true; item.Apply = false; item.Reason = "BM und BW besitzen unterschiedliche Ausgangsstände oder parallele Änderungen."; }
          } else if (withdrawn) item.Status = "zurückgezogen/gelöscht";
          // This checksum covers the full canonical rule snapshot, including disciplineId.
          item.RuleChecksum = Hash(Canonical(snapshot.Get("ruleSnapshot")));
          // A local discipline mapping is carried over only when its confirmed rule checksum
          // matches. Otherwise LocalDisciplineKey stays unset, and CreateReturn refuses the record
          // until a mapping is set.
          if (existing != null && existing.ConfirmedRuleChecksum == item.RuleChecksum) item.LocalDisciplineKey = existing.LocalDisciplineKey;
        } else if (existing != null) {
          if (!string.IsNullOrEmpty(existing.SessionSnapshotJson)) { item.Status = "Konflikt"; item.Conflict = true; item.Apply = false; item.Reason = "Eine alte SMX-Datei darf einen erweiterten Datensatz nicht still überschreiben."; }
          else if (existing.Revision >= incomingRevision) { item.Status = "unverändert/älter"; item.Apply = false; }
          else item.Status = IsWithdrawn(Text(record, "RecordStatus")) ? "zurückgezogen/gelöscht" : "geändert";
        }
        // A local record already bound to a different exchange shooter always rejects the package.
        if (existing != null && !string.IsNullOrEmpty(existing.ExchangeShooterId) && existing.ExchangeShooterId != shooter) throw new InvalidDataException("Eine Datensatzkennung wurde bereits für einen anderen Schützen verwendet.");
        result.Add(item);
      }
      return result;
    }
    /// <summary>
    /// Stores exchange provenance on a local record for one incoming record. Only extended packages
    /// go on to store the snapshot, origin and checksums and then derive the display fields. The
    /// imported revision and checksum also become the new base, which is what Preview later
    /// compares against.
    /// </summary>
    internal static void Capture(MobileSessionRecord target, SmxJsonNode record, SmxJsonNode package) {
      target.ExchangeShooterId = Text(package.Get("Sender"), "Id"); target.SmxExportId = Text(package, "ExportId"); target.SmxPackageChecksum = Text(package, "Checksum");
      if (!IsExtended(package)) return;
      SmxJsonNode snapshot = record.Get("SessionSnapshot"), origin = record.Get("Origin");
      // Extension is stored whichever accepted marker the package carried. CreateReturn requires
      // this exact value.
      target.ExchangeExtension = Extension; target.SessionSnapshotJson = snapshot.ToCompactJson(false);
      target.OriginSystem = Text(origin, "System"); target.OriginRecordId = Text(origin, "RecordId"); target.OriginShooterId = Text(origin, "ShooterId");
      // The checksum is stored lowercased, so the later comparisons with lowercase Hash output are
      // ordinal.
      target.ContentChecksum = Text(record, "ContentChecksum").ToLowerInvariant(); target.ImportedContentChecksum = target.ContentChecksum; target.ImportedRevision = Revision(record, "Revision", false);
      target.BaseRevision = target.ImportedRevision; target.BaseChecksum = target.ContentChecksum; ApplySnapshot(target, snapshot);
    }
    /// <summary>
    /// Validates the snapshot again and recomputes every derived field of the local record from it.
    /// Earlier shot series are replaced, not merged.
    /// </summary>
    internal static void ApplySnapshot(MobileSessionRecord target, SmxJsonNode snapshot) {
      ValidateSnapshot(snapshot); CompetitionRecord bow = BowCompetitionForSnapshot(snapshot);
      target.Federation = bow.Federation; target.WeaponType = bow.WeaponType; target.DisciplineCode = bow.DisciplineCode; target.RuleVersion = bow.BowRuleVersion;
      target.DisciplineName = Text(snapshot.Get("ruleSnapshot"), "name"); target.Distance = bow.Distance; target.Caliber = "";
      // The maximum is SeriesCount × ShotsPerSeries × MaxPerShot. For example, 2 × 3 × 10 = 60.
      target.MaxScore = bow.SeriesCount * bow.ShotsPerSeries * bow.MaxPerShot;
      target.Type = Text(snapshot, "type"); target.Date = Text(snapshot, "date"); target.StartTime = Text(snapshot, "startTime"); target.EndTime = Text(snapshot, "endTime");
      target.EventName = Text(snapshot, "eventName"); target.EventOrganizer = Text(snapshot, "eventOrganizer"); target.EventLocation = Text(snapshot, "eventLocation");
      target.ChampionshipLevel = Text(snapshot, "championshipLevel"); target.Placement = Text(snapshot, "placement"); target.ParticipantCount = Text(snapshot, "participantCount");
      // A snapshot without disciplineRevision is treated as revision 1.
      target.InputMode = Text(snapshot, "inputMode"); target.DisciplineId = Text(snapshot, "disciplineId"); target.DisciplineRevision = snapshot.Get("disciplineRevision") == null ? 1 : snapshot.Get("disciplineRevision").AsInt();
      target.Note = Text(snapshot, "note"); target.RecordStatus = Text(snapshot, "recordStatus"); target.ShotSeries = new List<MobileShotSeries>();
      // "X" counts as 10 and "M" as 0. For example, [[10,"X",9],[8,"M",7]] becomes series of 29
      // and 15, with a total of 44.
      int seriesNumber = 1; foreach (SmxJsonNode series in snapshot.Get("shotValues").ArrayItems) target.ShotSeries.Add(new MobileShotSeries { Number = seriesNumber++, Values = series.ArrayItems.Select(x => x.AsString() == "X" ? 10m : x.AsString() == "M" ? 0m : x.AsDecimal()).ToList() });
      SmxJsonNode totalNode = snapshot.Get("totalScore"); decimal total;
      // In total mode, the stored totalScore is used. Otherwise, or if it does not parse, the
      // total is the sum of all shot values.
      target.Total = target.InputMode == "total" && totalNode != null && decimal.TryParse(totalNode.AsString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out total) ? total
        : target.ShotSeries.SelectMany(x => x.Values).Sum();
      // In shots mode, the shot count is the number of values. In total mode it comes from
      // recordedShotCount, or 0 when that is absent.
      target.ShotCount = target.InputMode == "shots" ? target.ShotSeries.Sum(x => x.Values.Count) : (snapshot.Get("recordedShotCount") == null ? 0 : Revision(snapshot, "recordedShotCount", true));
      // Both ratios fall back to 0 when the divisor is zero. With the example above, Total 44 over
      // MaxScore 60 and 6 shots gives 44 × 100 / 60 percent and 44 / 6 per shot.
      target.Percent = target.MaxScore > 0 ? target.Total * 100 / target.MaxScore : 0; target.AveragePerShot = target.ShotCount > 0 ? target.Total / target.ShotCount : 0;
      // Best and worst are the highest and lowest series sums, or 0 when there are no series.
      target.BestSeries = target.ShotSeries.Count == 0 ? 0 : target.ShotSeries.Max(x => x.Values.Sum()); target.WorstSeries = target.ShotSeries.Count == 0 ? 0 : target.ShotSeries.Min(x => x.Values.Sum());
    }
    /// <summary>
    /// Builds the return package from records the user selected. All records must belong to one
    /// shooter, carry the current extension and a confirmed discipline mapping, and have unique ids
    /// and origins. Every snapshot is revalidated and rehashed, and the package checksum is added
    /// last.
    /// </summary>
    internal static SmxJsonNode CreateReturn(IEnumerable<MobileSessionRecord> selected, string exportId, DateTime now) {
      List<MobileSessionRecord> selectedList = selected.ToList();
      if (selectedList.Count == 0 || selectedList.Count > 50000 || selectedList.Any(x => x == null)) throw new InvalidDataException("Bitte ausdrücklich Datensätze auswählen.");
      // The first record's shooter sets the shooter the whole selection must match.
      string shooter = selectedList[0].ExchangeShooterId; RequireId(shooter); RequireId(exportId);
      if (selectedList.Any(x => x.ExchangeShooterId != shooter || x.OriginShooterId != shooter || x.ExchangeExtension != Extension || string.IsNullOrWhiteSpace(x.LocalDisciplineKey))) throw new InvalidDataException("Das Rückpaket darf ausschließlich zugeordnete erweiterte Datensätze eines einzigen Schützen enthalten.");
      if (selectedList.Any(x => x.OriginSystem != "BM" && x.OriginSystem != "BW")) throw new InvalidDataException("Ein BW-BM-Rückpaket enthält einen fremden Produktursprung.");
      if (selectedList.Select(x => x.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != selectedList.Count
      || selectedList.Select(x => x.OriginSystem + ":" + x.OriginRecordId).Distinct(StringComparer.Ordinal).Count() != selectedList.Count) throw new InvalidDataException("Doppelte Ergebnis- oder Ursprungskennung.");
      SmxJsonNode root = Object(); Set(root, "Format", String(WireFormat)); Set(root, "FormatVersion", String("1.0")); Set(root, "SchemaVersion", Number(9));
      // Timestamps are written in UTC with milliseconds and a trailing 'Z'.
      Set(root, "Extension", String(Extension)); Set(root, "Direction", String("BW-TO-BM")); Set(root, "SourceSystem", String("BW")); Set(root, "CreatedAt", String(now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))); Set(root, "ExportId", String(exportId));
      SmxJsonNode recipient = Object(); Set(recipient, "Id", String(shooter)); Set(root, "Recipient", recipient);
      SmxJsonNode filter = Object(); Set(filter, "Scope", String("selected-records")); Set(root, "Filter", filter);
      SmxJsonNode records = new SmxJsonNode { Kind = SmxJsonKind.Array };
      foreach (MobileSessionRecord item in selectedList) {
        // The snapshot is rewritten from its canonical text, so the exported snapshot has sorted
        // keys and normalized numbers and hashes to the same value as the one compared here.
        SmxJsonNode snapshot = SmxJsonParser.Parse(item.SessionSnapshotJson); ValidateSnapshot(snapshot); snapshot = SmxJsonParser.Parse(Canonical(snapshot)); string checksum = Hash(Canonical(snapshot));
        // The stored checksum must still match the content. The revision may not be behind its
        // base, and content at the base revision must equal the base checksum. The rule snapshot's
        // hash must equal the checksum confirmed for the local mapping.
        if (checksum != item.ContentChecksum || item.Revision < item.BaseRevision || (item.Revision == item.BaseRevision && checksum != item.BaseChecksum) || Hash(Canonical(snapshot.Get("ruleSnapshot"))) != item.ConfirmedRuleChecksum)
          throw new InvalidDataException("Inhalt, Revision oder bestätigte Disziplinzuordnung stimmen nicht.");
        SmxJsonNode exportRecord = Object(); Set(exportRecord, "Id", String(item.Id)); Set(exportRecord, "TrainingId", String(item.Id)); Set(exportRecord, "ShooterId", String(shooter)); Set(exportRecord, "Revision", Number(item.Revision));
        // A record still at its base revision is marked "unveraendert", a later revision is marked
        // "geaendert", and a withdrawn record is marked "zurueckgezogen" with a required
        // WithdrawnAt.
        bool withdrawn = IsWithdrawn(item.RecordStatus); Set(exportRecord, "RecordStatus", String(withdrawn ? "zurueckgezogen" : (item.Revision == item.BaseRevision ? "unveraendert" : "geaendert")));
        Set(exportRecord, "CreatedAt", String(item.CreatedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))); Set(exportRecord, "ModifiedAt", String(item.ModifiedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)));
        if (withdrawn) { RequireTime(item.WithdrawnAt); Set(exportRecord, "WithdrawnAt", String(item.WithdrawnAt)); } Set(exportRecord, "SourceSystem", String("BW"));
        SmxJsonNode origin = Object(); Set(origin, "System", String(item.OriginSystem)); Set(origin, "RecordId", String(item.OriginRecordId)); Set(origin, "ShooterId", String(shooter)); Set(exportRecord, "Origin", origin);
        Set(exportRecord, "BaseRevision", Number(item.BaseRevision)); Set(exportRecord, "BaseChecksum", String(item.BaseChecksum)); Set(exportRecord, "ContentChecksum", String(checksum)); Set(exportRecord, "SessionSnapshot", snapshot);
        records.ArrayItems.Add(exportRecord);
      }
      // RecordCount equals the number of selected records, which is also the number of exported
      // records.
      Set(root, "Records", records); SmxJsonNode summary = Object(); Set(summary, "RecordCount", Number(selectedList.Count)); Set(root, "Summary", summary); Set(root, "ChecksumAlgorithm", String("SHA-256"));
      // The package hash is taken after every other property is set. Any property added after this
      // line would not be covered by the checksum.
      Set(root, "Checksum", String(Hash(root.ToCompactJson(true)))); return root;
    }
  }
}
