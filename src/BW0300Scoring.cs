/*
 * Validates archery and crossbow results against fixed scoring profiles and ranks two results,
 * including tie-break rules for each profile. Validate, SeriesFromTokens and Compare each rebuild
 * a Profile from the competition through RequireProfile, and then turn per-shot tokens into
 * numbers with ParseToken and IsAllowedValue. ReadHits counts those values for the tie-breaks. A
 * competition with an empty rule key takes a free path that checks only sums against the
 * competition's own limits. The only shared state is a locked cache of reachable end totals. Every
 * rule failure is thrown as an InvalidDataException whose message carries a bracketed error code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZenneRia {
    public static class BW0300Scoring {
        /// <summary>
        /// Profile keys. They are matched ordinally against the competition's BowRuleKey and
        /// switched on in RequireProfile and Compare.
        /// </summary>
        public const string Outdoor = "DSB_TARGET_OUTDOOR_2027",
            Indoor = "DSB_TARGET_INDOOR_2027",
            Field = "DSB_FIELD_2027",
            ThreeD = "DSB_3D_2027",
            CrossbowMatch = "DSB_CROSSBOW_MATCH_2027",
            CrossbowField = "DSB_CROSSBOW_FIELD_2027",
            CrossbowNationalTarget = "DSB_CROSSBOW_NATIONAL_TARGET_2027",
            CrossbowRest = "DSB_CROSSBOW_REST_2027";

        /// <summary>
        /// RequireProfile compares only the date part of the competition date with this value and
        /// rejects any competition dated earlier.
        /// </summary>
        static readonly DateTime EffectiveDate = new DateTime(2027,1,1);

        /// <summary>
        /// Ordinal set, so a key that differs only in case is not supported.
        /// </summary>
        static readonly HashSet<string> Supported=new HashSet<string>(StringComparer.Ordinal){Outdoor,Indoor,Field,ThreeD,CrossbowMatch,CrossbowField,CrossbowNationalTarget,CrossbowRest};

        /// <summary>
        /// Shape of one scoring profile, built fresh on each call. Ends times ArrowsPerEnd gives
        /// the expected number of shots, and that count times Maximum gives the best possible
        /// total. Example: Outdoor is 12×6 = 72 shots, and 72×10 = 720.
        /// </summary>
        sealed class Profile {
            public string Kind, Code;
            public int Ends, ArrowsPerEnd, Maximum;
            public int ExpectedCount { get { return Ends * ArrowsPerEnd; } }
            public int MaximumTotal { get { return ExpectedCount * Maximum; } }
        }

        /// <summary>
        /// Parsed values of one result, in shot order. Xs counts X tokens, and InnerHits and
        /// Mouchen are the tie counters after ReadHits has reconciled them.
        /// </summary>
        sealed class Hits {
            public List<int> Values = new List<int>();
            public int Xs, InnerHits, Mouchen;
            /// <summary>
            /// Linear scan, so each call costs one pass over every value.
            /// </summary>
            public int Count(int value) {
                int count = 0;
                for(int i = 0; i < Values.Count; i++) {
                    if(Values[i] == value) count++;
                }
                return count;
            }
        }

        public static bool IsSupported(string scoringKind) {
            return scoringKind != null && Supported.Contains(scoringKind);
        }

        /// <summary>
        /// Only the crossbow rest profile has ties that Compare never breaks. TieStatus uses this
        /// check to give that profile its own message.
        /// </summary>
        public static bool RequiresManualTieReview(CompetitionRecord competition) {
            return competition != null && competition.BowRuleKey == CrossbowRest;
        }

        /// <summary>
        /// Copies the token list into a new list so the clone can change on its own. A null token
        /// list stays null.
        /// </summary>
        public static BW0300ResultDetails CloneDetails(BW0300ResultDetails value) {
            if (value == null) return null;
            return new BW0300ResultDetails {
                DetailsEntered = value.DetailsEntered,
                ArrowTokens = value.ArrowTokens == null ? null : new List<string>(value.ArrowTokens),
                InnerHits = value.InnerHits,
                Mouchen = value.Mouchen
            };
        }

        /// <summary>
        /// Null and non-null differ. Two null token lists are equal, and a null list never equals
        /// an empty one.
        /// </summary>
        public static bool DetailsEqual(BW0300ResultDetails left, BW0300ResultDetails right) {
            if (ReferenceEquals(left,right)) return true;
            if (left == null || right == null) return false;
            if (left.DetailsEntered != right.DetailsEntered || left.InnerHits != right.InnerHits || left.Mouchen != right.Mouchen) return false;
            if (left.ArrowTokens == null || right.ArrowTokens == null) return left.ArrowTokens == null && right.ArrowTokens == null;
            // Order matters and comparison is case-sensitive, so "x" and "X" count as different
            // tokens here.
            return new List<string>(left.ArrowTokens).SequenceEqual(right.ArrowTokens, StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns normally when the result is valid and throws InvalidDataException on the first
        /// broken rule. The checks are ordered so that later ones can rely on earlier ones, such as
        /// a correct series count before each series is read by index.
        /// </summary>
        public static void Validate(CompetitionRecord competition, ParticipantResult result) {
            // Checked before the free path, so an empty registration is rejected for every
            // competition kind.
            if (IsPendingRegistration(result)) throw new System.IO.InvalidDataException(BW0300KrhText.T("pendingResultError"));
            if (IsGeneric(competition)) { ValidateGeneric(competition,result); return; }
            Profile profile = RequireProfile(competition);
            if (result == null) throw Invalid("RESULT", "Ergebnis fehlt.");
            // One stored sum is needed for each end. Example: Indoor needs exactly 20 sums.
            if (result.SeriesValues == null || result.SeriesValues.Count != profile.Ends)
                throw Invalid("SERIES", "Die Anzahl der Passen/Erfassungsgruppen stimmt nicht mit dem DSB-Profil überein.");
            // Largest sum one end can reach. Example: Outdoor is 6 shots × 10 = 60.
            decimal maxSeries=(decimal)(profile.ArrowsPerEnd*profile.Maximum);
            if (result.SeriesValues.Any(x=>x<0||x>maxSeries||x!=decimal.Truncate(x)))
                throw Invalid("SERIES_VALUE", "Passenwerte müssen ganze Punkte innerhalb der Profilgrenzen sein.");
            // Some sums in range still cannot be made from the allowed values. Example: for Indoor
            // code 6.20, one shot is 0 or 6–10, so an end total of 11 (one shot at most 10, two
            // shots at least 12) is rejected.
            for(int i=0;i<result.SeriesValues.Count;i++)
                if(!ReachableTotals(profile,i).Contains((int)result.SeriesValues[i])) throw Invalid("SERIES_IMPOSSIBLE","Diese Passensumme ist mit den zulässigen Trefferwerten nicht erreichbar. Abzüge als begründete Gesamtkorrektur erfassen.");
            // A correction replaces the total only through its own fields. Both the corrected and
            // the calculated value must be whole numbers within the profile maximum, and a
            // non-blank reason is required.
            if(result.HasTotalCorrection) {
                if(result.CorrectedTotal<0||result.CorrectedTotal>profile.MaximumTotal||result.CorrectedTotal!=decimal.Truncate(result.CorrectedTotal)||result.CalculatedTotalAtCorrection<0||result.CalculatedTotalAtCorrection>profile.MaximumTotal||result.CalculatedTotalAtCorrection!=decimal.Truncate(result.CalculatedTotalAtCorrection)||string.IsNullOrWhiteSpace(result.TotalCorrectionReason))
                    throw Invalid("CORRECTION", "Die Gesamtkorrektur benötigt eine Begründung und gültige ganze Punktwerte.");
            }
            BW0300ResultDetails d = result.BowDetails;
            if (d == null) return;
            // In sum-only mode the details may carry no tokens and no counters. Otherwise tie
            // counters could exist without the shots to check them against.
            if(!d.DetailsEntered) {
                if((d.ArrowTokens != null && d.ArrowTokens.Count != 0) || d.InnerHits != 0 || d.Mouchen != 0) throw Invalid("INPUT_MODE", "Ohne vollständige Einzelerfassung sind Pfeilwerte und Gleichstandszähler nicht zulässig.");
                return;
            }
            // Full entry needs exactly ExpectedCount tokens. The partial multiples that
            // SeriesFromTokens would accept are not allowed here.
            if(d.ArrowTokens == null || d.ArrowTokens.Count != profile.ExpectedCount)
                throw Invalid("ARROW_COUNT", "Für die Einzelerfassung müssen genau alle vorgesehenen Pfeil-/Bolzenwerte vorliegen.");
            // The per-end sums rebuilt from the tokens must match the stored sums exactly and in
            // order.
            if(!SeriesFromTokens(competition,d).SequenceEqual(result.SeriesValues))
                throw Invalid("TOTAL_SOURCE", "Pfeil-/Bolzenwerte und gespeicherte Passensummen stimmen nicht überein.");
            // Called only for its checks. It throws if the inner-hit or mouche counters conflict
            // with the tokens.
            ReadHits(profile,d);
        }

        /// <summary>
        /// Groups parsed token values into sums of ArrowsPerEnd each. Any whole number of ends up
        /// to the full round is accepted. Example: 12 Outdoor tokens give two sums.
        /// </summary>
        public static List<decimal> SeriesFromTokens(CompetitionRecord competition, BW0300ResultDetails details) {
            Profile profile = RequireProfile(competition);
            if (details == null || details.ArrowTokens == null) throw Invalid("TOKENS", "Pfeil-/Bolzenliste fehlt.");
            // An incomplete last end is rejected, which also means no unfinished sum is ever left
            // in current.
            if(details.ArrowTokens.Count > profile.ExpectedCount || details.ArrowTokens.Count % profile.ArrowsPerEnd != 0)
                throw Invalid("END_COUNT", "Die Eingabe muss vollständige Passen innerhalb der vorgesehenen Rundengröße enthalten.");
            List<decimal> result = new List<decimal>();
            decimal current = 0;
            for(int i=0;i<details.ArrowTokens.Count;i++) {
                // Parsing also applies the profile's allowed value set, using the token's position
                // in the whole round.
                bool x; current += ParseToken(profile,details.ArrowTokens[i],i,out x);
                if((i+1)%profile.ArrowsPerEnd==0){result.Add(current);current=0;}
            }
            return result;
        }

        /// <summary>
        /// Sort comparer: a negative result puts left first. Both results are validated first, so
        /// invalid input throws instead of being ranked.
        /// </summary>
        public static int Compare(CompetitionRecord competition, ParticipantResult left, ParticipantResult right) {
            Validate(competition,left); Validate(competition,right);
            // A higher total ranks first. Without corrections and with complete details, totals
            // come from the validated series.
            int r = right.Total.CompareTo(left.Total); if(r!=0) return r;
            if(IsGeneric(competition)) return 0;
            // Tie-breaks need every shot on both sides and no correction. Otherwise the tie stands
            // and TieStatus explains why.
            if(!HasCompleteDetails(left) || !HasCompleteDetails(right) || left.HasTotalCorrection || right.HasTotalCorrection) return 0;
            Profile p = RequireProfile(competition);
            Hits l = ReadHits(p,left.BowDetails), rgt = ReadHits(p,right.BowDetails);
            switch(p.Kind){
                // Most X hits first, then most tens that were not X, since an X is counted as a 10
                // as well.
                case Outdoor: r=Desc(l.Xs,rgt.Xs); return r!=0?r:Desc(l.Count(10)-l.Xs,rgt.Count(10)-rgt.Xs);
                case Indoor: r=Desc(l.Count(10),rgt.Count(10)); return r!=0?r:Desc(l.Count(9),rgt.Count(9));
                case Field: r=Desc(l.Count(6),rgt.Count(6)); return r!=0?r:Desc(l.Count(5),rgt.Count(5));
                case ThreeD: r=Desc(l.Count(11),rgt.Count(11)); return r!=0?r:Desc(l.Count(10),rgt.Count(10));
                case CrossbowMatch:
                    // A tie at the full maximum is left standing. Otherwise the last end is
                    // compared first, working backwards, and the higher sum wins.
                    if(left.Total==p.MaximumTotal)return 0; for(int i=left.SeriesValues.Count-1;i>=0;i--){r=right.SeriesValues[i].CompareTo(left.SeriesValues[i]);if(r!=0)return r;}
                    // Next the counts of each value from 10 down to 1 are compared, and the first
                    // difference decides.
                    for(int v=10;v>=1;v--){r=Desc(l.Count(v),rgt.Count(v));if(r!=0)return r;}
                    return Desc(l.InnerHits,rgt.InnerHits);
                case CrossbowRest: return 0;
                case CrossbowNationalTarget:
                    // The value 6 is excluded here. Counts of 0 through 5 are compared in
                    // ascending order, and the result with fewer low hits ranks first.
                    for(int v=0;v<6;v++){int lc=l.Count(v);r=lc.CompareTo(rgt.Count(v));if(r!=0)return r;}
                    // Then shots are compared one by one from the last shot backwards. Both lists
                    // hold ExpectedCount values after validation, so the indexes line up.
                    for(int i=l.Values.Count-1;i>=0;i--){r=Desc(l.Values[i],rgt.Values[i]);if(r!=0)return r;}
                    r=Desc(l.InnerHits,rgt.InnerHits); return r!=0?r:Desc(l.Mouchen,rgt.Mouchen);
                // Scored shots (value above 0) are compared first, then inner hits, then tens.
                case CrossbowField: r=Desc(l.Values.Count(x=>x>0),rgt.Values.Count(x=>x>0)); if(r!=0)return r; r=Desc(l.InnerHits,rgt.InnerHits); return r!=0?r:Desc(l.Count(10),rgt.Count(10));
                default: return 0;
            }
        }

        /// <summary>
        /// Returns an empty string when Compare separates the two results. Otherwise it returns a
        /// translated note saying why the tie stands. The manual-review check comes first, so the
        /// rest profile always gets its own note.
        /// </summary>
        public static string TieStatus(CompetitionRecord competition, ParticipantResult left, ParticipantResult right) {
            if(Compare(competition,left,right)!=0) return "";
            if(RequiresManualTieReview(competition)) return BW0300ScoringText.T("Armbrust Auflage: gleicher Gesamtwert bleibt manuell zu entscheiden; bei 300 Ringen ist das Stechen nach DSB 9.4.3 erforderlich. Keine automatische Platzierungsfreigabe.");
            if(IsGeneric(competition)) return BW0300ScoringText.T("Gleicher Rang nach Gesamtsumme; für diese freie Disziplin ist keine DSB-Gleichstandsregel hinterlegt.");
            if(!HasCompleteDetails(left)||!HasCompleteDetails(right))return BW0300ScoringText.T("Gleicher Rang: vollständige Einzeldaten für die DSB-Gleichstandsprüfung fehlen.");
            if(left.HasTotalCorrection||right.HasTotalCorrection)return BW0300ScoringText.T("Gleicher Rang: Gleichstandsentscheidung nach Gesamtkorrektur manuell prüfen.");
            if(competition.BowRuleKey==CrossbowNationalTarget)return BW0300ScoringText.T("Gleicher Rang: gegebenenfalls Abstand auf der letzten Scheibe nach DSB-Regel manuell entscheiden.");
            if(competition.BowRuleKey==Outdoor||competition.BowRuleKey==Indoor)return BW0300ScoringText.T("Gleicher Rang: Losentscheid für Setzliste oder erforderliches Qualifikationsstechen separat entscheiden.");
            return BW0300ScoringText.T("Gleicher Rang nach den erfassten DSB-Gleichstandskriterien.");
        }

        /// <summary>
        /// Full per-shot entry. It says nothing about whether the tokens are valid.
        /// </summary>
        public static bool HasCompleteDetails(ParticipantResult result){return result!=null&&result.BowDetails!=null&&result.BowDetails.DetailsEntered;}
        /// <summary>
        /// A registration with no sums, no correction and empty details, such as a participant
        /// whose results have not been entered yet.
        /// </summary>
        public static bool IsPendingRegistration(ParticipantResult result){return result!=null&&result.SeriesValues!=null&&result.SeriesValues.Count==0&&!result.HasTotalCorrection&&(result.BowDetails==null||(!result.BowDetails.DetailsEntered&&result.BowDetails.InnerHits==0&&result.BowDetails.Mouchen==0&&(result.BowDetails.ArrowTokens==null || result.BowDetails.ArrowTokens.Count==0)));}
        /// <summary>
        /// Guards ReachableCache, so the cache can be read and filled from several threads.
        /// </summary>
        static readonly object ReachableSync = new object();
        static readonly Dictionary<string,HashSet<int>> ReachableCache = new Dictionary<string,HashSet<int>>(StringComparer.Ordinal);

        /// <summary>
        /// Turns the competition into a Profile, or throws if its federation, rule key, rule
        /// version, valid-from date, discipline code or stored shape do not match a built-in
        /// profile.
        /// </summary>
        static Profile RequireProfile(CompetitionRecord competition) {
            if(competition==null)throw Invalid("COMPETITION", "Wettkampf fehlt.");
            if(!string.Equals(competition.Federation,"DSB",StringComparison.Ordinal)||!IsSupported(competition.BowRuleKey))
                throw Invalid("PROFILE", "Für diesen Wettkampf ist kein unterstütztes DSB-MILELOR-Wertungsprofil hinterlegt.");
            // Version and valid-from strings must match exactly as stored, and the competition's
            // date must not be earlier than EffectiveDate.
            if(!string.Equals(competition.BowRuleVersion,"2027",StringComparison.Ordinal)||!string.Equals(competition.BowValidFrom,"2027-01-01",StringComparison.Ordinal)||competition.Date.Date<EffectiveDate)
                throw Invalid("RULE_DATE", "Das DSB-Profil ist ausdrücklich erst für Wettkämpfe ab 01.01.2027 gültig.");
            Profile p = new Profile{Kind=competition.BowRuleKey,Code=competition.DisciplineCode};
            switch(p.Kind){
                case Outdoor:RequireCode(p,"6.10","6.15","6.16");Set(p,12,6,10);break;
                case Indoor:RequireCode(p,"6.20","6.25","6.26");Set(p,20,3,10);break;
                case Field:RequireCode(p,"6.30","6.40","6.50");Set(p,24,3,6);break;
                case ThreeD:RequireCode(p,"6.60","6.65","6.66","6.67","6.68");Set(p,24,2,11);break;
                // The ends depend on the code. Example: code 5.10 gives 4×10×10 = 400 as the
                // maximum, and code 5.20 gives 600.
                case CrossbowMatch:RequireCode(p,"5.10","5.20");Set(p,p.Code=="5.10"?4:6,10,10);break;
                case CrossbowRest:RequireCode(p,"5.11");Set(p,3,10,10);break;
                case CrossbowNationalTarget:RequireCode(p,"5.31");Set(p,2,10,6);break;
                // Example: code 5.41 gives 20 ends × 3 × 10 = 600, and code 5.43 gives 30 ends, or
                // 900.
                case CrossbowField:RequireCode(p,"5.41","5.43");Set(p,p.Code=="5.41"?20:30,3,10);break;
            }
            // The competition's stored shape must equal the built-in profile, so an edited shape
            // cannot be scored under it.
            if(competition.SeriesCount!=p.Ends||competition.ShotsPerSeries!=p.ArrowsPerEnd||competition.MaxPerShot!=p.Maximum)
                throw Invalid("PROFILE_SHAPE", "Die veränderten Erfassungsparameter entsprechen nicht dem hinterlegten DSB-Basisprofil.");
            // A snapshot of zero or less means none is stored and skips this check.
            if(competition.OfficialMaximumResultSnapshot>0&&competition.OfficialMaximumResultSnapshot!=p.MaximumTotal) throw Invalid("PROFILE_MAXIMUM", "Der gespeicherte Höchstwert widerspricht dem DSB-Basisprofil.");
            return p;
        }
        /// <summary>
        /// Parses every token and reconciles the counters that were entered separately. Xs counts X
        /// tokens as they are parsed.
        /// </summary>
        static Hits ReadHits(Profile profile, BW0300ResultDetails details) {
            Hits hits = new Hits(); if(details==null||details.ArrowTokens==null) throw Invalid("TOKENS", "Pfeil-/Bolzenliste fehlt.");
            for(int i=0;i<details.ArrowTokens.Count;i++){bool x;hits.Values.Add(ParseToken(profile,details.ArrowTokens[i],i,out x));if(x)hits.Xs++;}
            bool crossbow=profile.Kind==CrossbowMatch||profile.Kind==CrossbowField||profile.Kind==CrossbowNationalTarget||profile.Kind==CrossbowRest;
            // Inner hits cannot exceed the number of shots at the profile maximum.
            if(details.InnerHits<0||details.Mouchen<0||details.InnerHits>hits.Count(profile.Maximum))throw Invalid("INNER_COUNT", "Innen-Trefferzahl/Mouchen liegen außerhalb der erfassten Trefferzahl.");
            if(!crossbow&&(details.InnerHits!=0||details.Mouchen!=0))throw Invalid("INNER_PROFILE", "Separate Innen-Treffer/Mouchen sind für dieses Wertungsprofil nicht vorgesehen.");
            // When both X tokens and an inner-hit count are present they must agree. When only one
            // is present, the next line uses it.
            if(crossbow&&details.InnerHits>0&&hits.Xs>0&&details.InnerHits!=hits.Xs)throw Invalid("INNER_CONFLICT", "X-Werte und separat erfasste Innen-Trefferzahl widersprechen sich.");
            // Example: 3 X tokens with an entered count of 0 gives 3 inner hits.
            hits.InnerHits=Math.Max(hits.Xs,details.InnerHits);
            if(profile.Kind!=CrossbowNationalTarget&&details.Mouchen!=0)throw Invalid("MOUCHE_PROFILE", "Mouchen sind nur beim nationalen Armbrust-Scheibenprofil vorgesehen.");
            // Mouchen are bounded by the number of 6s. Only the national-target profile reaches
            // this line with a nonzero count, and its maximum is 6.
            if(details.Mouchen>hits.Count(6))throw Invalid("MOUCHE_COUNT", "Die Mouchenzahl darf die Zahl der erfassten Sechser nicht überschreiten.");
            hits.Mouchen=details.Mouchen; return hits;
        }
        /// <summary>
        /// Parses one shot token. Index is its position in the whole round and picks the allowed
        /// value set.
        /// </summary>
        static int ParseToken(Profile profile, string rawToken, int index, out bool isX) {
            // A null token becomes empty and is then rejected. X and M are case-insensitive after
            // trimming.
            string token=(rawToken??"").Trim(); isX=string.Equals(token,"X",StringComparison.OrdinalIgnoreCase);
            // X counts as 10. A plain number must be 1–2 digits with no sign, and it must turn
            // back into the same text, so "07" and "+7" are rejected.
            int value; if(isX){if(profile.Kind==Field||profile.Kind==ThreeD||profile.Kind==CrossbowNationalTarget)throw Invalid("X_PROFILE", "X ist in diesem Profil kein zulässiger Zehnerwert.");value=10;}
            else if(string.Equals(token,"M",StringComparison.OrdinalIgnoreCase))value=0;
            else if(token.Length==0||token.Length>2||!int.TryParse(token,NumberStyles.None,CultureInfo.InvariantCulture,out value)||!string.Equals(token,value.ToString(CultureInfo.InvariantCulture),StringComparison.Ordinal))throw Invalid("TOKEN", "Zulässig sind X, M oder eine ganze erlaubte Ringzahl ohne Zusatzzeichen.");
            // Range is checked after parsing, so an X in a profile whose maximum is below 10 also
            // fails here.
            if(!IsAllowedValue(profile,index,value))throw Invalid("VALUE_SET", "Dieser Pfeil-/Bolzenwert ist auf der hinterlegten Auflage nicht zulässig.");
            return value;
        }
        /// <summary>
        /// A value from 0 to Maximum is allowed by default. Some profiles narrow this to a smaller
        /// set, and for code 5.43 the set also depends on the shot index.
        /// </summary>
        static bool IsAllowedValue(Profile profile, int index, int value) {
            bool ok=value>=0&&value<=profile.Maximum;
            // 3D allows only 0, 5, 8, 10 and 11.
            if(profile.Kind==ThreeD)ok=value==0||value==5||value==8||value==10||value==11;
            else if(profile.Kind==Outdoor&&profile.Code=="6.15")ok=value==0||(value>=5&&value<=10);
            else if(profile.Kind==Indoor&&(profile.Code=="6.20"||profile.Code=="6.25"))ok=value==0||(value>=6&&value<=10);
            else if(profile.Kind==CrossbowField){bool team=profile.Code=="5.41"||(profile.Code=="5.43"&&index>=60);ok=value==0||(value>=(team?6:1)&&value<=10);}
            return ok;
        }
        /// <summary>
        /// Works out the set of sums one end can reach by adding one shot at a time, checking each
        /// shot against its index. Results are cached by kind, code and end, since for code 5.43
        /// the value set changes from index 60.
        /// </summary>
        static HashSet<int> ReachableTotals(Profile profile,int endIndex) {
            string key=profile.Kind+":"+profile.Code+":"+endIndex.ToString(CultureInfo.InvariantCulture);
            // The lookup and the fill both run under one lock, so each key is computed once and
            // added once.
            lock(ReachableSync){HashSet<int> cached;if(ReachableCache.TryGetValue(key,out cached))return cached;
            HashSet<int> sums=new HashSet<int>{0};
            // After shot i the set holds every sum of i+1 allowed values. Example: Field (values
            // 0–6, 3 shots) reaches every sum from 0 to 18.
            for(int i=0;i<profile.ArrowsPerEnd;i++){HashSet<int> next=new HashSet<int>();for(int v=0;v<=profile.Maximum;v++){if(!IsAllowedValue(profile,endIndex*profile.ArrowsPerEnd+i,v))continue;foreach(int h in sums)next.Add(h+v);}sums=next;}
            ReachableCache.Add(key,sums);
            return sums;}
        }
        /// <summary>
        /// An empty rule key selects the free path. Any other key must pass RequireProfile.
        /// </summary>
        static bool IsGeneric(CompetitionRecord competition){return competition!=null&&string.IsNullOrEmpty(competition.BowRuleKey);}
        /// <summary>
        /// Checks a free discipline only against the competition's own limits. Per-shot details are
        /// not allowed.
        /// </summary>
        static void ValidateGeneric(CompetitionRecord competition,ParticipantResult result){
            if(result==null)throw Invalid("RESULT", "Ergebnis fehlt.");
            if(competition.SeriesCount<1||competition.SeriesCount>60||competition.ShotsPerSeries<1||competition.ShotsPerSeries>100||competition.MaxPerShot<=0||competition.MaxPerShot>100)throw Invalid("GENERIC_LIMITS", "Die Wertungsgrenzen der freien Disziplin sind ungültig.");
            if(result.SeriesValues==null||result.SeriesValues.Count!=competition.SeriesCount)throw Invalid("GENERIC_SERIES", "Die Anzahl der Erfassungsgruppen passt nicht zur freien Disziplin.");
            // Example: 10 series × 6 shots × 10 gives 60 per series and 600 in total.
            decimal maxSeries=competition.ShotsPerSeries*competition.MaxPerShot,maxTotal=competition.SeriesCount*maxSeries;
            if(competition.OfficialMaximumResultSnapshot<0||competition.OfficialMaximumResultSnapshot>maxTotal)throw Invalid("GENERIC_MAXIMUM", "Der gespeicherte Höchstwert überschreitet die Wertungsgrenzen der freien Disziplin.");
            // A stored positive snapshot becomes the total limit. The line above already made sure
            // it is no larger than the computed one.
            if(competition.OfficialMaximumResultSnapshot>0)maxTotal=competition.OfficialMaximumResultSnapshot;
            if(result.SeriesValues.Any(x=>x<0||x>maxSeries)||(!result.HasTotalCorrection&&result.CalculatedTotal>maxTotal))throw Invalid("GENERIC_VALUE", "Ein Ergebniswert liegt außerhalb der Grenzen der freien Disziplin.");
            // The reason is limited to 500 characters even without a correction. The calculated
            // value at correction is checked against the computed limit, not against the snapshot.
            if((result.TotalCorrectionReason??"").Length>500||(result.HasTotalCorrection&&(result.CorrectedTotal<0||result.CorrectedTotal>maxTotal||result.CalculatedTotalAtCorrection<0||result.CalculatedTotalAtCorrection>competition.SeriesCount*maxSeries||string.IsNullOrWhiteSpace(result.TotalCorrectionReason))))throw Invalid("GENERIC_CORRECTION", "Die Gesamtkorrektur ist ungültig; eine Begründung mit höchstens 500 Zeichen ist erforderlich.");
            if(result.ManualPriority<0||result.ManualPriority>999||result.TieDistanceMm<0||result.TieDistanceMm>9999||(result.Note??"").Length>2000)throw Invalid("GENERIC_METADATA", "Priorität, Abstand oder Ergebnisnotiz überschreiten die Eingabegrenzen.");
            // Any entered detail counts, including a flag set with no tokens.
            BW0300ResultDetails d=result.BowDetails; if(d!=null&&(d.DetailsEntered||d.InnerHits!=0||d.Mouchen!=0||(d.ArrowTokens!=null&&d.ArrowTokens.Count!=0)))throw Invalid("GENERIC_DETAILS", "Für freie Disziplinen ist keine automatische DSB-Einzelpfeilwertung hinterlegt; nur Summen erfassen.");
        }
        /// <summary>
        /// Compares the discipline code with ordinal matching.
        /// </summary>
        static void RequireCode(Profile profile,params string[] codes)
            { if(!codes.Contains(profile.Code,StringComparer.Ordinal))throw Invalid("DISCIPLINE", "DSB-Kennzahl und Wertungsprofil passen nicht zusammen oder sind noch nicht unterstützt."); }
        static void Set(Profile profile,int ends,int arrowsPerEnd,int maximum){profile.Ends=ends;profile.ArrowsPerEnd=arrowsPerEnd;profile.Maximum=maximum;}
        /// <summary>
        /// Reversed comparison, so the larger count sorts first.
        /// </summary>
        static int Desc(int left,int right)
            { return right.CompareTo(left); }
        /// <summary>
        /// The message is translated, and the code is put in front of it in brackets.
        /// </summary>
        static System.IO.InvalidDataException Invalid(string code, string message)
            { return new System.IO.InvalidDataException("[MILELOR-SCORE-"+code+"] "+BW0300ScoringText.T(message)); }
    }
}
