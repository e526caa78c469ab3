/*
 * Loads and validates discipline profiles from XML files in a KATALOGE folder beside the
 * executable, then builds the main window, checks the license state and prepares the first
 * display. Every catalog file is merged into a cloned copy of the current disciplines. Only when
 * all files pass does that copy replace the live dictionary, so any exception rejects the whole
 * batch and leaves the built-in profiles untouched. The failure text is kept in catalogLoadFailure
 * and shown once by ShowCatalogLoadFailureIfAny. InitializeForm wires the layout and event
 * handlers, and PrepareForFirstDisplay runs the one-time layout and theming pass before the Shown
 * handler turns on dirty tracking.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Media;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Web.Script.Serialization;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        private void LoadExternalDisciplineCatalogs()
        {
            string catalogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KATALOGE");
            // A missing folder is not an error: the current disciplines stay as they are and no
            // failure is recorded.
            if (!Directory.Exists(catalogDirectory)) return;
            try
            {
                // Every change goes into this working copy. Each existing profile is cloned, so a
                // batch rejected part-way never alters objects still held in disciplines.
                var merged = new Dictionary<string, DisciplineProfile>(StringComparer.OrdinalIgnoreCase);
                foreach (var existing in disciplines) merged[existing.Key] = CloneDisciplineProfile(existing.Value);
                // Holds only the keys seen in this batch, not the keys of embedded profiles. It is
                // used to reject a second entry for the same key unless that entry sets
                // ReplaceExisting=true.
                var imported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Files whose names start with the Verbaende-Disziplinen- prefix are processed
                // first, then the rest in case-insensitive name order. This order decides which
                // entry counts as the earlier one when keys repeat across files.
                var files = Directory.GetFiles(catalogDirectory, "*.xml")
                    .OrderBy(file => Path.GetFileName(file).StartsWith("Verbaende-Disziplinen-", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(file => Path.GetFileName(file), StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                foreach (string file in files)
                {
                    // Prohibiting DTDs and removing the resolver makes a file that contains a DTD
                    // throw while loading, which rejects the whole batch.
                    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    XDocument document;
                    using (var reader = XmlReader.Create(file, settings)) document = XDocument.Load(reader, LoadOptions.SetLineInfo);
                    XElement root = document.Root;
                    if (root == null || root.Name.LocalName != "DisciplineCatalog")
                        throw new InvalidDataException("Katalogwurzel fehlt in " + Path.GetFileName(file) + ".");
                    string stand = ((string)document.Root.Attribute("Stand") ?? "").Trim();
                    // Descendants matches Discipline elements at any depth under the root. The
                    // optional Records check and the metadata check both count against this same
                    // list.
                    var elements = document.Root.Descendants("Discipline").ToList();
                    string structuralRecords = ((string)document.Root.Attribute("Records") ?? "").Trim();
                    // Records is optional. When it is present it must be an invariant-culture
                    // integer equal to the number of Discipline elements, for example Records="12"
                    // with only 11 elements throws.
                    if (structuralRecords.Length > 0)
                    {
                        int structured;
                        if (!int.TryParse(structuralRecords, NumberStyles.Integer, CultureInfo.InvariantCulture, out structured) ||
                            structured != elements.Count)
                            throw new InvalidDataException("Records stimmt nicht mit den Katalogzeilen überein: " + Path.GetFileName(file) + ".");
                    }
                    ValidateCatalogMetadata(document.Root, elements, file);
                    foreach (XElement element in elements)
                    {
                        string fed = ((string)element.Attribute("Federation") ?? "").Trim();
                        string weaponKey = ((string)element.Attribute("WeaponType") ?? "").Trim();
                        string code = ((string)element.Attribute("Code") ?? "").Trim();
                        string name = ((string)element.Attribute("Name") ?? "").Trim();
                        // Federation, WeaponType, Code and Name are required because they form the
                        // merge key and the error messages. A blank value in any one of them
                        // rejects the batch.
                        if (string.IsNullOrWhiteSpace(fed) || string.IsNullOrWhiteSpace(weaponKey) || string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
                            throw new InvalidDataException("Pflichtfeld fehlt in " + Path.GetFileName(file) + ".");
                        bool replaceExisting = ParseOptionalBoolean(element, "ReplaceExisting", false);
                        int series = ParseOptionalPositiveInt(element, "SeriesCount");
                        int shots = ParseOptionalPositiveInt(element, "ShotsPerSeries");
                        decimal maximum = ParseOptionalPositiveDecimal(element, "MaxPerShot");
                        // Series count, shots per series and maximum per shot must appear all
                        // together or not at all. For example, SeriesCount=4 and ShotsPerSeries=10
                        // without MaxPerShot gives anyScoring true but completeScoring false, so
                        // the batch is rejected.
                        bool anyScoring = series > 0 || shots > 0 || maximum > 0m;
                        bool completeScoring = series > 0 && shots > 0 && maximum > 0m;
                        if (anyScoring != completeScoring) throw new InvalidDataException("Unvollständige Wertungstrias bei " + fed + " " + code + ".");
                        string importKey = BuildDisciplineKey(fed, weaponKey, code);
                        // A repeated key within the batch is allowed only when the later entry
                        // sets ReplaceExisting=true. In that case the later entry wins.
                        if (imported.Contains(importKey) && !replaceExisting)
                            throw new InvalidDataException("Doppelter Katalogschlüssel ohne ReplaceExisting=true: " + importKey + ".");
                        imported.Add(importKey);
                        DisciplineProfile existing;
                        // existing is null when the key is new. Because of the duplicate check, a
                        // non-null existing without ReplaceExisting can only come from the
                        // profiles that were present before the batch.
                        merged.TryGetValue(importKey, out existing);
                        var detailedProfile = new DisciplineProfile
                        {
                            Federation = fed,
                            WeaponType = weaponKey,
                            Code = code,
                            Name = name,
                            Distance = ((string)element.Attribute("Distance") ?? "").Trim(),
                            SeriesCount = series,
                            ShotsPerSeries = shots,
                            MaxPerShot = maximum,
                            TimeText = ElementValue(element, "Time"),
                            Position = ElementValue(element, "Position"),
                            Calibers = ElementValue(element, "Calibers"),
                            Targets = ElementValue(element, "Targets"),
                            Description = ElementValue(element, "Description"),
                            RuleStatus = ElementValue(element, "RuleStatus"),
                            SourceUrl = ElementValue(element, "Source"),
                            SourceStatus = ElementValue(element, "SourceStatus"),
                            CatalogStand = stand,
                            BowRuleKey = ((string)element.Attribute("BowRuleKey") ?? "").Trim(),
                            BowRuleVersion = ((string)element.Attribute("BowRuleVersion") ?? "").Trim(),
                            BowValidFrom = ((string)element.Attribute("BowValidFrom") ?? "").Trim(),
                            TotalShotsFired = ParseOptionalPositiveInt(element, "TotalShotsFired"),
                            CountedShots = ParseOptionalPositiveInt(element, "CountedShots"),
                            MaximumResult = ParseOptionalPositiveDecimal(element, "MaximumResult"),
                            ScoringMode = ((string)element.Attribute("ScoringMode") ?? "").Trim(),
                            Selectable = ParseOptionalBoolean(element, "Selectable", true),
                            DetailLevel = ParseDetailLevel((string)element.Attribute("DetailLevel"))
                        };
                        // Stages must be attached before the consistency check, because that check
                        // compares stage totals with SeriesCount and ShotsPerSeries.
                        detailedProfile.Stages = ParseStages(element, fed, code);
                        ValidateCatalogProfileConsistency(detailedProfile, fed, code);
                        // Runs only after the local consistency check passes. Any exception it
                        // throws also rejects the whole batch.
                        BW0300ValidateProfile(detailedProfile);
                        // Inventory imports are identity-only. They must not erase embedded, detailed profiles.
                        if (existing == null || replaceExisting) merged[importKey] = detailedProfile;
                        else
                        {
                            // In the identity-only branch, the embedded profile keeps all scoring
                            // and detail values. Only CatalogStand, SourceUrl and SourceStatus
                            // come from the imported entry, and an empty Stand attribute clears
                            // CatalogStand.
                            var merge = CloneDisciplineProfile(existing);
                            merge.CatalogStand = stand.Length == 0 ? "" : stand + " (Identitätsabgleich; Detailwerte aus eingebettetem Profil)";
                            merge.SourceUrl = detailedProfile.SourceUrl;
                            merge.SourceStatus = string.IsNullOrWhiteSpace(detailedProfile.SourceStatus) ? "Katalogreferenz; keine Detailüberschreibung" : detailedProfile.SourceStatus + "; nur Identitätsabgleich, keine Detailüberschreibung";
                            merged[importKey] = merge;
                        }
                    }
                }
                // This is reached only after every file has passed. The dictionary is updated in
                // place rather than reassigned, so other code holding the same dictionary sees the
                // merged result.
                disciplines.Clear();
                foreach (var item in merged) disciplines[item.Key] = item.Value;
            }
            catch (Exception ex)
            {
                catalogLoadFailure = "Externer Katalogbatch vollständig abgewiesen – " + ex.Message;
                try { File.AppendAllText(Path.Combine(dataDirectory, "Fehlerprotokoll.txt"), DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " – Katalogbatch abgewiesen: " + ex.Message + Environment.NewLine, Encoding.UTF8); }
                catch { }
            }
        }

        private void ShowCatalogLoadFailureIfAny()
        {
            // The flag is set before the message box opens, so the warning appears at most once
            // even if this method is called again while the box is showing.
            if (catalogLoadFailureShown || string.IsNullOrWhiteSpace(catalogLoadFailure)) return;
            catalogLoadFailureShown = true;
            W500Localization.ShowMessage("Mindestens eine Katalogdatei enthält einen Sicherheits- oder Konsistenzfehler.\r\n\r\n" + catalogLoadFailure + "\r\n\r\nDie eingebauten Profile bleiben verfügbar. Es wurde kein externes Profil aus diesem Batch übernommen.", "Katalogbatch abgewiesen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static void ValidateCatalogMetadata(XElement root, List<XElement> elements, string file)
        {
            XElement metadata = root.Element("Metadata");
            // The Metadata element is optional. Federations that it does not list are not counted.
            if (metadata == null) return;
            foreach (XElement federation in metadata.Elements("Federation"))
            {
                string name = ((string)federation.Attribute("Name") ?? "").Trim();
                int declaredCount;
                // Each listed federation needs a non-empty Name and an integer Records value. If
                // either is missing or invalid, the whole file is rejected.
                if (name.Length == 0 || !int.TryParse((string)federation.Attribute("Records"), NumberStyles.Integer, CultureInfo.InvariantCulture, out declaredCount))
                    throw new InvalidDataException("Ungültige Verbandsmetadaten in " + Path.GetFileName(file) + ".");
                // Counts Discipline elements whose trimmed Federation attribute matches
                // case-insensitively. For example, Name="X" Records="3" with only two matching
                // elements throws on the next line.
                int actualCount = elements.Count(element => string.Equals(((string)element.Attribute("Federation") ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
                if (declaredCount != actualCount) throw new InvalidDataException("Verbandssumme " + name + " stimmt nicht in " + Path.GetFileName(file) + ".");
            }
        }

        private static int ParseOptionalPositiveInt(XElement element, string attributeName)
        {
            string raw = ((string)element.Attribute(attributeName) ?? "").Trim();
            // An absent or blank attribute returns 0. Callers treat 0 as "not given", so an
            // explicit "0" or a negative value is rejected instead of being read as absent.
            if (raw.Length == 0) return 0;
            int parsed;
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) || parsed <= 0)
                throw new InvalidDataException("Ungültiger positiver Ganzzahlwert " + attributeName + ".");
            return parsed;
        }

        private static decimal ParseOptionalPositiveDecimal(XElement element, string attributeName)
        {
            // A comma is turned into a dot before invariant parsing, so "10,9" and "10.9" both
            // give 10.9. An absent value returns 0m, and zero or negative values throw.
            string raw = ((string)element.Attribute(attributeName) ?? "").Trim().Replace(',', '.');
            if (raw.Length == 0) return 0m;
            decimal parsed;
            if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) || parsed <= 0m)
                throw new InvalidDataException("Ungültiger positiver Dezimalwert " + attributeName + ".");
            return parsed;
        }

        private static bool ParseOptionalBoolean(XElement element, string attributeName, bool defaultValue)
        {
            string raw = ((string)element.Attribute(attributeName) ?? "").Trim();
            if (raw.Length == 0) return defaultValue;
            bool parsed;
            // bool.TryParse accepts only "true" or "false", case-insensitively and with
            // surrounding whitespace. Values such as "1" or "ja" therefore reject the batch.
            if (!bool.TryParse(raw, out parsed))
                throw new InvalidDataException("Ungültiger Wahrheitswert " + attributeName + ".");
            return parsed;
        }


        private static string ElementValue(XElement element, string name)
        {
            var child = element.Element(name);
            // Value joins the text of all descendant nodes, so nested markup inside the child is
            // flattened into one trimmed string. A missing child gives an empty string.
            return child != null ? (child.Value ?? "").Trim() : "";
        }

        private static DisciplineDetailLevel ParseDetailLevel(string raw)
        {
            string normalized = (raw ?? "").Trim();
            // A missing DetailLevel counts as IdentityOnly and maps to Unstructured. Several
            // spellings are accepted for each remaining level, and any other text throws instead
            // of falling back to a default.
            if (normalized.Length == 0 || normalized.Equals("IdentityOnly", StringComparison.OrdinalIgnoreCase))
                return DisciplineDetailLevel.Unstructured;
            if (normalized.Equals("NumericPresent", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("NumericScoring", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("NumericScoringManualTieReview", StringComparison.OrdinalIgnoreCase))
                return DisciplineDetailLevel.NumericScoring;
            if (normalized.Equals("FullyModeledOfficial", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("FullyModeled", StringComparison.OrdinalIgnoreCase))
                return DisciplineDetailLevel.FullyModeled;
            throw new InvalidDataException("Unbekannter DetailLevel: " + normalized + ".");
        }

        private static void ValidateCatalogProfileConsistency(DisciplineProfile profile, string federation, string code)
        {
            if (profile == null) throw new InvalidDataException("Leeres Katalogprofil bei " + federation + " " + code + ".");
            bool numeric = profile.HasNumericScoring;
            // These caps apply only when numeric scoring is present: at most 60 series, 100 shots
            // per series and 100 points per shot.
            if (numeric && (profile.SeriesCount > 60 || profile.ShotsPerSeries > 100 || profile.MaxPerShot > 100m))
                throw new InvalidDataException("Wertungsdaten überschreiten die zulässigen Eingabegrenzen bei " + federation + " " + code + ".");
            // The detail level and the presence of scoring data must agree in both directions.
            // IdentityOnly must carry no scoring triad, while the numeric and fully modeled levels
            // must carry a complete one.
            if (profile.DetailLevel == DisciplineDetailLevel.Unstructured && numeric)
                throw new InvalidDataException("IdentityOnly-Profil besitzt unerlaubte Wertungsdaten bei " + federation + " " + code + ".");
            if ((profile.DetailLevel == DisciplineDetailLevel.NumericScoring || profile.DetailLevel == DisciplineDetailLevel.FullyModeled) && !numeric)
                throw new InvalidDataException("Numerisches Profil besitzt keine vollständige Wertungstrias bei " + federation + " " + code + ".");
            if (profile.DetailLevel == DisciplineDetailLevel.FullyModeled && (profile.Stages == null || profile.Stages.Count == 0))
                throw new InvalidDataException("Voll modelliertes Profil besitzt keine Ablaufstufen bei " + federation + " " + code + ".");
            // When stages are present, their Series values must add up to SeriesCount and each
            // stage must use the profile's ShotsPerSeries. For example, SeriesCount=6 with
            // ShotsPerSeries=6 accepts stages of 3+3 at 6 shots, but rejects 3+2, or 3+3 where one
            // stage has 5 shots.
            if (profile.Stages != null && profile.Stages.Count > 0)
            {
                if (!numeric) throw new InvalidDataException("Ablaufstufen ohne vollständige Wertungstrias bei " + federation + " " + code + ".");
                if (profile.Stages.Any(stage => stage.Series > 60 || stage.ShotsPerSeries > 100))
                    throw new InvalidDataException("Ablaufstufe überschreitet die zulässigen Eingabegrenzen bei " + federation + " " + code + ".");
                if (profile.Stages.Sum(stage => (decimal)stage.Series) != profile.SeriesCount ||
                    profile.Stages.Any(stage => stage.ShotsPerSeries != profile.ShotsPerSeries))
                    throw new InvalidDataException("Ablaufstufen passen nicht zu Serien und Schusszahl bei " + federation + " " + code + ".");
            }
            // CountedShots needs a TotalShotsFired at least as large. Together with the checks
            // below, in a numeric profile both values, when given, must equal SeriesCount ×
            // ShotsPerSeries.
            if (profile.CountedShots > 0 && (profile.TotalShotsFired <= 0 || profile.CountedShots > profile.TotalShotsFired))
                throw new InvalidDataException("CountedShots passt nicht zu TotalShotsFired bei " + federation + " " + code + ".");
            if (numeric)
            {
                // Computed in decimal to match the decimal comparisons below. For example, 6
                // series × 6 shots gives 36 expected shots, and with MaxPerShot 10 a given
                // MaximumResult must be exactly 360.
                decimal expectedShots = (decimal)profile.SeriesCount * profile.ShotsPerSeries;
                decimal expectedMaximum = expectedShots * profile.MaxPerShot;
                if (profile.TotalShotsFired > 0 && (decimal)profile.TotalShotsFired != expectedShots)
                    throw new InvalidDataException("TotalShotsFired passt nicht zur Wertungstrias bei " + federation + " " + code + ".");
                if (profile.CountedShots > 0 && (decimal)profile.CountedShots != expectedShots)
                    throw new InvalidDataException("CountedShots passt nicht zur Wertungstrias bei " + federation + " " + code + ".");
                if (profile.MaximumResult > 0m && profile.MaximumResult != expectedMaximum)
                    throw new InvalidDataException("MaximumResult passt nicht zur Wertungstrias bei " + federation + " " + code + ".");
            }
        }

        private static List<DisciplineStage> ParseStages(XElement element, string federation, string code)
        {
            var result = new List<DisciplineStage>();
            var stages = element.Element("Stages");
            // Returns an empty list, never null, when there is no Stages element. Callers
            // therefore see Count == 0 as "no stages".
            if (stages == null) return result;
            foreach (XElement stage in stages.Elements("Stage"))
            {
                int series = ParseOptionalPositiveInt(stage, "Series");
                int shots = ParseOptionalPositiveInt(stage, "ShotsPerSeries");
                // Series and ShotsPerSeries are required on every Stage. A missing attribute
                // parses to 0 and is rejected here, while Title, Distance and Time may be empty.
                if (series <= 0 || shots <= 0)
                    throw new InvalidDataException("Ungültige Ablaufstufe bei " + federation + " " + code + ".");
                result.Add(new DisciplineStage
                {
                    Title = ((string)stage.Attribute("Title") ?? "").Trim(),
                    Distance = ((string)stage.Attribute("Distance") ?? "").Trim(),
                    Series = series,
                    ShotsPerSeries = shots,
                    Time = ((string)stage.Attribute("Time") ?? "").Trim()
                });
            }
            return result;
        }

        private static DisciplineProfile CloneDisciplineProfile(DisciplineProfile source)
        {
            // A null source gives null, so callers that clone arbitrary dictionary values must
            // handle a null result.
            if (source == null) return null;
            var copy = new DisciplineProfile
            {
                Federation = source.Federation,
                WeaponType = source.WeaponType,
                Code = source.Code,
                Name = source.Name,
                Distance = source.Distance,
                SeriesCount = source.SeriesCount,
                ShotsPerSeries = source.ShotsPerSeries,
                MaxPerShot = source.MaxPerShot,
                Position = source.Position,
                Calibers = source.Calibers,
                TimeText = source.TimeText,
                Targets = source.Targets,
                Description = source.Description,
                RuleStatus = source.RuleStatus,
                DetailLevel = source.DetailLevel,
                SourceUrl = source.SourceUrl,
                SourceStatus = source.SourceStatus,
                CatalogStand = source.CatalogStand,
                BowRuleKey = source.BowRuleKey,
                BowRuleVersion = source.BowRuleVersion,
                BowValidFrom = source.BowValidFrom,
                TotalShotsFired = source.TotalShotsFired,
                CountedShots = source.CountedShots,
                MaximumResult = source.MaximumResult,
                ScoringMode = source.ScoringMode,
                Selectable = source.Selectable
            };
            // Stages are copied into new DisciplineStage objects, so edits to the clone's stages
            // do not reach the source. When the source has no stage list, Stages is left at
            // whatever the new instance starts with.
            if (source.Stages != null) copy.Stages = source.Stages.Select(stage => new DisciplineStage { Title = stage.Title, Distance = stage.Distance, Series = stage.Series, ShotsPerSeries = stage.ShotsPerSeries, Time = stage.Time }).ToList();
            return copy;
        }

        private void EvaluateLicense()
        {
            // Each call replaces licenseState with a fresh object copied from the evaluation
            // result. The read-only mode follows the expiry flag directly.
            W1703LicenseStatus status = W1703LicenseManager.Evaluate(licenseFile);
            licenseState = new DemoLicenseState();
            licenseState.FirstStartUtc = status.FirstStartUtc;
            licenseState.LastRunUtc = status.LastRunUtc;
            licenseState.ExpiresUtc = status.ExpiresUtc;
            licenseState.ClockRollbackDetected = status.ClockRollbackDetected;
            licenseState.IsExpired = status.IsExpired;
            licenseState.DaysRemaining = status.DaysRemaining;
            w1703FullVersion = status.FullVersion;
            readOnlyMode = status.IsExpired;
        }

        private void InitializeForm()
        {
            Text = W500Localization.ProgramText("Bogensport-Manager Wettkampf - ") + VersionText;
            Icon = SystemIcons.Application;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(900, 700);
            // KeyPreview lets the form see Escape before the focused control does, so the handler
            // below can close the profile overlay from anywhere in the window and stop the key
            // from reaching that control.
            AutoScaleMode = AutoScaleMode.Dpi; KeyPreview = true;
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape && pnlProfileDetailOverlay != null && pnlProfileDetailOverlay.Visible)
                {
                    CloseProfileInfo();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
            DoubleBuffered = true; SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); UpdateStyles();
            Font = new Font("Segoe UI", 9.0f, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.FromArgb(226, 232, 240);
            fieldToolTip.AutoPopDelay = 12000; fieldToolTip.InitialDelay = 350; fieldToolTip.ReshowDelay = 100; fieldToolTip.ShowAlways = true;

            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 4; root.ColumnCount = 1;
            root.BackColor = BackColor;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 152));
            // The banner row collapses to zero height when there is no time limit, which leaves
            // only the header, content and status rows visible.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, HasTimeLimit ? 34 : 0));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            Controls.Add(root);

            root.Controls.Add(BuildHeader(), 0, 0);

            lblDemoBanner = new Label();
            lblDemoBanner.Dock = DockStyle.Fill;
            lblDemoBanner.TextAlign = ContentAlignment.MiddleCenter;
            lblDemoBanner.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblDemoBanner.Padding = new Padding(10, 4, 10, 4);
            lblDemoBanner.AutoEllipsis = false;
            lblDemoBanner.BackColor = Color.FromArgb(254, 226, 226);
            lblDemoBanner.ForeColor = Color.FromArgb(127, 29, 29);
            lblDemoBanner.Visible = false;
            root.Controls.Add(lblDemoBanner, 0, 1);

            mainLayout = new TableLayoutPanel();
            mainLayout.Dock = DockStyle.Fill;
            mainLayout.AutoScroll = true;
            mainLayout.Padding = new Padding(10, 2, 10, 6);
            mainLayout.BackColor = BackColor;
            root.Controls.Add(mainLayout, 0, 2);

            competitionGroupControl = BuildCompetitionGroup();
            disciplineGroupControl = BuildDisciplineGroup();
            entryGroupControl = BuildEntryGroup();
            participantGroupControl = BuildParticipantGridGroup();
            rankingGroupControl = BuildRankingGroup();

            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            lblStatus.Padding = new Padding(10, 0, 10, 0);
            lblStatus.BackColor = Color.FromArgb(8, 10, 14);
            lblStatus.ForeColor = Color.White;
            lblStatus.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            lblStatus.Text = W500Localization.ProgramText(CopyrightText);
            root.Controls.Add(lblStatus, 0, 3);

            printDocument = new PrintDocument();
            printDocument.DocumentName = "Ergebnisliste Bogensport-Manager";
            // Resets the row cursor and page counter at the start of each print run, so a second
            // print or preview starts again from the first row and page 1.
            printDocument.BeginPrint += delegate(object s, PrintEventArgs a) { printRowIndex = 0; printPageNumber = 1; };
            printDocument.PrintPage += new PrintPageEventHandler(PrintDocument_PrintPage);

            SizeChanged += delegate(object sender, EventArgs args)
            {
                // Responsive relayout is skipped until the first display has been prepared, so
                // resize events during construction do not run it early.
                if (initialDisplayPrepared && IsHandleCreated && !IsDisposed && !Disposing)
                    ApplyResponsiveLayout();
            };
            Shown += delegate
            {
                if (!dashboardRouteHostMode)
                {
                    // In dashboard host mode, first-display preparation and the expiry notice are
                    // skipped here.
                    if (!initialDisplayPrepared) PrepareForFirstDisplay();
                    if (HasTimeLimit && readOnlyMode) ShowExpiredNotice();
                }
                if (IsDisposed || Disposing) return;
                // Clearing the unsaved flag and then enabling tracking means edits made during
                // setup and first layout are not reported as user changes.
                hasUnsavedChanges = false;
                dirtyTrackingEnabled = true;
                UpdateStatus(CopyrightText);
            };
            // RefreshCatalogFilters runs during construction, before the window is shown.
            RefreshCatalogFilters();
            if (!dashboardRouteHostMode) W5209ResponsiveLayout.Attach(this);
            if (!dashboardRouteHostMode) KeepW0102WithoutInternalScrollbar();
            // This second Shown handler was added after the first, so it runs after first-display
            // preparation. Both this handler and the Resize handler do nothing until
            // initialDisplayPrepared is set.
            Shown += delegate { if (initialDisplayPrepared) KeepW0102WithoutInternalScrollbar(); };
            Resize += delegate { if (initialDisplayPrepared) KeepW0102WithoutInternalScrollbar(); };
        }

        internal void PrepareForFirstDisplay()
        {
            // Guards against running twice and against re-entry while a preparation is in
            // progress, for example from a layout event raised inside it.
            if (initialDisplayPrepared || preparingInitialDisplay || IsDisposed || Disposing) return;
            preparingInitialDisplay = true;
            W400ThemeManager.SuspendDrawing(this);
            SuspendLayout();
            try
            {
                // Creates the window handle first if needed, because the layout and theming steps
                // below run on a control that must already have a handle.
                if (!IsHandleCreated) CreateControl();
                ApplyResponsiveLayout(true);
                W400ThemeManager.ApplyNow(this);
                W5223QualityHardening.Apply(this, dataDirectory);
                KeepW0102WithoutInternalScrollbar();
                // Set only after every step has succeeded. If a step throws, the flag stays false,
                // so a later call will try again, and the finally block still resumes layout and
                // drawing.
                initialDisplayPrepared = true;
            }
            finally
            {
                // ResumeLayout(false) followed by an explicit PerformLayout applies all the
                // suspended layout work in one pass before drawing is resumed.
                ResumeLayout(false); PerformLayout();
                W400ThemeManager.ResumeDrawing(this, false);
                preparingInitialDisplay = false;
            }
        }

        private void ApplyResponsiveLayout()
        {
            // The parameterless form always passes false. The true variant is used only during
            // first-display preparation.
            ApplyResponsiveLayout(false);
        }
    }
}
