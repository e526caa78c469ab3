/*
 * Implements the closing check and the menu hubs of the main form. ShowW1805ClosureAudit copies
 * the editor into the current competition when the casebook is writable and collects issues
 * through W1805ClosureIssues. Only when there are no issues and write access is given does it mark
 * the competition as checked, store it in data.Competitions and save. Each hub method passes a
 * title and label/handler pairs to ShowW1805Hub, which builds a modal two-column button grid with
 * a back button. The catalog browser and the catalog audit read the disciplines collection, and
 * the management dialog deletes a selected stored competition after confirmation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm
    {
        /// <summary>
        /// A list item pairing a stored value with its shown text; a null Label shows as an empty
        /// entry.
        /// </summary>
        private sealed class KrhChoice
        {
            internal string Value;
            internal string Label;
            public override string ToString() { return Label ?? ""; }
        }

        private void ShowW1805ClosureAudit()
        {
            // Edits are only copied back from the controls when the casebook may be written, so a
            // read-only session audits the stored state.
            bool readWrite = KrhCanWriteCasebook();
            if (readWrite) ReadControlsToCurrent();
            var issues = W1805ClosureIssues();
            string text = issues.Count == 0
                ? "Die Abschlussprüfung hat keine offenen Pflichtpunkte gefunden. Der Status wird auf 'Geprüft' gesetzt."
                : "Offene Punkte:\n\n- " + string.Join("\n- ", issues.ToArray());
            // With no issues but no write access, the success text is replaced, because no status
            // change follows.
            if (issues.Count == 0 && !readWrite) text = BW0300KrhText.T("readOnly");
            if (issues.Count == 0 && current != null && readWrite)
            {
                current.Status = "Geprüft";
                current.ModifiedAt = DateTime.Now;
                // The revision becomes at least 2, e.g. 0 or 1 becomes 2 and 5 becomes 6.
                current.Revision = Math.Max(1, current.Revision) + 1;
                // The record replaces the stored entry with the same Id, or is appended if none
                // exists, before saving and refreshing the views.
                int i = data.Competitions.FindIndex(x => x != null && x.Id == current.Id);
                if (i >= 0) data.Competitions[i] = current; else data.Competitions.Add(current);
                SaveData(); RefreshHistory(current.Id); RefreshParticipantViews();
            }
            // The icon follows only the issue count, so a read-only session with no issues still
            // gets the information icon.
            W500Localization.ShowMessage(text, "6.1 Wettkampf vor Abschluss prüfen", MessageBoxButtons.OK, issues.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Builds readable open points for the current competition; an empty list is the only case
        /// in which the audit marks it checked.
        /// </summary>
        private List<string> W1805ClosureIssues()
        {
            var issues = new List<string>();
            // Without an open competition nothing else can be checked, so this is the only issue.
            if (current == null) { issues.Add("Kein Wettkampf geöffnet."); return issues; }
            // A casebook that fails validation adds one issue with the exception message and skips
            // the open-cases check; other exception types are not caught here.
            try { BW0300KrhCore.ValidateCasebook(current); if (BW0300KrhCore.HasOpenCases(current)) issues.Add(BW0300KrhText.T("pendingAppeals")); }
            catch (InvalidDataException ex) { issues.Add(BW0300KrhText.T("auditInvalid") + " " + ex.Message); }
            if (string.IsNullOrWhiteSpace(current.Name)) issues.Add("BW-01.30 Bezeichnung fehlt.");
            if (string.IsNullOrWhiteSpace(current.HostClub)) issues.Add("BW-01.50 Gastgeber fehlt.");
            // A director that still holds the placeholder 'Bitte eingeben' after canonicalising
            // and trimming, compared ignoring case, counts as missing.
            if (string.IsNullOrWhiteSpace(current.Director) || string.Equals(W500Localization.Canonical(current.Director.Trim()), "Bitte eingeben", StringComparison.OrdinalIgnoreCase)) issues.Add("BW-01.80 Wettkampfleitung fehlt.");
            if (string.IsNullOrWhiteSpace(current.Federation)) issues.Add("BW-02.10 Verband fehlt.");
            // The discipline only counts as missing when both name and code are blank.
            if (string.IsNullOrWhiteSpace(current.DisciplineName) && string.IsNullOrWhiteSpace(current.DisciplineCode)) issues.Add("BW-02.50 Disziplin fehlt.");
            // The scoring result also decides below whether the series and total checks run for
            // each participant.
            bool hasScoring = HasCompleteScoringConfiguration(current);
            if (!hasScoring) issues.Add("BW-02.71 bis BW-02.73: Wertung ist nicht vollständig mit Werten größer als 0 festgelegt.");
            if (current.Participants == null || current.Participants.Count == 0) issues.Add("BW-04 enthält keine Teilnehmer und Ergebnisse.");
            else
            {
                // Start numbers are compared trimmed and case-insensitively in the current
                // culture, so ' 12 ' and '12' are duplicates; blank numbers and null entries are
                // left out, and each duplicate is listed once.
                var duplicateNumbers = current.Participants.Where(x => x != null && !string.IsNullOrWhiteSpace(x.StartNumber)).GroupBy(x => x.StartNumber.Trim(), StringComparer.CurrentCultureIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                if (duplicateNumbers.Count > 0) issues.Add("Doppelte Startnummern: " + string.Join(", ", duplicateNumbers.ToArray()));
                // Holds participants that pass validation and are not pending registrations; only
                // these take part in the tie review.
                var finalized = new List<ParticipantResult>();
                foreach (var p in current.Participants)
                {
                    // A fallback name keeps issue lines readable for null or unnamed participants.
                    string name = p == null || string.IsNullOrWhiteSpace(p.FullName) ? "Unbenannter Teilnehmer" : p.FullName;
                    try
                    {
                        // A validation failure becomes an issue for this participant, but the
                        // remaining checks still run.
                        BW0300Scoring.Validate(current, p);
                        if (p != null && !BW0300Scoring.IsPendingRegistration(p)) finalized.Add(p);
                    }
                    catch (InvalidDataException ex) { issues.Add(name + ": " + ex.Message); }
                    // Null entries went through validation above but have no fields to check
                    // further.
                    if (p == null) continue;
                    if (string.IsNullOrWhiteSpace(p.FullName)) issues.Add(name + ": Vor- oder Nachname fehlt.");
                    // This applies only to the exact federation code DSB: a blank class or the
                    // class 'Offene Wertung' asks for a class review.
                    if (string.Equals(current.Federation, "DSB", StringComparison.Ordinal) && (string.IsNullOrWhiteSpace(p.ValueClass) || string.Equals(p.ValueClass, "Offene Wertung", StringComparison.Ordinal))) issues.Add(name + ": " + BW0300UiText.T("classReview"));
                    if (hasScoring)
                    {
                        // The count of series values must equal the configured series count
                        // exactly; a null list also fails.
                        if (p.SeriesValues == null || p.SeriesValues.Count != current.SeriesCount) issues.Add(name + ": BW-03.50 enthält nicht genau " + current.SeriesCount + " Serienwerte.");
                        // Each series may reach shots per series times the maximum per shot, e.g.
                        // 10 shots at 10.9 allow 109.
                        decimal seriesMaximum = current.ShotsPerSeries * current.MaxPerShot;
                        if (p.SeriesValues != null && p.SeriesValues.Any(v => v < 0 || v > seriesMaximum)) issues.Add(name + ": Serienwert außerhalb 0 bis " + seriesMaximum.ToString("0.##") + ".");
                        decimal ownMaximum = current.SeriesCount * seriesMaximum;
                        // A positive official maximum snapshot overrides the computed maximum,
                        // which for 6 series of 109 would be 654.
                        decimal maximum = current.OfficialMaximumResultSnapshot > 0m ? current.OfficialMaximumResultSnapshot : ownMaximum;
                        if (p.Total < 0 || p.Total > maximum) issues.Add(name + ": Gesamtergebnis außerhalb 0 bis " + maximum.ToString("0.##") + ".");
                    }
                    if (p.HasTotalCorrection && string.IsNullOrWhiteSpace(p.TotalCorrectionReason)) issues.Add(name + ": BW-03.55.3 Korrekturgrund fehlt.");
                }
                // Ties are only reported when the scoring rules require a manual decision.
                if (BW0300Scoring.RequiresManualTieReview(current))
                {
                    // Finalised participants are grouped by effective ranking class ignoring case,
                    // and within each class by exact total.
                    foreach (var group in finalized.GroupBy(x => GetEffectiveRankingClass(x), StringComparer.OrdinalIgnoreCase).ToList())
                    {
                        foreach (var tieGroup in group.GroupBy(x => x.Total).Where(x => x.Count() > 1).ToList())
                        {
                            // Only the first two tied participants of a group go to TieStatus, so
                            // a three-way tie still gives one line per group.
                            var tied = tieGroup.Take(2).ToArray();
                            issues.Add(group.Key + ": " + BW0300Scoring.TieStatus(current, tied[0], tied[1]));
                        }
                    }
                }
            }
            return issues;
        }

        /// <summary>
        /// The hub methods only name actions; ShowW1805Hub lays them out two per row in the given
        /// order.
        /// </summary>
        private void ShowW1805CompletionHub()
        {
            ShowW1805Hub("6.0 Wettkampf abschließen und sichern", new[] {
                Tuple.Create("6.1 Wettkampf vor Abschluss prüfen", new EventHandler(delegate { ShowW1805ClosureAudit(); })),
                Tuple.Create("6.2 Wettkampf abschließen", new EventHandler(delegate { CompleteCompetition(); })),
                Tuple.Create("6.3 Sicherung erstellen", new EventHandler(delegate { BackupData(); })),
                Tuple.Create("6.4 Sicherung prüfen und einlesen", new EventHandler(delegate { RestoreData(); }))
            });
        }

        private void ShowW1805MobileHub()
        {
            ShowW1805Hub("5.0 M-Daten, Import und Export", new[] {
                Tuple.Create("5.1 M-Daten importieren (.smx)", new EventHandler(delegate { ImportMobileSmx(); })),
                Tuple.Create("5.2 Importierte M-Daten anzeigen", new EventHandler(delegate { ShowImportedMobileData(); })),
                Tuple.Create("5.3 Daten als CSV exportieren", new EventHandler(delegate { ExportCsv(); })),
                Tuple.Create("Wettkämpfe außerhalb", new EventHandler(delegate { ShowW1101ExternalCompetitions(); })),
                Tuple.Create("Leistungsentwicklung", new EventHandler(delegate { ShowW1101PersonalDevelopment(); }))
            });
        }

        private void ShowW1805CatalogCenter()
        {
            ShowW1805Hub("4.0 Katalogzentrum", new[] {
                Tuple.Create("4.1 Verbände, Organisationen und Mitgliedschaften", new EventHandler(delegate { ShowW3MasterData(); })),
                Tuple.Create("4.2 Verbands- und Disziplinkatalog anzeigen", new EventHandler(delegate { ShowW1805CatalogBrowser(); })),
                Tuple.Create("4.3 Freie Disziplinen", new EventHandler(delegate { ShowCustomDisciplines(); })),
                Tuple.Create("4.4 Katalogergänzung importieren und prüfen", new EventHandler(delegate { ImportW1800CatalogContribution(); })),
                Tuple.Create("4.5 Katalogdaten prüfen", new EventHandler(delegate { ShowW1805CatalogAudit(); })),
                Tuple.Create("4.6 Freie Disziplinen austauschen", new EventHandler(delegate { ShowW6400DisciplineExchange(); })),
                Tuple.Create("4.7 " + BW0300ReferenceText.T("title"), new EventHandler(delegate { ShowBW0300ReferenceCatalogs(); }))
            });
        }

        /// <summary>
        /// Shows the discipline catalog read-only, sorted by federation, weapon type and code.
        /// </summary>
        private void ShowW1805CatalogBrowser()
        {
            using (Form f = new Form())
            {
                f.Text = "4.2 Verbands- und Disziplinkatalog anzeigen"; f.StartPosition = FormStartPosition.CenterParent; f.Size = new Size(1160, 720); f.MinimumSize = new Size(900, 560);
                var grid = NewGrid(); grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.BorderStyle = BorderStyle.None; grid.AccessibleDescription = "W_NO_UNIFORM_FRAME";
                grid.Columns.Add("Federation", "Verband"); grid.Columns.Add("Weapon", "Sportgeräteart"); grid.Columns.Add("Code", "Code"); grid.Columns.Add("Name", "Disziplin"); grid.Columns.Add("Distance", "Entfernung"); grid.Columns.Add("Series", "Serien"); grid.Columns.Add("Shots", "Schüsse je Serie"); grid.Columns.Add("Max", "Max. Ringwert je Schuss");
                // The maximum per shot shows up to two decimals, so 10.90 appears as 10.9.
                foreach (var d in disciplines.Values.OrderBy(x => x.Federation).ThenBy(x => x.WeaponType).ThenBy(x => x.Code)) grid.Rows.Add(d.Federation, d.WeaponType, d.Code, d.Name, d.Distance, d.SeriesCount, d.ShotsPerSeries, d.MaxPerShot.ToString("0.##"));
                f.Controls.Add(grid); W400ThemeManager.ShowDialogPrepared(f, this);
            }
        }

        private void ShowW1805CatalogAudit()
        {
            // Each kind of gap is counted separately, so a profile missing several fields counts
            // in each matching figure.
            int total = disciplines.Count, missingCode = disciplines.Values.Count(x => string.IsNullOrWhiteSpace(x.Code)), missingName = disciplines.Values.Count(x => string.IsNullOrWhiteSpace(x.Name)), missingFed = disciplines.Values.Count(x => string.IsNullOrWhiteSpace(x.Federation)), bad = disciplines.Values.Count(x => x.SeriesCount <= 0 || x.ShotsPerSeries <= 0 || x.MaxPerShot <= 0);
            // The warning icon depends only on a missing federation, code or name; incomplete
            // scoring values are reported but keep the information icon.
            W500Localization.ShowMessage("Katalogprofile: " + total + "\nFehlender Verband: " + missingFed + "\nFehlender Code: " + missingCode + "\nFehlender Name: " + missingName + "\nUnvollständige Wertungsangaben: " + bad, "4.5 Katalogdaten prüfen", MessageBoxButtons.OK, missingCode + missingName + missingFed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        private void ShowW1805AdministrationHub()
        {
            ShowW1805Hub("9.0 Verwaltung", new[] {
                Tuple.Create("9.1 Vereinsverzeichnis und Logos", new EventHandler(delegate { ShowClubDirectory(); })),
                Tuple.Create("9.2 Darstellung und Einstellungen", new EventHandler(delegate { ShowStandSettings(); })),
                Tuple.Create("9.3 Erweiterungsmodule und Funktionsschalter", new EventHandler(delegate { ShowW1800FeatureSettings(); })),
                Tuple.Create(W500Localization.ProgramText("9.4 Zweifachansicht - nur bei aktiviertem Funktionsschalter"), new EventHandler(delegate { ShowDualStandView(); })),
                Tuple.Create("9.5 Programm- und Datenverwaltung - kritischer Bereich", new EventHandler(delegate { ShowDataManagement(); })),
                Tuple.Create("9.6 " + W1102LeftLogo.T("ManageLogos"), new EventHandler(delegate { ShowW1103LogoAdministration(); })),
                Tuple.Create("9.7 E-Mail- und SMTP-Einstellungen", new EventHandler(delegate { ShowW2007CommunicationSettings(); })),
                Tuple.Create("9.8 BW-System, Wartung und Nachweise", new EventHandler(delegate { ShowW6400MaintenanceCenter(); })),
                Tuple.Create("Menü und Online-Updates", new EventHandler(delegate { W1101UiSettings.Show(this); })),
                Tuple.Create(BW1131StartupOptions.Text(BW1131StartupOption.OpenWinLuxOptionsWindow), new EventHandler(delegate { BW1131StartupOptions.ShowSelector(this); })),
                Tuple.Create(W1101LicenseWords.Title, new EventHandler(delegate { ShowW1101LicenseCenter(); }))
            });
        }

        /// <summary>
        /// Builds a modal hub with a header row, one row for every two actions and a back row; a
        /// null action list gives only the header and the back button.
        /// </summary>
        private void ShowW1805Hub(string title, IEnumerable<Tuple<string, EventHandler>> actions)
        {
            using (Form form = new Form())
            {
                var list = actions == null ? new List<Tuple<string, EventHandler>>() : actions.ToList();
                form.Text = title; form.StartPosition = FormStartPosition.CenterParent; form.Size = new Size(1040, 700); form.MinimumSize = new Size(860, 600);
                // The row count rounds up, e.g. 7 actions need 4 rows and 11 need 6; keeping at
                // least one row stops the percent styles from dividing by zero.
                int rows = Math.Max(1, (list.Count + 1) / 2);
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = rows + 2, Padding = new Padding(18), AutoScroll = false };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
                // The button rows share the height left between the fixed header and back rows
                // equally.
                for (int r = 0; r < rows; r++) layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / rows));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
                var header = new Label { Text = title, Dock = DockStyle.Fill, Height = 58, Font = new Font("Segoe UI", 16F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8) };
                layout.Controls.Add(header, 0, 0); layout.SetColumnSpan(header, 2);
                // Buttons fill the left column and then the right, moving to a new row after the
                // second, and only the first gets true as its last argument. Each wrapper calls
                // the handler of its own pair, and two labels are matched by exact text to
                // register navigation keys.
                int idx = 0, row = 1; foreach (var item in list) { var button = W1805HubButton(item.Item1, delegate(object sender, EventArgs e) { item.Item2(sender, e); }, row == 1 && idx == 0); layout.Controls.Add(button, idx, row); if (item.Item1 == "Wettkämpfe außerhalb") W1101UiSettings.RegisterNavigation(button, "external"); if (item.Item1 == "Leistungsentwicklung") W1101UiSettings.RegisterNavigation(button, "development"); idx++; if (idx > 1) { idx = 0; row++; } }
                // The back button spans both columns below all action rows and closes only this
                // hub.
                var back = W1805HubButton("← Zurück", delegate { form.Close(); }, false); layout.Controls.Add(back, 0, rows + 1); layout.SetColumnSpan(back, 2);
                form.Controls.Add(layout); W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Lists stored competitions newest first, and deletes the selected one after confirmation.
        /// </summary>
        private void ShowCompetitionManagementDialog()
        {
            using (Form f = new Form())
            {
                f.Text = "BW-01.21 Gespeicherte Wettkämpfe verwalten"; f.StartPosition = FormStartPosition.CenterParent; f.Size = new Size(820, 520);
                ListBox list = new ListBox { Dock = DockStyle.Fill, Font = new System.Drawing.Font("Segoe UI", 10F) };
                foreach (var rec in data.Competitions.OrderByDescending(x => x.Date)) list.Items.Add(rec);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft };
                Button close = MakeButton("Schließen", delegate { f.Close(); }, false), del = MakeButton("Ausgewählten Wettkampf endgültig löschen", null, false);
                del.BackColor = Color.FromArgb(254, 226, 226); del.ForeColor = Color.FromArgb(153, 27, 27);
                del.Click += delegate {
                    var selected = list.SelectedItem as CompetitionRecord; if (selected == null) return;
                    if (!W343DeletionSafety.Confirm(f, "Wettkampf endgültig löschen", selected.ToString(), "Abhängige Teilnehmer und Ergebnisse: " + (selected.Participants == null ? 0 : selected.Participants.Count))) return;
                    // If the deleted competition was the open one, NewCompetition(false) replaces
                    // it before the history is refreshed with the new current Id.
                    bool wasCurrent = current != null && current.Id == selected.Id;
                    // Removal goes by Id, so every stored entry with that Id is removed, and the
                    // change is saved before the views and the list are updated.
                    data.Competitions.RemoveAll(x => x != null && x.Id == selected.Id); SaveData(); if (wasCurrent) NewCompetition(false); RefreshHistory(current == null ? "" : current.Id); list.Items.Remove(selected);
                };
                // With right-to-left flow, the close button added first appears at the right edge.
                buttons.Controls.Add(close); buttons.Controls.Add(del); f.Controls.Add(list); f.Controls.Add(buttons); W400ThemeManager.ShowDialogPrepared(f, this);
            }
        }
    }
}
