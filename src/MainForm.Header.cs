/*
 * Builds the main form's header and rearranges its main grid to fit the window.
 * ApplyResponsiveLayout places the five group controls in mainLayout in one of two arrangements. A
 * portrait or narrow window gets two columns and three rows, and a wide one gets three columns and
 * two rows. Row heights come from the client height, and AutoScrollMinSize is set so the lower
 * sections can be scrolled to. Afterwards it rebuilds the series value inputs, right away during
 * the initial display or through QueueSeriesValueRebuild's restartable 90 ms timer. BuildHeader
 * assembles the logos, title, back button and the menu button grid with their context menus, and
 * LoadHeaderImage turns logo files into standalone bitmaps or null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace ZenneRia
{
    public partial class MainForm
    {
        /// <summary>
        /// Builds the full grid structure on the first call, when force is true, when orientation
        /// changes or when the grid does not hold five controls; otherwise it only recomputes row
        /// heights. It then triggers the series input rebuild whenever the structure was rebuilt.
        /// </summary>
        private void ApplyResponsiveLayout(bool force)
        {
            // Nothing is laid out before the window handle exists or while the form is being torn
            // down.
            if (!IsHandleCreated || IsDisposed || Disposing)
            {
                return;
            }

            // applyingResponsiveLayout is true only while a pass below is running, so a nested
            // call during that pass returns here instead of starting a second one.
            if (mainLayout == null || competitionGroupControl == null || applyingResponsiveLayout)
            {
                return;
            }

            // available is the client height minus 204, floored at 690. A client height of 1080
            // gives 876, and a client height of 800 gives 690 from the floor.
            const int headerReserve = 204;
            // Taller than wide, or narrower than 1500 pixels, selects the stacked arrangement. For
            // example, 1440×900 is narrow and 1920×1080 is wide.
            bool portraitOrNarrow = ClientSize.Height > ClientSize.Width || ClientSize.Width < 1500;
            int available = Math.Max(690, ClientSize.Height - headerReserve);
            // A control count other than 5 means the grid no longer holds the arrangement built
            // here, so it is rebuilt even without an orientation change.
            bool structureChanged = force || !lastResponsivePortraitOrNarrow.HasValue || lastResponsivePortraitOrNarrow.Value != portraitOrNarrow || mainLayout.Controls.Count != 5;
            applyingResponsiveLayout = true;
            // The guard flag and drawing suspension are set before the try, so the finally block
            // always undoes both.
            W400ThemeManager.SuspendDrawing(mainLayout);
            // Exactly one geometry pass.
            mainLayout.SuspendLayout();
            try
            {
                // A structural rebuild drops controls, columns and rows. Otherwise the existing
                // placement stays and only the row heights, which depend on available, are
                // replaced.
                if (structureChanged)
                {
                    mainLayout.Controls.Clear();
                    mainLayout.ColumnStyles.Clear();
                    mainLayout.RowStyles.Clear();
                }
                else
                {
                    mainLayout.RowStyles.Clear();
                }

                // The Percent row's share of the available height, which the scroll area below
                // keeps for BW-04 and BW-05 when the fixed rows take more than is available.
                int lowerShare;
                if (portraitOrNarrow)
                {
                    // Both rows are clamped to fixed ranges. With 876 available, 271 becomes 438
                    // and 402 becomes 580. Together they use 1018, more than is available, so the
                    // Percent row keeps its own share, 201, below them in the scroll area.
                    int completionHeight = Math.Max(438, Math.Min(558, (int)(available * 0.31)));
                    int upperHeight = Math.Max(580, Math.Min(700, (int)(available * 0.46)));
                    // lowerShare uses the unclamped products, not the clamped heights. With 690
                    // available: 690 − 213 − 317 = 160, while the rows themselves are clamped up
                    // to 438 and 580.
                    lowerShare = available - (int)(available * 0.31) - (int)(available * 0.46);
                    if (structureChanged)
                    {
                        // Two equal columns, so the group controls in row 0 and row 2 each get
                        // half the width.
                        mainLayout.ColumnCount = 2;
                        mainLayout.RowCount = 3;
                        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                    }
                    // Row order matches the placement below. Row 0 holds competition and
                    // discipline, row 1 holds entry across both columns, and row 2 holds
                    // participant and ranking, which take whatever height remains.
                    mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, completionHeight));
                    mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, upperHeight));
                    mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                    if (structureChanged)
                    {
                        mainLayout.Controls.Add(competitionGroupControl, 0, 0);
                        mainLayout.Controls.Add(disciplineGroupControl, 1, 0);
                        mainLayout.Controls.Add(entryGroupControl, 0, 1);
                        mainLayout.SetColumnSpan(entryGroupControl, 2);
                        mainLayout.Controls.Add(participantGroupControl, 0, 2);
                        // Spans are set explicitly even when they are 1, so a control's span never
                        // depends on the span it had in the other arrangement.
                        mainLayout.SetColumnSpan(participantGroupControl, 1);
                        mainLayout.Controls.Add(rankingGroupControl, 1, 2);
                        mainLayout.SetColumnSpan(rankingGroupControl, 1);
                    }
                }
                else
                {
                    // Only one fixed row in the wide arrangement: 68% of available, clamped to
                    // 590…704. With 876 available, 876 × 0.68 = 595.68 → 595, leaving lowerShare
                    // 281.
                    int upperHeight = Math.Max(590, Math.Min(704, (int)(available * 0.68)));
                    lowerShare = available - (int)(available * 0.68);
                    if (structureChanged)
                    {
                        mainLayout.ColumnCount = 3;
                        mainLayout.RowCount = 2;
                        // The three column percentages add up to 100.
                        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
                        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36F));
                        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
                    }
                    mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, upperHeight));
                    mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                    if (structureChanged)
                    {
                        // Row 0 holds competition, discipline and entry side by side. Row 1 holds
                        // participant across the first two columns and ranking in the third.
                        mainLayout.Controls.Add(competitionGroupControl, 0, 0);
                        mainLayout.SetColumnSpan(competitionGroupControl, 1);
                        mainLayout.Controls.Add(disciplineGroupControl, 1, 0);
                        mainLayout.SetColumnSpan(disciplineGroupControl, 1);
                        mainLayout.Controls.Add(entryGroupControl, 2, 0);
                        mainLayout.SetColumnSpan(entryGroupControl, 1);
                        mainLayout.Controls.Add(participantGroupControl, 0, 1);
                        mainLayout.SetColumnSpan(participantGroupControl, 2);
                        mainLayout.Controls.Add(rankingGroupControl, 2, 1);
                        mainLayout.SetColumnSpan(rankingGroupControl, 1);
                    }
                }

                // Mono's AutoScroll leaves docked panels out of the scroll area: the fixed rows
                // and the Percent row's share give its height, so BW-03 … BW-05 can be scrolled
                // to (W1805GoTo).
                float fixedRows = 0;
                // Only Absolute rows are summed; the Percent row enters through lowerShare
                // instead.
                foreach (RowStyle style in mainLayout.RowStyles) if (style.SizeType == SizeType.Absolute) fixedRows += style.Height;
                // Width 0 sets no horizontal minimum. Wide at 876 available gives 595 + 281 = 876
                // plus padding. Portrait at 690 gives 438 + 580 + 160 = 1178 plus padding, which
                // is taller than the space and so scrolls.
                mainLayout.AutoScrollMinSize = new Size(0, (int)fixedRows + lowerShare + mainLayout.Padding.Vertical);

                // Recorded at the end of the try so the next call can compare orientation against
                // this pass.
                lastResponsivePortraitOrNarrow = portraitOrNarrow;
            }
            finally
            {
                mainLayout.ResumeLayout(false);
                // Layout is resumed without an immediate pass and then run once explicitly after
                // all styles and controls are in place.
                mainLayout.PerformLayout();
                // The second argument is true only once the initial display is prepared and no
                // longer being prepared.
                W400ThemeManager.ResumeDrawing(mainLayout, initialDisplayPrepared && !preparingInitialDisplay);
                // Cleared in the finally block so an exception cannot leave the guard set and
                // block every later pass.
                applyingResponsiveLayout = false;
            }

            if (structureChanged || force)
            {
                // During the initial display the inputs are rebuilt synchronously, so they exist
                // when the form first paints. After that the rebuild goes through the timer.
                if (preparingInitialDisplay || !initialDisplayPrepared)
                {
                    RebuildSeriesValueInputs();
                }
                else
                {
                    QueueSeriesValueRebuild();
                }
            }
        }

        /// <summary>
        /// Debounces series input rebuilds. Each call restarts a 90 ms timer, so a burst of resize
        /// calls ends in a single rebuild 90 ms after the last one.
        /// </summary>
        private void QueueSeriesValueRebuild()
        {
            // Without the series panel or the count control there is nothing to rebuild yet.
            if (pnlSeriesValues == null || numSeriesCount == null)
            {
                return;
            }

            // The initial dashboard and app-menu returns must paint immediately.
            // Only live resizing is throttled.
            if (preparingInitialDisplay || !initialDisplayPrepared || !IsHandleCreated)
            {
                RebuildSeriesValueInputs();
                return;
            }

            // The timer is created once and reused. Its handler stops it first, so each queued
            // request fires at most one tick.
            if (seriesRebuildTimer == null)
            {
                seriesRebuildTimer = new Timer();
                seriesRebuildTimer.Interval = 90;
                seriesRebuildTimer.Tick += delegate
                {
                    seriesRebuildTimer.Stop();
                    // The form may start closing between queuing and the tick, and in that case
                    // the rebuild is skipped.
                    if (!IsDisposed && !Disposing)
                    {
                        RebuildSeriesValueInputs();
                    }
                };
            }

            // Stop followed by Start restarts the full interval, which gives the debounce.
            seriesRebuildTimer.Stop();
            seriesRebuildTimer.Start();
        }

        /// <summary>
        /// Does nothing if the participant draft check returns false. Otherwise it sets
        /// dashboardBackNavigationRequested before Close, so the flag is already set while the form
        /// closes.
        /// </summary>
        private void NavigateBackToDashboard()
        {
            if (!W1805ConfirmParticipantDraft("zum vorherigen Menü zurückkehren")) return;
            dashboardBackNavigationRequested = true;
            Close();
        }

        /// <summary>
        /// Returns a three-column header: left logo at 118 px, the title stack filling the middle,
        /// and the right logo at 118 px or 0 when there is none. As side effects it assigns the btn
        /// fields and serverHeaderButtons and registers the edit buttons.
        /// </summary>
        private Control BuildHeader()
        {
            // The right logo is loaded before the columns are defined because its presence decides
            // the third column's width.
            Image rightLogo = LoadHeaderImage(RightLogoFile);
            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.ColumnCount = 3;
            header.RowCount = 1;
            header.Padding = new Padding(12, 4, 12, 4);
            header.MinimumSize = new Size(0, 144);
            header.BackColor = Color.FromArgb(8, 10, 14);
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // A zero-width column collapses the right logo slot when no image could be loaded.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, rightLogo == null ? 0F : 118F));

            PictureBox leftLogo = new PictureBox();
            leftLogo.Dock = DockStyle.Fill;
            leftLogo.SizeMode = PictureBoxSizeMode.Zoom;
            leftLogo.Margin = new Padding(2, 3, 12, 3);
            leftLogo.BackColor = Color.Transparent; // W-18-00-10 PNG alpha pass-through.
            // LoadHeaderImage may return null, in which case the PictureBox simply shows nothing.
            leftLogo.Image = LoadHeaderImage(LeftLogoFile);
            leftLogo.AccessibleName = "BW-00.10 Vereinslogo links";
            W500Localization.SetToolTip(fieldToolTip, leftLogo, "BW-00.10 - Vereinslogo links" + Environment.NewLine + W1703EditionConfig.FixedHostClub + " – Software-Vereins-ID " + SoftwareClubId);
            header.Controls.Add(leftLogo, 0, 0);

            if (rightLogo != null)
            {
                PictureBox right = new PictureBox();
                right.Dock = DockStyle.Fill;
                right.SizeMode = PictureBoxSizeMode.Zoom;
                right.Margin = new Padding(6, 8, 2, 8);
                right.BackColor = Color.Transparent; // W-18-00-10 PNG alpha pass-through.
                right.BorderStyle = BorderStyle.None;
                right.Image = rightLogo;
                right.AccessibleName = "BW-00.50 Verbandslogo rechts";
                W500Localization.SetToolTip(fieldToolTip, right, "BW-00.50 - Verbandslogo rechts" + Environment.NewLine + RightLogoTooltip);
                header.Controls.Add(right, 2, 0);
            }

            // Stacks a 30 px title row above the navigation area, which fills the rest of the
            // height.
            TableLayoutPanel titleStack = new TableLayoutPanel();
            titleStack.Dock = DockStyle.Fill;
            titleStack.ColumnCount = 1;
            titleStack.RowCount = 2;
            titleStack.BackColor = Color.Transparent;
            titleStack.Margin = new Padding(0);
            titleStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            titleStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            TableLayoutPanel titleRow = new TableLayoutPanel();
            titleRow.Dock = DockStyle.Fill;
            titleRow.ColumnCount = 2;
            titleRow.RowCount = 1;
            titleRow.Margin = new Padding(0);
            titleRow.Padding = new Padding(0);
            titleRow.BackColor = Color.Transparent;
            // The title column sizes to the title text, so the version label gets the remaining
            // width and shortens itself with an ellipsis.
            titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            Label title = new Label();
            // UseMnemonic false shows an ampersand literally instead of treating it as an access
            // key.
            title.Dock = DockStyle.Fill; title.AutoSize = true; title.TextAlign = ContentAlignment.MiddleLeft; title.Font = new Font("Segoe UI", 14.5F, FontStyle.Bold); title.ForeColor = Color.White; title.Text = "BW-00  Bogensport-Manager - Wettkampf"; title.AccessibleName = "BW-00 Kopfbereich und Hauptmenü"; title.AutoEllipsis = false; title.UseMnemonic = false; title.Margin = new Padding(0, 0, 8, 0);
            Label versionInfo = new Label();
            // En dashes in the version text are replaced with hyphens before the text is joined
            // with the edition.
            versionInfo.Dock = DockStyle.Fill; versionInfo.TextAlign = ContentAlignment.MiddleLeft; versionInfo.ForeColor = Color.FromArgb(203, 213, 225); versionInfo.Font = new Font("Segoe UI", 6.75F, FontStyle.Regular); versionInfo.AutoEllipsis = true; versionInfo.UseMnemonic = false; versionInfo.Text = "- " + VersionText.Replace("–", "-") + " - " + EditionText;
            titleRow.Controls.Add(title, 0, 0);
            titleRow.Controls.Add(versionInfo, 1, 0);
            titleStack.Controls.Add(titleRow, 0, 0);

            TableLayoutPanel navigation = new TableLayoutPanel();
            // The back button takes column 0 and occupies only row 0, one third of the height. The
            // menu grid spans all three rows of column 1.
            navigation.Dock = DockStyle.Fill; navigation.ColumnCount = 2; navigation.RowCount = 3; navigation.Margin = new Padding(0); navigation.Padding = new Padding(0); navigation.BackColor = Color.Transparent;
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104F));
            navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int row = 0; row < 3; row++) navigation.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / 3F));
            TableLayoutPanel mainMenuGrid = new TableLayoutPanel();
            mainMenuGrid.Dock = DockStyle.Fill;
            mainMenuGrid.ColumnCount = 4;
            mainMenuGrid.RowCount = 3;
            // FixedSize limits the grid to its 4×3 = 12 cells. The menu list below holds 11
            // buttons, or 12 with the certificate creator, so it fits in both cases.
            mainMenuGrid.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            mainMenuGrid.AutoScroll = false;
            mainMenuGrid.Padding = new Padding(0);
            mainMenuGrid.BackColor = Color.Transparent;
            mainMenuGrid.Name = "WMainHeaderMenu";
            mainMenuGrid.Tag = "NoHorizontalScroll";
            mainMenuGrid.Margin = new Padding(4, 0, 0, 0);
            for (int menuColumn = 0; menuColumn < 4; menuColumn++)
            {
                mainMenuGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            }
            for (int menuRow = 0; menuRow < 3; menuRow++)
            {
                mainMenuGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / 3F));
            }
            // Only btnNew and btnSave from this group are placed in the grid. The others are kept
            // in fields and passed to RegisterEdit, and their actions are also reachable through
            // the context menus.
            btnNew = MakeHeaderButton("1.1 Neuer Wettkampf", delegate { NewCompetition(); }, false);
            btnSave = MakeHeaderButton("1.2 Wettkampfdaten speichern", delegate { SaveCurrentCompetition(); }, true);
            btnParameters = MakeHeaderButton("9.2 Darstellung und Einstellungen", delegate { ShowStandSettings(); }, false);
            btnRestore = MakeHeaderButton("6.4 Sicherung prüfen und einlesen", delegate { RestoreData(); }, false);
            btnExcelTemplate = MakeHeaderButton("2.3 Excel-Meldevorlage erstellen", delegate { CreateExcelRegistrationTemplate(); }, false);
            btnExcelImport = MakeHeaderButton("2.4 Excel-Meldung importieren", delegate { ImportExcelRegistration(); }, false);
            btnCustomDisciplines = MakeHeaderButton("4.3 Freie Disziplinen", delegate { ShowCustomDisciplines(); }, false);
            // btnCertificateCreator stays null when the certificate creator is disabled; the
            // placement loop skips null entries.
            btnCertificateCreator = CertificateCreatorEnabled ? MakeHeaderButton("10.0 Urkunden erstellen", delegate { ShowCertificateCreator(); }, false) : null;

            ContextMenuStrip membersMenu = new ContextMenuStrip();
            membersMenu.Items.Add("2.1 Mitglieder und gemeldete Starts", null, delegate { ShowMembersAndStarts(); });
            membersMenu.Items.Add("2.2 Digitaler BW-zu-BW-Starterlistenaustausch", null, delegate { ShowW1800StarterExchange(); });
            membersMenu.Items.Add("2.3 Excel-Meldevorlage erstellen", null, delegate { CreateExcelRegistrationTemplate(); });
            membersMenu.Items.Add("2.4 Excel-Meldung importieren", null, delegate { ImportExcelRegistration(); });

            ContextMenuStrip resultsMenu = new ContextMenuStrip();
            resultsMenu.Items.Add("3.1 Ergebniserfassung - BW-03", null, delegate { ShowW1805EntrySection(); });
            resultsMenu.Items.Add("3.2 Teilnehmer und Ergebnisse kontrollieren - BW-04", null, delegate { ShowW1805ControlSection(); });
            resultsMenu.Items.Add("3.3 Vorläufige Rangliste - BW-05", null, delegate { ShowW1805RankingSection(); });
            resultsMenu.Items.Add(new ToolStripSeparator());
            resultsMenu.Items.Add("3.4 Leistungszentrum und Mitgliedervergleich", null, delegate { ShowW1800PerformanceCenter(); });
            // The item text comes from BW0300KrhText.T, and the item is tagged NO_LOCALIZE.
            resultsMenu.Items.Add(new ToolStripMenuItem(BW0300KrhText.T("menu"), null, delegate { ShowBW0300KrhCasebook(); }) { Tag = "NO_LOCALIZE" });

            ContextMenuStrip mastersMenu = new ContextMenuStrip();
            mastersMenu.Items.Add("4.1 Verbände, Organisationen und Mitgliedschaften", null, delegate { ShowW3MasterData(); });
            mastersMenu.Items.Add("4.2 Verbands- und Disziplinkatalog anzeigen", null, delegate { ShowW1805CatalogBrowser(); });
            mastersMenu.Items.Add("4.3 Freie Disziplinen", null, delegate { ShowCustomDisciplines(); });
            mastersMenu.Items.Add("4.4 Katalogergänzung importieren und prüfen", null, delegate { ImportW1800CatalogContribution(); });
            mastersMenu.Items.Add("4.5 Katalogdaten prüfen", null, delegate { ShowW1805CatalogAudit(); });
            mastersMenu.Items.Add("4.6 Freie Disziplinen austauschen", null, delegate { ShowW6400DisciplineExchange(); });

            ContextMenuStrip mobileMenu = new ContextMenuStrip();
            mobileMenu.Items.Add("5.1 M-Daten importieren (.smx)", null, delegate { ImportMobileSmx(); });
            mobileMenu.Items.Add("5.2 Importierte M-Daten anzeigen", null, delegate { ShowImportedMobileData(); });
            mobileMenu.Items.Add("5.3 Daten als CSV exportieren", null, delegate { ExportCsv(); });

            ContextMenuStrip closeMenu = new ContextMenuStrip();
            closeMenu.Items.Add("6.1 Wettkampf vor Abschluss prüfen", null, delegate { ShowW1805ClosureAudit(); });
            closeMenu.Items.Add("6.2 Wettkampf abschließen", null, delegate { CompleteCompetition(); });
            closeMenu.Items.Add(new ToolStripSeparator());
            closeMenu.Items.Add("6.3 Sicherung erstellen", null, delegate { BackupData(); });
            closeMenu.Items.Add("6.4 Sicherung prüfen und einlesen", null, delegate { RestoreData(); });

            ContextMenuStrip printMenu = new ContextMenuStrip();
            printMenu.Items.Add("7.1 Rangliste drucken oder als PDF ausgeben", null, delegate { PrintRanking(); });
            printMenu.Items.Add("7.2 Daten als CSV exportieren", null, delegate { ExportCsv(); });

            ContextMenuStrip administrationMenu = new ContextMenuStrip();
            administrationMenu.Items.Add("9.1 Vereinsverzeichnis und Logos", null, delegate { ShowClubDirectory(); });
            administrationMenu.Items.Add("9.2 Darstellung und Einstellungen", null, delegate { ShowStandSettings(); });
            administrationMenu.Items.Add("9.3 Erweiterungsmodule und Funktionsschalter", null, delegate { ShowW1800FeatureSettings(); });
            administrationMenu.Items.Add(W500Localization.ProgramText("9.4 Zweifachansicht - nur bei aktiviertem Funktionsschalter"), null, delegate { ShowDualStandView(); });
            administrationMenu.Items.Add(new ToolStripSeparator());
            administrationMenu.Items.Add("9.5 Programm- und Datenverwaltung - kritischer Bereich", null, delegate { ShowDataManagement(); });
            administrationMenu.Items.Add("9.6 " + W1102LeftLogo.T("ManageLogos"), null, delegate { ShowW1103LogoAdministration(); });
            administrationMenu.Items.Add("9.7 E-Mail- und SMTP-Einstellungen", null, delegate { ShowW2007CommunicationSettings(); });
            administrationMenu.Items.Add("9.8 BW-System, Wartung und Nachweise", null, delegate { ShowW6400MaintenanceCenter(); });
            // Each menu built so far is themed here; helpMenu is created afterwards and themed
            // separately.
            W400ThemeManager.ApplyMenu(membersMenu);
            W400ThemeManager.ApplyMenu(resultsMenu);
            W400ThemeManager.ApplyMenu(mastersMenu);
            W400ThemeManager.ApplyMenu(mobileMenu);
            W400ThemeManager.ApplyMenu(closeMenu);
            W400ThemeManager.ApplyMenu(administrationMenu);
            W400ThemeManager.ApplyMenu(printMenu);
            ContextMenuStrip helpMenu = new ContextMenuStrip();
            helpMenu.Items.Add("BW-11-00-00 Hilfe und Dokumentation", null, delegate { ShowHelpCenter(); });
            helpMenu.Items.Add(new ToolStripSeparator());
            helpMenu.Items.Add("11.6 Feldkennungen und Feldhilfe", null, delegate { ShowFieldHelpOverview(); });
            helpMenu.Items.Add("11.7 Programm-Historie", null, delegate { ShowProgramHistory(); });
            helpMenu.Items.Add("11.8 Nach Updates suchen", null, delegate { CheckForUpdates(); });
            helpMenu.Items.Add("11.9 Qualitätsprüfung und Prüfbericht", null, delegate { ShowQualityAudit(); });
            helpMenu.Items.Add(new ToolStripSeparator());
            helpMenu.Items.Add("11.10 Info und Programmstand", null, delegate { ShowDevelopmentInfo(); });
            helpMenu.Items.Add("11.11 In eigener Sache", null, delegate { W5222StartupSecurity.ShowOwnMatter(this); });
            helpMenu.Items.Add("11.12 Rechtliches und Copyright", null, delegate { ShowW1703LegalNotice(); });
            helpMenu.Items.Add("11.13 Laufzeit und Freischaltung", null, delegate { ShowW1703LicenseDialog(); });
            W400ThemeManager.ApplyMenu(helpMenu);

            // The back button is given the same fill sizing as the menu buttons, with a smaller
            // left margin.
            Button btnBack = MakeHeaderButton("← Zurück", delegate { NavigateBackToDashboard(); }, false);
            btnBack.Name = "WMainHeaderBack";
            btnBack.AccessibleName = "Zurück zum vorherigen Menü";
            btnBack.AutoSize = false;
            btnBack.MinimumSize = Size.Empty;
            btnBack.Dock = DockStyle.Fill;
            btnBack.Margin = new Padding(0, 1, 4, 1);
            navigation.Controls.Add(btnBack, 0, 0);
            // List order decides grid position: column = index % 4, row = index / 4. For example,
            // 9.0 at index 9 lands at column 1, row 2. Help at index 11 lands at column 3, row 2,
            // or at index 10 (column 2, row 2) without the certificate creator.
            List<Button> menuButtons = new List<Button>
            {
                btnNew,
                btnSave,
                MakeHeaderMenuButton("2.0 Mitglieder, Starts und Meldungen", membersMenu),
                MakeHeaderMenuButton("3.0 Ergebnisse und Auswertungen", resultsMenu),
                MakeHeaderMenuButton("4.0 Katalogzentrum", mastersMenu),
                MakeHeaderMenuButton("5.0 M-Daten, Import und Export", mobileMenu),
                MakeHeaderMenuButton("6.0 Wettkampf abschließen und sichern", closeMenu),
                MakeHeaderMenuButton("7.0 Druck, PDF und CSV", printMenu),
                MakeHeaderButton("8.0 Einladungen und Vereinskommunikation", delegate { ShowW2007InvitationCenter(); }, false),
                MakeHeaderMenuButton("9.0 Verwaltung", administrationMenu)
            };
            if (btnCertificateCreator != null)
            {
                menuButtons.Add(btnCertificateCreator);
            }
            menuButtons.Add(MakeHeaderMenuButton("11.0 Hilfe und Dokumentation", helpMenu));
            // 2.0, 4.0, 5.0, 6.0, 8.0, 9.0 and 10.0 stay server tasks (ApplyNetworkRoleToUi).
            serverHeaderButtons = new List<Button> { menuButtons[2], menuButtons[4], menuButtons[5], menuButtons[6], menuButtons[8], menuButtons[9], btnCertificateCreator };
            for (int menuIndex = 0; menuIndex < menuButtons.Count; menuIndex++)
            {
                Button menuButton = menuButtons[menuIndex];
                // Skips the null certificate creator, so a disabled creator leaves no gap in the
                // grid.
                if (menuButton == null) continue;
                menuButton.AutoSize = false;
                menuButton.MinimumSize = Size.Empty;
                menuButton.Dock = DockStyle.Fill;
                menuButton.Margin = new Padding(3, 1, 3, 1);
                mainMenuGrid.Controls.Add(menuButton, menuIndex % 4, menuIndex / 4);
            }
            navigation.Controls.Add(mainMenuGrid, 1, 0);
            navigation.SetRowSpan(mainMenuGrid, 3);
            titleStack.Controls.Add(navigation, 0, 1);
            header.Controls.Add(titleStack, 1, 0);

            // The edit registration covers the field buttons, including those that are only
            // reachable through fields, and the certificate creator entry even when it is null.
            RegisterEdit(new Control[]
            {
                btnNew, btnSave, btnParameters,
                btnRestore, btnExcelTemplate, btnExcelImport, btnCustomDisciplines,
                btnCertificateCreator
            });

            return header;
        }

        /// <summary>
        /// Resolves the right logo, or a blank name, through W1703RightLogo.Resolve with
        /// DataSubfolder; any other name is resolved against the application base directory. It
        /// returns null when there is no path, no file or any exception.
        /// </summary>
        private Image LoadHeaderImage(string fileName)
        {
            try
            {
                string path;
                if (string.IsNullOrWhiteSpace(fileName) || string.Equals(fileName, RightLogoFile, StringComparison.OrdinalIgnoreCase))
                {
                    path = W1703RightLogo.Resolve(DataSubfolder, fileName);
                }
                else
                {
                    path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                }

                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                {
                    return null;
                }

                // Image.FromFile keeps the file open while the image lives. Copying into a new
                // image and disposing the loaded one in the using block releases the file, so the
                // returned image stands alone.
                using (Image image = Image.FromFile(path))
                {
                    // Only a name equal to RightLogoFile, ignoring case, goes through PrepareLogo;
                    // every other name gets a plain Bitmap copy.
                    if (string.Equals(fileName, RightLogoFile, StringComparison.OrdinalIgnoreCase))
                    {
                        return W1810LogoTransparency.PrepareLogo(image, 1600, 1600);
                    }

                    return new Bitmap(image);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
