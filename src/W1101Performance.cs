using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZenneRia
{
    /// <summary>
    /// One result in the personal development view: either a BW competition result of the member
    /// or an imported BM record. Percent stays null when no valid maximum is known, so unknown
    /// values never count as zero.
    /// </summary>
    internal sealed class W1101PerformanceSample
    {
        internal DateTime Date;
        internal string Type = "";
        internal string Discipline = "";
        internal string RuleVersion = "";
        internal string RuleKey = "";
        internal string Source = "";
        internal string ScoreUnit = "";
        internal bool DerivedMetricsAvailable;
        internal decimal Total;
        internal decimal Maximum;
        internal decimal? Percent;
    }

    /// <summary>
    /// Collects the results of one member from BW competitions and imported BM data for the
    /// personal development and external competition views.
    /// </summary>
    internal static class W1101Performance
    {
        private static readonly string[] DateFormats = { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.fffZ", "dd.MM.yyyy", "d.M.yyyy" };

        /// <summary>
        /// Normalises a session or event type to "training", "wettkampf" or "meisterschaft".
        /// Trimmed and case-insensitive; "championship" counts as championship, every other value
        /// (including "Vergleichsschießen", null and "") as competition, as in W1101Text.SessionType.
        /// </summary>
        internal static string TypeKey(string type)
        {
            string value = (type ?? "").Trim().ToLowerInvariant();
            if (value == "training") return "training";
            if (value == "meisterschaft" || value == "championship") return "meisterschaft";
            return "wettkampf";
        }

        /// <summary>
        /// Reads a stored date: ISO "yyyy-MM-dd" (the SMX form) and German "dd.MM.yyyy" first, then
        /// any invariant or current-culture date. Only the date part is returned.
        /// </summary>
        internal static bool TryDate(string text, out DateTime date)
        {
            string value = (text ?? "").Trim();
            if (value.Length > 0 && (DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)))
            {
                date = date.Date;
                return true;
            }
            date = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Builds the samples of one member between from and to (whole days, both included). An
        /// empty type takes all types, otherwise only the matching TypeKey. Withdrawn or inactive
        /// records are left out, and external championships from BM only count when the member
        /// has chosen to include them in the overall statistics. The RuleKey groups results of the
        /// same federation, weapon, discipline, rule version and maximum, so only like is compared
        /// with like.
        /// </summary>
        internal static List<W1101PerformanceSample> Build(AppData data, string memberId, DateTime from, DateTime to, string type)
        {
            List<W1101PerformanceSample> result = new List<W1101PerformanceSample>();
            if (data == null || string.IsNullOrWhiteSpace(memberId)) return result;
            string wanted = string.IsNullOrWhiteSpace(type) ? "" : TypeKey(type);
            MemberRecord member = (data.Members ?? new List<MemberRecord>()).FirstOrDefault(x => x != null && string.Equals(x.Id, memberId, StringComparison.OrdinalIgnoreCase));
            bool includeExternal = member != null && member.ExternalResultsInOverallStatistics == true;

            foreach (CompetitionRecord competition in (data.Competitions ?? new List<CompetitionRecord>()).Where(x => x != null && x.Participants != null))
            {
                if (W1101Exchange.IsWithdrawn(competition.RecordStatus) || competition.Date.Date < from.Date || competition.Date.Date > to.Date) continue;
                string key = TypeKey(competition.EventType);
                if (wanted != "" && key != wanted) continue;
                decimal maximum = competition.OfficialMaximumResultSnapshot > 0 ? competition.OfficialMaximumResultSnapshot : competition.SeriesCount * competition.ShotsPerSeries * competition.MaxPerShot;
                string ruleVersion = !string.IsNullOrWhiteSpace(competition.BowRuleVersion) ? competition.BowRuleVersion : competition.RuleVersion ?? "";
                foreach (ParticipantResult participant in competition.Participants.Where(x => x != null && string.Equals(x.MemberId, memberId, StringComparison.OrdinalIgnoreCase) && !W1101Exchange.IsWithdrawn(x.RecordStatus)))
                {
                    decimal total = participant.Total;
                    result.Add(new W1101PerformanceSample
                    {
                        Date = competition.Date.Date, Type = key, Discipline = DisciplineText(competition.DisciplineCode, competition.DisciplineName),
                        RuleVersion = ruleVersion, RuleKey = RuleKey(competition.Federation, competition.WeaponType, competition.DisciplineCode, competition.DisciplineName, ruleVersion, maximum),
                        Source = "BW", ScoreUnit = "Ringe", DerivedMetricsAvailable = true, Total = total, Maximum = maximum,
                        Percent = maximum > 0 ? total * 100m / maximum : (decimal?)null
                    });
                }
            }

            foreach (MobileSessionRecord session in (data.MobileSessions ?? new List<MobileSessionRecord>()).Where(x => x != null && string.Equals(x.MemberId, memberId, StringComparison.OrdinalIgnoreCase)))
            {
                DateTime date;
                if (W1101Exchange.IsWithdrawn(session.RecordStatus) || !TryDate(session.Date, out date) || date < from.Date || date > to.Date) continue;
                string key = TypeKey(session.Type);
                if (wanted != "" && key != wanted) continue;
                if (key == "meisterschaft" && !includeExternal) continue;
                result.Add(new W1101PerformanceSample
                {
                    Date = date, Type = key, Discipline = DisciplineText(session.DisciplineCode, session.DisciplineName),
                    RuleVersion = session.RuleVersion ?? "", RuleKey = RuleKey(session.Federation, session.WeaponType, session.DisciplineCode, session.DisciplineName, session.RuleVersion, session.MaxScore),
                    Source = "BM", ScoreUnit = session.ScoreUnit ?? "", DerivedMetricsAvailable = session.DerivedMetricsAvailable, Total = session.Total, Maximum = session.MaxScore,
                    Percent = session.MaxScore > 0 ? session.Total * 100m / session.MaxScore : (decimal?)null
                });
            }
            return result.OrderBy(x => x.Date).ToList();
        }

        private static string DisciplineText(string code, string name)
        {
            return ((code ?? "") + " - " + (name ?? "")).Trim(' ', '-');
        }

        private static string RuleKey(string federation, string weapon, string code, string name, string ruleVersion, decimal maximum)
        {
            return string.Join("|", new[] { federation, weapon, string.IsNullOrWhiteSpace(code) ? name : code, ruleVersion }.Select(x => (x ?? "").Trim().ToUpperInvariant()).ToArray())
                + "|" + maximum.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
