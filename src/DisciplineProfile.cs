using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// How much of a discipline the catalogue describes: identity only, the scoring triad, or the
    /// triad plus its stages (see MainForm.ParseDetailLevel).
    /// </summary>
    public enum DisciplineDetailLevel
    {
        Unstructured,
        NumericScoring,
        FullyModeled
    }

    /// <summary>
    /// One stage of a multi-stage discipline, for example "30 m, 2 Serien × 6 Schuss".
    /// </summary>
    public class DisciplineStage
    {
        public string Title { get; set; } = "";
        public string Distance { get; set; } = "";
        public int Series { get; set; }
        public int ShotsPerSeries { get; set; }
        public string Time { get; set; } = "";
    }

    /// <summary>
    /// Discipline profile from the KATALOGE files (or built from a free discipline). Keyed in
    /// MainForm.disciplines by federation, weapon type and code.
    /// </summary>
    public class DisciplineProfile
    {
        public string Federation { get; set; } = "";
        public string WeaponType { get; set; } = "";
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Distance { get; set; } = "";
        public int SeriesCount { get; set; }
        public int ShotsPerSeries { get; set; }
        public decimal MaxPerShot { get; set; }
        public string TimeText { get; set; } = "";
        public string Position { get; set; } = "";
        public string Calibers { get; set; } = "";
        public string Targets { get; set; } = "";
        public string Description { get; set; } = "";
        public string RuleStatus { get; set; } = "";
        public string SourceUrl { get; set; } = "";
        public string SourceStatus { get; set; } = "";
        public string CatalogStand { get; set; } = "";
        public string BowRuleKey { get; set; } = "";
        public string BowRuleVersion { get; set; } = "";
        public string BowValidFrom { get; set; } = "";
        public int TotalShotsFired { get; set; }
        public int CountedShots { get; set; }
        public decimal MaximumResult { get; set; }
        public string ScoringMode { get; set; } = "";
        public bool Selectable { get; set; }
        public DisciplineDetailLevel DetailLevel { get; set; }
        public List<DisciplineStage> Stages { get; set; } = new List<DisciplineStage>();

        /// <summary>
        /// The scoring triad is all or nothing: only all three values above zero count.
        /// </summary>
        public bool HasNumericScoring
        {
            get { return SeriesCount > 0 && ShotsPerSeries > 0 && MaxPerShot > 0m; }
        }

        /// <summary>
        /// Entry text of the discipline choice, "Code – Name" with an en dash, as
        /// MainForm.ParseDisciplineText splits it.
        /// </summary>
        public string SelectionText
        {
            get { return string.IsNullOrWhiteSpace(Code) ? (Name ?? "") : Code + " – " + Name; }
        }

        /// <summary>
        /// German wording of the detail level, as stored in the profile snapshot.
        /// </summary>
        public string DetailLevelText
        {
            get
            {
                switch (DetailLevel)
                {
                    case DisciplineDetailLevel.FullyModeled: return "vollständig modelliert (Wertung und Ablauf)";
                    case DisciplineDetailLevel.NumericScoring: return "Wertungsdaten hinterlegt";
                    default: return "nur Disziplinkennung";
                }
            }
        }

        /// <summary>
        /// Profile text for the BW-02.80 box and its detail overlay, in the current language.
        /// Lines are written in German and translated by W500Localization.ProfileSummaryText.
        /// </summary>
        public string BuildInfoText()
        {
            var text = new StringBuilder();
            text.AppendLine(Federation + " " + Code + " – " + Name);
            if (!string.IsNullOrWhiteSpace(WeaponType)) text.AppendLine("Sportgeräteart: " + WeaponType);
            if (!string.IsNullOrWhiteSpace(Distance)) text.AppendLine("Entfernung: " + Distance);
            text.AppendLine("Profilautomatik: " + DetailLevelText);
            if (HasNumericScoring)
                text.AppendLine("Wertung: " + SeriesCount + " Serie(n) × " + ShotsPerSeries + " Schuss; maximal " +
                                (SeriesCount * ShotsPerSeries * MaxPerShot).ToString("0.##", CultureInfo.InvariantCulture) + " Ringe");
            else text.AppendLine("Wertung/Ablauf: gemäß aktuellem Regelwerk und Ausschreibung");
            if (MaximumResult > 0) text.AppendLine("Offizieller Maximalwert: " + MaximumResult.ToString("0.##", CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(ScoringMode)) text.AppendLine("Wertungsart: " + ScoringMode);
            if (!string.IsNullOrWhiteSpace(TimeText)) text.AppendLine("Zeit: " + TimeText);
            if (!string.IsNullOrWhiteSpace(Position)) text.AppendLine("Anschlag: " + Position);
            if (!string.IsNullOrWhiteSpace(Calibers)) text.AppendLine("Ausrüstung: " + Calibers);
            if (!string.IsNullOrWhiteSpace(Targets)) text.AppendLine("Scheiben: " + Targets);
            if (Stages != null && Stages.Count > 0)
            {
                text.AppendLine("Ablauf:");
                foreach (DisciplineStage stage in Stages)
                    text.AppendLine("• " + string.Format("{0}: {1}, {2} Serie(n) × {3} Schuss, {4}", stage.Title, stage.Distance, stage.Series, stage.ShotsPerSeries, stage.Time));
            }
            if (!string.IsNullOrWhiteSpace(Description)) text.AppendLine(Description);
            if (!string.IsNullOrWhiteSpace(RuleStatus)) text.AppendLine("Regelwerksstand: " + RuleStatus);
            if (!string.IsNullOrWhiteSpace(SourceStatus)) text.AppendLine("Quellenstatus: " + SourceStatus);
            return W500Localization.ProfileSummaryText(text.ToString().Trim());
        }
    }
}
