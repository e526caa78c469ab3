using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using ThemeDefinition = ZenneRia.W400ThemeManager.ThemeDefinition;

namespace ZenneRia
{
    internal sealed class W400DashboardForm : Form
    {
        /// <summary>
        /// Shown in the footer only after passing through ProgramText in
        /// UpdateStartPageHeaderTexts, so the visible footer is the localized form of this
        /// constant; its wrapped height decides the footer row height in
        /// RequiredCopyrightFooterHeight.
        /// </summary>
        private const string CopyrightBaseText = "© 2026 Fenridor - Software – Urheber und Rechteinhaber. Alle Rechte vorbehalten.";

        /// <summary>
        /// Builds new ThemeDefinition objects field by field from the theme manager's definitions,
        /// and the form reads its colors from this array afterwards. themeIndex indexes it: cycling
        /// uses the index modulo the array length, and most readers clamp the index to the array
        /// bounds before using it.
        /// </summary>
        private readonly ThemeDefinition[] themes = Enumerable.Range(0, W400ThemeManager.ThemeCount)
            .Select(index => W400ThemeManager.DefinitionAt(index))
            .Select(t => new ThemeDefinition { Name = t.Name, Background = t.Background, Surface = t.Surface, SurfaceAlt = t.SurfaceAlt, Accent = t.Accent, Text = t.Text, Muted = t.Muted }).ToArray();

        /// <summary>
        /// One start-page tile. Number is formatted by the numbering helper into the page number at
        /// the tile's lower right, Title and Description are the two text rows, and Target is the
        /// route key handed to ActivateTile and to the navigation registry.
        /// </summary>
        private sealed class DashboardEntry
        {
            public String Number;
            public String Title;
            public String Description;
            public String Target;

            public DashboardEntry(String number, String title, String description, String target)
            {
                Number = number;
                Title = title;
                Description = description;
                Target = target;
            }
        }

        /// <summary>
        /// Eleven tiles. The three layout builders pick them by Number through Entry, and the
        /// column span in BuildCompactLayout depends on the count being eleven. ActivateTile
        /// matches the Target values case-insensitively: "main" opens the full workspace, "catalog"
        /// opens a local dialog, and the rest, help included, end in the hidden route host.
        /// </summary>
        private readonly DashboardEntry[] wEntries = new[]
        {
            new DashboardEntry("1.0", "Wettkampf anlegen und bearbeiten", "BW-01 und BW-02: Grunddaten, Disziplin und Wertung", "main"),
            new DashboardEntry("2.0", "Mitglieder, Starts und Meldungen", "Mitglieder, Mannschaften, BW-zu-BW-Nennungen und Excel-Meldungen", "nominations"),
            new DashboardEntry("3.0", "Ergebnisse und Auswertungen", "BW-03 bis BW-05, Leistungszentrum und Mitgliedervergleich", "analysis"),
            new DashboardEntry("4.0", "Katalogzentrum", "Verbände, Disziplinen, freie Einträge, Ergänzungen und Prüfung", "catalog"),
            new DashboardEntry("5.0", "M-Daten, Import und Export", "SMX-Import, importierte M-Daten und CSV-Export", "mobile"),
            new DashboardEntry("6.0", "Wettkampf abschließen und sichern", "Abschlussprüfung, Status, Sicherung und Wiederherstellung", "finish"),
            new DashboardEntry("7.0", "Druck, PDF und CSV", "Ranglisten ausgeben und Daten exportieren", "output"),
            new DashboardEntry("8.0", "Einladungen und Vereinskommunikation", "Vereine auswählen, Einladungen erstellen, optional versenden und Rückmeldungen führen", "communications"),
            new DashboardEntry("9.0", "Verwaltung", "Vereine, Logos, Einstellungen, Module und Datenverwaltung", "administration"),
            new DashboardEntry("10.0", "Urkunden erstellen", "Urkunden, Vorlagen, Texte, Logos und Seriendruck", "certificates"),
            new DashboardEntry("11.0", "Hilfe und Dokumentation", "Flyer, Feldhilfe, Historie, Updates und Rechtliches", "help")
        };

        /// <summary>
        /// Index 0 selects BuildModernLayout, 1 BuildCompactLayout and 2 BuildWorkflowLayout in
        /// RebuildLayout; the names only feed the layout button caption, and LoadSettings clamps a
        /// stored index to this array's range.
        /// </summary>
        private readonly String[] layoutNames = new[] { "Standard", "Kompakt", "Arbeitsablauf" };

        /// <summary>
        /// These five lists record the controls each layout build creates, so ApplyTheme can
        /// recolor them without walking the control tree; RebuildLayout empties all five before
        /// building, so they only ever hold controls of the current layout.
        /// </summary>
        private readonly List<Panel> tiles = new List<Panel>();
        private readonly List<Label> primaryLabels = new List<Label>();
        private readonly List<Label> secondaryLabels = new List<Label>();
        private readonly List<Panel> groupPanels = new List<Panel>();
        private readonly List<Label> groupTitleLabels = new List<Label>();

        private TableLayoutPanel root;
        private CenteredHeaderPanel header;
        private TableLayoutPanel tileGrid;
        private TableLayoutPanel footerGrid;
        private Label titleLabel;
        private Label subtitleLabel;
        private Label versionLabel;
        private Font startPageTitleFont;
        private Font startPageSubtitleFont;
        private Font startPageVersionFont;
        private Label footerLabel;
        private Label osLabel;
        private RoundedBorderPanel copyrightPanel;
        private Button themeButton;
        private Button languageButton;
        private Button layoutButton;
        private Button networkButton;
        private Button exitButton;
        /// <summary>
        /// True only while the exit button's own Close call runs, which lets OnFormClosing skip the
        /// confirmation prompt for that path.
        /// </summary>
        private bool explicitExitRequested;
        private PictureBox leftLogoBox;
        private PictureBox rightLogoBox;
        private TableLayoutPanel leftSelectorGrid;
        private TableLayoutPanel rightSelectorGrid;
        /// <summary>
        /// The tile that currently carries the accent-tinted hover fill, or null. RebuildLayout
        /// resets it because the old tiles leave the grid.
        /// </summary>
        private RoundedTilePanel hoveredTile;
        /// <summary>
        /// Created on first use by GetReusableRouteHost and reused for every route; it is hidden
        /// after each use instead of closed, and released only when the dashboard closes.
        /// </summary>
        private MainForm reusableRouteHost;
        private Timer networkUiTimer;
        /// <summary>
        /// The last-network fields hold what UpdateNetworkHeader rendered last time; when role,
        /// client count, language index and status text all match, the once-per-second call returns
        /// before rebuilding the caption or triggering a resize.
        /// </summary>
        private String lastNetworkStatusMessage = String.Empty;
        private Boolean networkHeaderStateInitialized;
        private W6100NetworkRole lastNetworkRole;
        private Int32 lastNetworkClientCount;
        private Int32 lastNetworkLanguageIndex;
        /// <summary>
        /// Server data generation whose shared data already passed normalization in LoadSharedData.
        /// Starting at -1 makes the first load normalize unless the multi-user layer reports -1 as
        /// its generation.
        /// </summary>
        private Int64 normalizedSharedGeneration = -1;

        /// <summary>
        /// Remembers how ConfigureReusableRouteHost last set up the host: as a transparent owner
        /// for routes or as the visible maximized workspace. A newly created host starts as
        /// Unconfigured.
        /// </summary>
        private enum ReusableRouteHostPresentation { Unconfigured, RouteOwner, MainWorkspace }
        private ReusableRouteHostPresentation reusableRouteHostPresentation;

        private int languageIndex; // 0 = Deutsch
        private int themeIndex;
        private int layoutIndex;
        private String settingsFile;

        private TableLayoutPanel w1130GuideBar;
        private Label w1130GuideCaption;
        private Button w1130GuideButton;
        /// <summary>
        /// Time of the last license reread; the timer path rereads only when at least one minute
        /// has passed since then, while forced refreshes always reread.
        /// </summary>
        private DateTime w1130GuideLastReadUtc;
        /// <summary>
        /// Set for the whole duration of a refresh, so a nested call made while the refresh resizes
        /// or relays out the form returns at once.
        /// </summary>
        private Boolean w1130GuideRefreshing;
        /// <summary>
        /// Nullable so the first refresh always counts as a state change and updates the window
        /// title; afterwards the title is rewritten only when the state differs.
        /// </summary>
        private W1130GuideState? w1130GuideLastState;

        /// <summary>
        /// The steps run in a fixed order: controls first, because LoadSettings needs the settings
        /// path set there, then multi-user and localization, then the client gate, and only then
        /// theming, layout, the network role and the timer.
        /// </summary>
        public W400DashboardForm()
        {
            InitializeDashboard();
            // Binds the multi-user layer to the competition file and the shared data file of this
            // edition's data folder; the client gate below queries its pairing state.
            W6100MultiUser.Initialize(W1703DataSeparation.WCompetitionFile(W400Edition.DataSubfolder), W1703DataSeparation.SharedFile(W400Edition.DataSubfolder));
            LoadSettings();
            // Localization starts from the stored index, then the index is read back so
            // languageIndex matches whatever language the localization layer actually activated.
            W500Localization.Initialize(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), languageIndex);
            languageIndex = W500Localization.CurrentIndex;
            // Client-role editions may not run alone: without a stored pairing code the code
            // dialog opens, and cancelling it throws, so the form is never shown.
            if (W1703EditionConfig.RequiresClientRole)
            {
                if (!W6100MultiUser.HasClientPairingCode && !PromptForClientPairingCode(this))
                {
                    throw new W6100W2StartupBlockedException(
                        "BW2 kann nicht allein starten.");
                }
                String clientStartupMessage;
                // A stored code is not enough; a failed connection at startup also throws, with
                // the multi-user layer's message as the exception text.
                if (!W6100MultiUser.RequireClientConnectionAtStartup(out clientStartupMessage))
                {
                    throw new W6100W2StartupBlockedException(clientStartupMessage);
                }
            }
            // The manager's theme is set before the first build; ApplyTheme sets it again from the
            // same index during RebuildLayoutAndApplyTheme.
            W400ThemeManager.SetTheme(themeIndex);
            W5210ControlNumbering.SetEnabled(true);
            W400ThemeManager.StartWatcher();
            // First build of tiles and colors. The tile grid has no window handle yet, so
            // RebuildLayoutAndApplyTheme skips drawing suspension on this call.
            RebuildLayoutAndApplyTheme();
            // Editions without the client requirement start their configured role here; client
            // editions were already connected by the gate above.
            if (!W1703EditionConfig.RequiresClientRole)
            {
                W6100MultiUser.StartConfiguredRole();
            }
            // Gives the network button its caption before the first timer tick, which comes one
            // second later.
            UpdateNetworkHeader();
            // A Windows Forms timer, so each tick runs on the UI thread and may touch controls
            // directly. Passing false to the guide refresh limits license rereads to one per
            // minute.
            networkUiTimer = new Timer { Interval = 1000 };
            networkUiTimer.Tick += delegate
            {
                UpdateNetworkHeader();
                ShowNetworkNotifications();
                RefreshW1130ActivationGuide(false);
            };
            networkUiTimer.Start();
            // The guide bar is created after the first build; InitializeW1130ActivationGuide
            // reorders it against root so it docks above the start page.
            InitializeW1130ActivationGuide();
            W5209ResponsiveLayout.Attach(this);
            // Each resize recomputes header, footer and tile sizes; InitializeW1130ActivationGuide
            // adds a second resize handler for the guide bar.
            Resize += delegate
            {
                ApplyStartPageSizing();
            };
            // Sizing runs again once the form is shown, so sizes use the client area of the shown
            // maximized window; the startup security check and the edition notice then get the
            // visible form as owner.
            Shown += delegate 
            {
                ApplyStartPageSizing();
                W5222StartupSecurity.Run(W400Edition.DataSubfolder, this);
                W6105EditionNotice.ShowIfRequired(W400Edition.DataSubfolder, this);
            };
        }

        /// <summary>
        /// Creates every fixed control of the start page once; tiles are added later by the layout
        /// builders, and texts and sizes are finished by UpdateHeaderSelectors,
        /// UpdateStartPageHeaderTexts and ApplyStartPageSizing.
        /// </summary>
        private void InitializeDashboard()
        {
            // No culture-dependent native .NET strings inside the fixed BW start-page title.
            Text = W500Localization.ProgramText("Bogensport-Manager Wettkampf - ") + W400Edition.VersionText;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(980, 700);
            // DPI scaling plus double buffering, since resizing changes many fonts and bounds at
            // once and every change repaints.
            AutoScaleMode = AutoScaleMode.Dpi;
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            UpdateStyles();
            Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);

            // The data folder is created here so SaveSettings can write the ini file even on a
            // first start.
            String dataFolder = W1703DataSeparation.DataRoot(W400Edition.DataSubfolder);
            Directory.CreateDirectory(dataFolder);
            settingsFile = Path.Combine(dataFolder, "dashboard-w5201.ini");

            // Three rows: header, tiles, footer. The absolute header and footer heights here are
            // starting values; ApplyStartPageSizing overwrites rows 0, 1 and 2 on every pass.
            root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 380F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));
            Controls.Add(root);

            header = new CenteredHeaderPanel { Dock = DockStyle.Fill, Padding = new Padding(8) };

            // The form owns these three fonts; FitStartPageHeaderFont swaps them for fitted sizes
            // and DisposeStartPageHeaderFonts releases them after the form closes.
            startPageTitleFont = new Font("Segoe UI", 30F, FontStyle.Bold, GraphicsUnit.Point);
            startPageSubtitleFont = new Font("Segoe UI", 30F, FontStyle.Bold, GraphicsUnit.Point);
            startPageVersionFont = new Font("Segoe UI", 15F, FontStyle.Bold, GraphicsUnit.Point);

            titleLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Wettkampf-Manager",
                Font = startPageTitleFont,
                AutoEllipsis = true,
                Tag = "NO_LOCALIZE;NO_NUMBER"
            };

            versionLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = StartPageVersionText(W400Edition.EditionText),
                Font = startPageVersionFont,
                AutoEllipsis = true,
                Tag = "NO_LOCALIZE;NO_NUMBER"
            };

            subtitleLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "für Bogen- und Armbrustschützen",
                Font = startPageSubtitleFont,
                AutoEllipsis = true,
                Tag = "NO_LOCALIZE;NO_NUMBER"
            };

            header.Controls.Add(titleLabel);

            // Der linke Kreis steht auf der Startseite straff zwischen dem
            // äußeren Seitenrand und dem mittleren Titelbereich. Das Logo bleibt quadratisch;
            // die Titelbreite richtet sich ausschließlich nach diesem freien Platz.
            leftLogoBox = CreateLeftLogo();
            header.Controls.Add(leftLogoBox);

            header.Controls.Add(versionLabel);
            rightLogoBox = CreateRightLogo();
            header.Controls.Add(rightLogoBox);
            header.Controls.Add(subtitleLabel);
            // The order is positional: CenteredHeaderPanel lays out index 0 as the top text row,
            // index 1 as the middle block and index 2 as the bottom row, so title, version and
            // subtitle must stay in this order.
            header.CenterLabels = new[] { titleLabel, versionLabel, subtitleLabel };
            header.LeftLogo = leftLogoBox;
            header.RightLogo = rightLogoBox;

            // Both grids have four 25% rows; only rows 1 and 2 receive buttons, and
            // ApplyStartPageSizing turns exactly those two rows into fixed heights.
            leftSelectorGrid = CreateHeaderSelectorGrid();
            rightSelectorGrid = CreateHeaderSelectorGrid();

            // The texts passed here are placeholders; UpdateHeaderSelectors and
            // UpdateNetworkHeader replace them with two-line captions.
            themeButton = MakeHeaderButton("Farbe: Grün");
            languageButton = MakeHeaderButton("Sprache: Deutsch");
            layoutButton = MakeHeaderButton("Layout: Standard");
            networkButton = MakeHeaderButton("Betrieb: Einzelplatz");
            themeButton.Tag = "NO_LOCALIZE;NO_NUMBER;NO_ELLIPSIS";
            languageButton.Tag = "NO_LOCALIZE;NO_NUMBER;NO_ELLIPSIS";
            layoutButton.Tag = "NO_LOCALIZE;NO_NUMBER;NO_ELLIPSIS";
            networkButton.Tag = "NO_LOCALIZE;NO_NUMBER;NO_ELLIPSIS";
            // UseMnemonic off keeps an ampersand in a localized caption as a literal character
            // instead of an access-key marker.
            foreach (Button selectorButton in new[] { themeButton, languageButton, layoutButton, networkButton })
            {
                selectorButton.FlatAppearance.BorderSize = 1;
                selectorButton.UseMnemonic = false;
            }
            // The menu is cleared and refilled every time it opens, so its single entry and its
            // colors follow the current language and theme; it is disposed together with the theme
            // button it belongs to.
            ContextMenuStrip introMenu = new ContextMenuStrip();
            introMenu.Opening += (sender, menuEvent) =>
            {
                introMenu.Items.Clear();
                introMenu.Items.Add(BW1131StartupOptions.Text(0), null, (s, e) =>
                    BW1131StartupOptions.ShowSelector(this));
                W400ThemeManager.ApplyMenu(introMenu);
            };
            themeButton.ContextMenuStrip = introMenu;
            themeButton.Disposed += delegate { introMenu.Dispose(); };

            // Cycles the theme; with six themes, for instance, index 5 wraps to 0. Only colors
            // change, so tiles are recolored in place and not rebuilt; sizing reruns because the
            // new caption can change the selector width.
            themeButton.Click += delegate { themeIndex = (themeIndex + 1) % themes.Length; SaveSettings(); ApplyTheme(); ApplyStartPageSizing(); };
            // A language switch rebuilds the whole layout, so localization is applied again to
            // freshly built tiles, groups and header texts.
            languageButton.Click += delegate 
            { 
                languageIndex = (languageIndex + 1) % W500Localization.LanguageCount; 
                W500Localization.SetLanguage(languageIndex);
                SaveSettings();
                RebuildLayoutAndApplyTheme();
            };
            // The layout index cycles 0, 1, 2, 0 and the grid is rebuilt with the matching
            // builder.
            layoutButton.Click += delegate { layoutIndex = (layoutIndex + 1) % layoutNames.Length; SaveSettings(); RebuildLayoutAndApplyTheme(); };
            // Refreshes the caption right after the dialog instead of waiting up to a second for
            // the timer.
            networkButton.Click += delegate
            {
                ShowNetworkRoleDialog(this);
                UpdateNetworkHeader();
            };
            // Rows 1 and 2 of each grid; rows 0 and 3 stay empty.
            leftSelectorGrid.Controls.Add(themeButton, 0, 1);
            leftSelectorGrid.Controls.Add(languageButton, 0, 2);
            rightSelectorGrid.Controls.Add(layoutButton, 0, 1);
            rightSelectorGrid.Controls.Add(networkButton, 0, 2);

            header.Controls.Add(leftSelectorGrid);
            header.Controls.Add(rightSelectorGrid);
            header.LeftSelectors = leftSelectorGrid;
            header.RightSelectors = rightSelectorGrid;
            // Docking is switched off for all header children because CenteredHeaderPanel places
            // them with SetBounds; with Dock = Fill the layout engine would stretch each child
            // over the whole panel.
            foreach (Control ctrl in header.Controls)
            {
                ctrl.Dock = DockStyle.None;
            }
            // Selectors are raised above logos and labels so they paint on top wherever bounds
            // overlap on narrow windows.
            leftSelectorGrid.BringToFront();
            rightSelectorGrid.BringToFront();

            root.Controls.Add(header, 0, 0);

            // FixedSize makes adding a control outside the declared rows and columns fail instead
            // of growing the grid, so each builder must set ColumnCount and RowCount large enough
            // for every tile it places.
            tileGrid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 8, 0), Margin = new Padding(0), GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            root.Controls.Add(tileGrid, 0, 1);

            // Die Copyright-Leiste folgt demselben Gestaltungsprinzip
            // und ihre Mitte bleibt gegenüber der Dashboard-Mitte ausgerichtet.
            footerGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0), Padding = new Padding(8, 0, 8, 8) };
            footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The exit column starts at 180 px and is widened in ApplyStartPageSizing to the
            // measured exit caption plus 56 px.
            footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            footerGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            copyrightPanel = new CopyrightBorderPanel { Dock = DockStyle.Fill, Margin = new Padding(19, 0, 19, 0), Padding = new Padding(14, 4, 14, 4), Radius = 12, BorderWidth = 4.8F };
            footerLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(0), Font = new Font("Segoe UI", 12.6F, FontStyle.Bold), Text = CopyrightBaseText }; footerLabel.Tag = "NO_LOCALIZE;NO_NUMBER;NO_ELLIPSIS"; footerLabel.AutoSize = false; footerLabel.AutoEllipsis = false; footerLabel.UseCompatibleTextRendering = false;
            osLabel = new Label { Visible = false };
            copyrightPanel.Controls.Add(footerLabel);

            footerGrid.Controls.Add(copyrightPanel, 0, 0);

            // The exit text is set later by UpdateHeaderSelectors; the fixed Name matches the code
            // on its first caption line.
            exitButton = MakeHeaderButton(String.Empty);
            exitButton.Name = "BW-00-00-85";
            exitButton.Tag = "NO_LOCALIZE;NO_NUMBER;NO_ELLIPSIS";
            exitButton.UseMnemonic = false;
            exitButton.TextAlign = ContentAlignment.MiddleCenter;
            exitButton.Margin = new Padding(8, 6, 19, 6);
            // The flag is cleared in finally so that a close vetoed later in OnFormClosing, for
            // example by the server check, leaves the next close attempt asking for confirmation
            // again.
            exitButton.Click += delegate
            {
                explicitExitRequested = true;
                try { Close(); }
                finally { explicitExitRequested = false; }
            };
            footerGrid.Controls.Add(exitButton, 1, 0);

            root.Controls.Add(footerGrid, 0, 2);

            // Cleanup after closing: the timer is stopped and disposed first so no further tick
            // updates the header or guide during teardown, then usage statistics are flushed,
            // settings written, the route host released and the header fonts disposed.
            FormClosed += delegate
            {
                if (networkUiTimer != null)
                {
                    networkUiTimer.Stop();
                    networkUiTimer.Dispose();
                    networkUiTimer = null;
                }
                W1703UsageStatistics.Flush();
                SaveSettings();
                DisposeReusableRouteHost();
                DisposeStartPageHeaderFonts();
            };
        }

        /// <summary>
        /// Returns the smallest rectangle holding every pixel with non-zero alpha, scanning with
        /// GetPixel, so cost grows with width times height. A fully transparent bitmap leaves right
        /// at -1, and then the full bitmap bounds are returned.
        /// </summary>
        private Rectangle FindVisibleLogoBounds(Bitmap bitmap)
        {
            Int32 left = bitmap.Width;
            Int32 top = bitmap.Height;
            Int32 right = -1;
            Int32 bottom = -1;
            for (Int32 y = 0; y < bitmap.Height; y++)
            {
                for (Int32 x = 0; x < bitmap.Width; x++)
                {
                    if (bitmap.GetPixel(x, y).A == 0)
                    {
                        continue;
                    }
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x);
                    bottom = Math.Max(bottom, y);
                }
            }
            // FromLTRB treats right and bottom as exclusive, hence the +1: opaque pixels from x =
            // 10 to x = 89 give a width of 80.
            return right < left || bottom < top
                ? new Rectangle(0, 0, bitmap.Width, bitmap.Height)
                : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }

        /// <summary>
        /// Crops a logo to its visible pixels and centres it on a new 480 x 480 transparent bitmap,
        /// scaled so its farthest opaque pixel sits on a circle of radius 234, clipped to the
        /// canvas circle; the caller owns the result. Example: a fully opaque 200 x 200 image has
        /// centre 100,100 and farthest corner distance about 141.4, so zoom is 234 / 141.4 ≈ 1.655,
        /// the drawn size about 331 x 331 and its offset about 74.5 px on each side.
        /// </summary>
        private Bitmap PrepareDashboardLogo(Image source)
        {
            // Drawing the source into a Bitmap gives GetPixel access whatever the source image
            // type; this working copy is disposed when the method returns.
            using (Bitmap sourceBitmap = new Bitmap(source))
            {
                Rectangle visible = FindVisibleLogoBounds(sourceBitmap);
                double centerX = visible.Left + visible.Width / 2.0;
                double centerY = visible.Top + visible.Height / 2.0;
                // Starting at 1 keeps the square root positive, so zoom stays finite even when no
                // pixel is opaque.
                double radiusSquared = 1.0;
                for (Int32 yy = visible.Top; yy < visible.Bottom; yy++)
                {
                    for (Int32 xx = visible.Left; xx < visible.Right; xx++)
                    {
                        if (sourceBitmap.GetPixel(xx, yy).A == 0)
                        {
                            continue;
                        }
                        // Takes the farther of each pixel's two edges, so the whole pixel square,
                        // not just one corner, ends up inside the target circle.
                        double distX = Math.Max(Math.Abs(xx - centerX), Math.Abs(xx + 1 - centerX));
                        double distY = Math.Max(Math.Abs(yy - centerY), Math.Abs(yy + 1 - centerY));
                        radiusSquared = Math.Max(radiusSquared, distX * distX + distY * distY);
                    }
                }

                // Radius 234 on a canvas with a 240 px half-size leaves a 6 px transparent ring
                // inside the clipping circle.
                const Int32 targetRadius = 234;
                double zoom = targetRadius / Math.Sqrt(radiusSquared);
                Single fittedWidth = (Single)(visible.Width * zoom);
                Single fittedHeight = (Single)(visible.Height * zoom);
                Bitmap canvas = new Bitmap(480, 480, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(canvas))
                {
                    g.Clear(Color.Transparent);
                    // SourceCopy writes the scaled pixels with their alpha instead of blending
                    // them onto the cleared transparent background.
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    using (GraphicsPath clip = new GraphicsPath())
                    {
                        clip.AddEllipse(0, 0, 480, 480);
                        g.SetClip(clip);
                        g.DrawImage(sourceBitmap,
                            new RectangleF((480F - fittedWidth) / 2F, (480F - fittedHeight) / 2F,
                                fittedWidth, fittedHeight),
                            visible, GraphicsUnit.Pixel);
                    }
                }
                return canvas;
            }
        }

        /// <summary>
        /// The right logo uses the same cropping and circular fitting as the left one.
        /// </summary>
        private Bitmap PrepareRightDashboardLogo(Image source)
        {
            return PrepareDashboardLogo(source);
        }

        /// <summary>
        /// Clips the picture box to a circle of its smaller client dimension, centred along the
        /// longer axis, and repeats this on every size change. For a 120 x 80 box the diameter is
        /// 80 and the circle starts at x = 20. A zero-sized box keeps its previous region.
        /// </summary>
        private static void UseCircularLogoArea(PictureBox box)
        {
            Action update = () =>
            {
                Int32 diameter = Math.Min(box.ClientSize.Width, box.ClientSize.Height);
                if (diameter <= 0)
                {
                    return;
                }
                using (GraphicsPath path = new GraphicsPath())
                {
                    path.AddEllipse((box.ClientSize.Width - diameter) / 2F,
                        (box.ClientSize.Height - diameter) / 2F, diameter, diameter);
                    // The previous region is disposed only after the new one is assigned, so the
                    // box never holds a disposed region.
                    Region old = box.Region;
                    box.Region = new Region(path);
                    if (old != null)
                    {
                        old.Dispose();
                    }
                }
            };
            box.SizeChanged += delegate { update(); };
            update();
        }

        /// <summary>
        /// Left logo box: hand cursor and click menu only when W1102LeftLogo.CanEdit is true; with
        /// no image the box paints the tooltip text as a placeholder. The click menu is built anew
        /// on each click, so its item texts follow the current language.
        /// </summary>
        private PictureBox CreateLeftLogo()
        {
            PictureBox box = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(3), Padding = new Padding(0), BackColor = Color.Transparent, Cursor = W1102LeftLogo.CanEdit ? Cursors.Hand : Cursors.Default, AccessibleName = W1102LeftLogo.T("Tooltip") };
            UseCircularLogoArea(box);
            RefreshLeftLogo(box);
            box.Paint += delegate(Object sender, PaintEventArgs e)
            {
                if (box.Image == null)
                {
                    TextRenderer.DrawText(e.Graphics, W1102LeftLogo.T("Tooltip"), box.Font, box.ClientRectangle, W400ThemeManager.Current.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                }
            };
            box.Click += delegate
            {
                if (!W1102LeftLogo.CanEdit)
                {
                    return;
                }
                ContextMenuStrip logoMenu = new ContextMenuStrip { Items = { { W1102LeftLogo.T("Select"), null, (s, e) => { if (W1102LeftLogo.Choose(this, W400Edition.DataSubfolder)) { RefreshLeftLogo(box); } } }, { W1102LeftLogo.T("Remove"), null, (s, e) => { W1102LeftLogo.Remove(W400Edition.DataSubfolder); RefreshLeftLogo(box); } } } };
                W400ThemeManager.ApplyMenu(logoMenu);
                logoMenu.Show(box, new Point(4, box.Height - 4));
            };
            return box;
        }

        /// <summary>
        /// Drops and disposes the current image before resolving the path again. Image.FromFile
        /// keeps its file open until disposed, so the source lives only inside the using while a
        /// separate bitmap is prepared; any load error leaves the box empty, which makes the paint
        /// handler draw the placeholder text.
        /// </summary>
        private void RefreshLeftLogo(PictureBox box)
        {
            if (box.Image != null) { Image old = (Image)box.Image; box.Image = null; old.Dispose(); }
            String logoPath = W1102LeftLogo.Resolve(W400Edition.DataSubfolder, W400Edition.LeftLogoFile);
            try
            {
                if (!String.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath))
                {
                    using (Image source = Image.FromFile(logoPath))
                    {
                        box.Image = PrepareDashboardLogo(source);
                    }
                }
            }
            catch
            {
            }
            box.Cursor = W1102LeftLogo.CanEdit ? Cursors.Hand : Cursors.Default;
            box.Invalidate();
        }

        /// <summary>
        /// Four rows of 25% in one column; rows 1 and 2 hold the buttons and become absolute in
        /// ApplyStartPageSizing, rows 0 and 3 remain empty.
        /// </summary>
        private static TableLayoutPanel CreateHeaderSelectorGrid()
        {
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(4, 3, 4, 3), Margin = new Padding(0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (Int32 rowIndex = 0; rowIndex < 4; rowIndex++) { grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25F)); }
            return grid;
        }

        /// <summary>
        /// Right logo box; unlike the left one it has no placeholder painting and gets a click menu
        /// only when the edition allows editing the right logo.
        /// </summary>
        private PictureBox CreateRightLogo()
        {
            PictureBox box = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(3), Padding = new Padding(0), BackColor = Color.Transparent, Cursor = W1703EditionConfig.RightLogoEditable ? Cursors.Hand : Cursors.Default };
            UseCircularLogoArea(box);
            RefreshRightLogo(box);
            if (W1703EditionConfig.RightLogoEditable)
            {
                box.Click += delegate
                {
                    ContextMenuStrip logoMenu = new ContextMenuStrip();
                    logoMenu.Items.Add(W500Localization.T("Logo auswählen"), null, delegate { if (W1703RightLogo.Choose(this, W400Edition.DataSubfolder)) RefreshRightLogo(box); });
                    logoMenu.Items.Add(W500Localization.T("Logo entfernen"), null, delegate { W1703RightLogo.Remove(W400Edition.DataSubfolder); RefreshRightLogo(box); });
                    W400ThemeManager.ApplyMenu(logoMenu);
                    logoMenu.Show(box, new Point(4, box.Height - 4));
                };
            }
            return box;
        }
        /// <summary>
        /// Same reload cycle as RefreshLeftLogo, without resetting the cursor or invalidating the
        /// box.
        /// </summary>
        private void RefreshRightLogo(PictureBox box)
        {
            if (box.Image != null)
            {
                Image old = (Image)box.Image;
                box.Image = null;
                old.Dispose();
            }
            String logoPath = W1703RightLogo.Resolve(W400Edition.DataSubfolder, W400Edition.RightLogoFile);
            try
            {
                if (!String.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath))
                {
                    using (Image source = Image.FromFile(logoPath))
                    {
                        box.Image = PrepareRightDashboardLogo(source);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Common style of the header buttons. UseCompatibleTextRendering makes them draw text with
        /// GDI+, which is why ApplyStartPageSizing also measures their captions with
        /// Graphics.MeasureString.
        /// </summary>
        private Button MakeHeaderButton(String text)
        {
            return new Button
            {
                Text = text,
                Tag = "NO_LOCALIZE;NO_NUMBER",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(5, 2, 5, 2),
                Padding = new Padding(10, 1, 8, 1),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = false,
                UseCompatibleTextRendering = true,
                MinimumSize = new Size(150, 42)
            };
        }

        private String NumberPrefix(String number)
        {
            return number + " ";
        }

        /// <summary>
        /// Composes two-line captions: a fixed control code on the first line, the localized
        /// caption and current value on the second. Each call resets the font to 12 pt;
        /// FitHeaderSelectorsTogether may shrink it again afterwards. Indexes are clamped so an
        /// out-of-range value still shows the first or last entry. The network caption is delegated
        /// to UpdateNetworkHeader.
        /// </summary>
        private void UpdateHeaderSelectors()
        {
            if (themeButton != null)
            {
                themeButton.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
                themeButton.Text = "BW-00-00-81" + Environment.NewLine + W500Localization.T("Farbe") + ": " + W500Localization.T(themes[Math.Max(0, Math.Min(themeIndex, themes.Length - 1))].Name);
            }
            if (languageButton != null)
            {
                languageButton.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
                languageButton.Text = "BW-00-00-82" + Environment.NewLine + W500Localization.T("Sprache") + ": " + W500Localization.CurrentLanguageName;
            }
            if (layoutButton != null)
            {
                layoutButton.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
                layoutButton.Text = "BW-00-00-83" + Environment.NewLine + W500Localization.ProgramText("Layout") + ": " + W500Localization.ProgramText(layoutNames[Math.Max(0, Math.Min(layoutIndex, layoutNames.Length - 1))]);
            }
            if (exitButton != null)
            {
                exitButton.Text = "BW-00-00-85" + Environment.NewLine + BW1131DashboardText.Exit;
            }
            UpdateNetworkHeader();
        }

        /// <summary>
        /// Runs on every timer tick. Colors and font are reapplied on each call, before the change
        /// check, so they follow a theme switch; the caption itself is rebuilt only when role,
        /// client count, language index or status text changed since the last call.
        /// </summary>
        private void UpdateNetworkHeader()
        {
            if (networkButton == null)
            {
                return;
            }
            var role = W6100MultiUser.ActiveRole;
            Boolean serverActive = role == W6100NetworkRole.Server;
            Boolean serverAuthorized = serverActive && W6100MultiUser.ServerAuthorizationActive;
            var theme = themes[Math.Max(0, Math.Min(themeIndex, themes.Length - 1))];
            networkButton.BackColor = theme.SurfaceAlt;
            networkButton.ForeColor = theme.Text;
            networkButton.FlatAppearance.MouseOverBackColor = theme.Surface;
            networkButton.FlatAppearance.MouseDownBackColor = theme.SurfaceAlt;
            // Shares the theme button's font object so the network caption always matches the
            // fitted size of the other selectors.
            networkButton.Font = themeButton.Font;
            // Both counts stay zero unless this machine is the active server, so any other role
            // never shows a workstation total.
            int clientCount = serverActive ? W6100MultiUser.ConnectedClientCount : 0;
            int workstationCount = serverActive ? ServerWorkstationCount(clientCount) : 0;
            int currentLanguageIndex = W500Localization.CurrentIndex;
            String statusMessage = W6100MultiUser.StatusMessage ?? String.Empty;
            if (networkHeaderStateInitialized
                && lastNetworkRole == role && lastNetworkClientCount == clientCount
                && lastNetworkLanguageIndex == currentLanguageIndex
                && String.Equals(lastNetworkStatusMessage, statusMessage, StringComparison.Ordinal))
            {
                return;
            }
            // An authorized server shows "SERVER AKTIV" and the workstation total, e.g. three
            // connected clients give 4; every other state shows the localized status message.
            String networkHeaderText = serverAuthorized
                ? W500Localization.ProgramText("SERVER AKTIV") + Environment.NewLine
                + W6320LicenseText.T("Arbeitsplätze insgesamt") + ": "
                + workstationCount.ToString(CultureInfo.InvariantCulture)
                : LocalizedNetworkStatusMessage(statusMessage);
            String headerText = BW1131DashboardText.NetworkHeader(
                serverAuthorized, networkHeaderText);
            // Sizing reruns only when the caption text really changes, because the selector width
            // and font fit depend on it.
            if (!String.Equals(networkButton.Text, headerText, StringComparison.Ordinal))
            {
                networkButton.Text = headerText;
                ApplyStartPageSizing();
            }
            if (!String.Equals(networkButton.AccessibleDescription, networkHeaderText, StringComparison.Ordinal))
            {
                networkButton.AccessibleDescription = networkHeaderText;
            }
            // Stored last, so a caption built from a given combination is not rebuilt on later
            // ticks with the same values.
            lastNetworkRole = role;
            lastNetworkClientCount = clientCount;
            lastNetworkLanguageIndex = currentLanguageIndex;
            lastNetworkStatusMessage = statusMessage;
            networkHeaderStateInitialized = true;
        }

        /// <summary>
        /// Counts the server itself plus its clients; negative input counts as zero, so 0 clients
        /// give 1 and 3 clients give 4.
        /// </summary>
        private static Int32 ServerWorkstationCount(Int32 connectedClientCount)
        {
            return 1 + Math.Max(0, connectedClientCount);
        }

        /// <summary>
        /// Translates the fixed German prefix of a status message separately from its variable
        /// tail: "SERVER NICHT VERFÜGBAR: " followed by an error text becomes the localized prefix
        /// plus the unchanged error text. A message with no known prefix is passed to ProgramText
        /// whole; null counts as empty.
        /// </summary>
        private static String LocalizedNetworkStatusMessage(String status)
        {
            String source = status ?? String.Empty;
            // This prefix is translated through a different key, "Am Server angemeldet", and its "
            // · " separator is added back unchanged before the tail.
            if (source.StartsWith("AM SERVER ANGEMELDET · ", StringComparison.Ordinal))
            {
                return W500Localization.ProgramText("Am Server angemeldet") + " · "
                    + source.Substring("AM SERVER ANGEMELDET · ".Length);
            }
            foreach (String key in new[] {
                "SERVER NICHT AKTIVIERT – im Netzwerk ist bereits ein BW-Server vorhanden: ",
                "SERVER NICHT VERFÜGBAR: ",
                "SERVER-ANMELDUNG FEHLGESCHLAGEN – keine lokale Datenfreigabe: ",
                "VERBINDUNG VERLOREN – automatische Neuanmeldung läuft: "})
            {
                if (source.StartsWith(key, StringComparison.Ordinal))
                {
                    return W500Localization.ProgramText(key) + source.Substring(key.Length);
                }
            }
            return W500Localization.ProgramText(source);
        }

        /// <summary>
        /// Drains the queued notifications on each tick and shows each non-blank one as its own
        /// modal message with this form as owner.
        /// </summary>
        private void ShowNetworkNotifications()
        {
            foreach (String notification in W6100MultiUser.TakeNotifications())
            {
                if (!String.IsNullOrWhiteSpace(notification))
                {
                    W500Localization.ShowMessage(this, notification, "BW-Mehrplatzbetrieb",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// One labelled row with JA and NEIN buttons. The controls are named with the prefix plus
        /// "Caption", "Yes" and "No", so ShowNetworkRoleDialog can find them by name after
        /// construction.
        /// </summary>
        private static Panel CreateNetworkChoicePanel(String caption, String controlPrefix)
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8), BorderStyle = BorderStyle.FixedSingle };
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0), Padding = new Padding(0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Label label = new Label { Name = controlPrefix + "Caption", Dock = DockStyle.Fill, Text = caption, Font = new Font("Segoe UI", 11F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 8, 0), Cursor = Cursors.Hand };
            Button yes = new Button { Name = controlPrefix + "Yes", Text = "JA", Dock = DockStyle.Fill, Margin = new Padding(4), Font = new Font("Segoe UI", 10F, FontStyle.Bold), Cursor = Cursors.Hand };
            Button no = new Button { Name = controlPrefix + "No", Text = "NEIN", Dock = DockStyle.Fill, Margin = new Padding(4), Font = new Font("Segoe UI", 10F, FontStyle.Bold), Cursor = Cursors.Hand };
            row.Controls.Add(label, 0, 0);
            row.Controls.Add(yes, 1, 0);
            row.Controls.Add(no, 2, 0);
            panel.Controls.Add(row);
            return panel;
        }

        /// <summary>
        /// Modal role dialog: refresh recomputes every button state, check mark and the member list
        /// from the multi-user layer, and every action handler calls it again afterwards. It is
        /// static and takes any owner window, so it does not depend on a dashboard instance.
        /// </summary>
        internal static void ShowNetworkRoleDialog(IWin32Window owner)
        {
            // The license is refreshed first so the status lines in the member list show the
            // current license.
            W6320ProLicense.Refresh();
            using (Form form = new Form())
            {
                form.Text = "BW-00-00-84 Mehrplatzbetrieb";
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new System.Drawing.Size(820, 570);
                form.MinimumSize = new System.Drawing.Size(740, 520);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(18) };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68F));
                Label explanation = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Text = "BW verwaltet Server, Arbeitsplätze und Datensatzsperren selbst.\r\nDer Server ist der einzige Schreiber der Wettkampfdaten." };
                layout.Controls.Add(explanation, 0, 0);
                Panel serverPanel = CreateNetworkChoicePanel("Dieser Rechner fungiert als Server", "server");
                // Find searches all children because the buttons sit inside the row
                // TableLayoutPanel, not directly in the panel; index 0 relies on the names created
                // in CreateNetworkChoicePanel.
                Label serverCaption = (Label)serverPanel.Controls.Find("serverCaption", true)[0];
                Button serverYes = (Button)serverPanel.Controls.Find("serverYes", true)[0];
                Button serverNo = (Button)serverPanel.Controls.Find("serverNo", true)[0];
                layout.Controls.Add(serverPanel, 0, 1);
                Panel clientPanel = CreateNetworkChoicePanel("Am Server anmelden", "client");
                Label clientCaption = (Label)clientPanel.Controls.Find("clientCaption", true)[0];
                Button clientYes = (Button)clientPanel.Controls.Find("clientYes", true)[0];
                Button clientNo = (Button)clientPanel.Controls.Find("clientNo", true)[0];
                layout.Controls.Add(clientPanel, 0, 2);
                ListBox members = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10.5F), IntegralHeight = false };
                layout.Controls.Add(members, 0, 3);
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(4) };
                Button close = new Button { Text = "Schließen", Width = 150, Height = 44, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), DialogResult = DialogResult.OK };
                Button logout = new Button { Text = "Vom Server abmelden", Width = 210, Height = 44, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
                Button browserAccess = new Button { Text = W1130BrowserWords.Title, Width = 190, Height = 44, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
                browserAccess.Click += delegate { ShowW1130BrowserAccess(form); };
                buttons.Controls.Add(close); buttons.Controls.Add(logout); buttons.Controls.Add(browserAccess); layout.Controls.Add(buttons, 0, 4);
                Action refresh = () =>
                {
                    // Server YES is usable only in server-role editions while server authorization
                    // is not already active; both NEIN buttons are always disabled by this
                    // refresh.
                    serverYes.Enabled = W1703EditionConfig.RequiresServerRole
                        && !W6100MultiUser.ServerAuthorizationActive;
                    serverNo.Enabled = false;
                    // Client YES is usable only in client-role editions while the connection is
                    // not healthy, so a working connection cannot be started again.
                    clientYes.Enabled = W1703EditionConfig.RequiresClientRole
                        && !W6100MultiUser.ClientConnectionHealthy;
                    clientNo.Enabled = false;
                    // The check mark shows the current state: while this machine is server, YES
                    // carries it, otherwise NEIN does; the client row works the same way.
                    serverYes.Text = W500Localization.ProgramText(W6100MultiUser.IsServer ? "JA  ✓" : "JA");
                    serverNo.Text = W500Localization.ProgramText(W6100MultiUser.IsServer ? "NEIN" : "NEIN  ✓");
                    clientYes.Text = W500Localization.ProgramText(W6100MultiUser.IsClient ? "JA  ✓" : "JA");
                    clientNo.Text = W500Localization.ProgramText(W6100MultiUser.IsClient ? "NEIN" : "NEIN  ✓");
                    logout.Visible = false;
                    // The browser access button is visible only when W1703InstalledRole.IsW1 is
                    // true and enabled only while this machine is server.
                    browserAccess.Visible = W1703InstalledRole.IsW1;
                    browserAccess.Enabled = W6100MultiUser.IsServer;
                    members.Items.Clear();
                    members.Items.Add(W500Localization.ProgramText("Aktuell im System angemeldet:"));
                    foreach (String user in W6100MultiUser.CurrentSystemMembers()) { members.Items.Add("  " + W500Localization.ProgramText(user)); }
                    members.Items.Add(String.Empty);
                    members.Items.Add(W6320LicenseText.T("Lizenzstatus: ") + W6320ProLicense.StatusText);
                    members.Items.Add(W6320LicenseText.T("Serverfunktion: ")
                        + W6320LicenseText.T(W6100MultiUser.ServerFunctionActivated
                            ? "über BW-LIZENZ-3 freigeschaltet"
                            : "im Standardmodus gesperrt"));
                    if (W6100MultiUser.IsServer)
                    {
                        members.Items.Add(W6320LicenseText.T("Arbeitsplatz-Code: ")
                            + W6100MultiUser.ServerPairingCodeDisplay);
                        members.Items.Add(W6320LicenseText.T(
                            "Diesen Code nur an die vorgesehenen Ergebnis-Arbeitsplätze weitergeben."));
                    }
                    members.Items.Add(W500Localization.ProgramText("Status") + ": " + W500Localization.ProgramText(W6100MultiUser.StatusMessage));
                };
                // Any exception from enabling the server is shown as an error instead of escaping
                // the click handler, and the dialog is refreshed either way.
                serverYes.Click += delegate
                {
                    try
                    {
                        // Without an activated server function the license import runs first;
                        // declining or failing it only refreshes the dialog.
                        if (!W6100MultiUser.ServerFunctionActivated
                            && !PromptForProLicenseImport(form))
                        {
                            refresh();
                            return;
                        }
                        String result;
                        Boolean ok = W6100MultiUser.SetServerEnabled(true, out result);
                        W500Localization.ShowMessage(form, result, "BW-Server", MessageBoxButtons.OK,
                            ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    }
                    catch (Exception ex)
                    {
                        W500Localization.ShowMessage(form, "Server konnte nicht aktiviert werden:\r\n\r\n"
                            + ex.Message, "BW-Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    refresh();
                };
                serverNo.Click += delegate { String result; Boolean ok = W6100MultiUser.SetServerEnabled(false, out result); W500Localization.ShowMessage(form, result, "BW-Server", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning); refresh(); };
                clientYes.Click += delegate
                {
                    // Client sign-on needs a Pro license and a pairing code, each prompted for in
                    // turn; a cancelled prompt stops here.
                    if (!W6320ProLicense.IsPro && !PromptForProLicenseImport(form))
                    {
                        refresh();
                        return;
                    }
                    if (!W6100MultiUser.HasClientPairingCode && !PromptForClientPairingCode(form))
                    {
                        refresh();
                        return;
                    }
                    String result;
                    Boolean ok = W6100MultiUser.SetClientEnabled(true, out result);
                    // After a failed attempt the user may enter a new pairing code and retry
                    // exactly once; "No" is the default button, and the message of the last
                    // attempt is shown.
                    if (!ok && W500Localization.ShowMessage(form, W500Localization.ProgramText(result) + W500Localization.ProgramText("\r\n\r\nArbeitsplatz-Code neu eingeben und einmal erneut versuchen?"), "BW-Arbeitsplatz", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes && PromptForClientPairingCode(form))
                    {
                        ok = W6100MultiUser.SetClientEnabled(true, out result);
                    }
                    W500Localization.ShowMessage(form, result, "BW-Arbeitsplatz", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    refresh();
                };
                // One handler serves both the hidden logout button and the client NEIN button.
                EventHandler logoutHandler = delegate { String result; Boolean ok = W6100MultiUser.SetClientEnabled(false, out result); W500Localization.ShowMessage(form, result, "BW-Arbeitsplatz", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning); refresh(); };
                clientNo.Click += logoutHandler;
                logout.Click += logoutHandler;
                // Captions forward their click to the enabled YES button of the same row.
                serverCaption.Click += delegate { if (serverYes.Enabled) serverYes.PerformClick(); };
                clientCaption.Click += delegate { if (clientYes.Enabled) clientYes.PerformClick(); };
                form.Controls.Add(layout);
                form.AcceptButton = close;
                refresh();
                W400ThemeManager.ShowDialogPrepared(form, owner);
            }
        }
        /// <summary>
        /// Returns true only when the user agrees, picks a .bwliz file, the import reports success
        /// and the full version is active afterwards. Import exceptions show a warning and return
        /// false; a null import result returns false without any message.
        /// </summary>
        private static Boolean PromptForProLicenseImport(IWin32Window owner)
        {
            if (W500Localization.ShowMessage(owner,
                W6320LicenseText.T("Standard ist aktiv. Server und Mehrplatzbetrieb benötigen eine gültige persönliche BW-Freischaltdatei (.bwliz).")
                + W6320LicenseText.T("\r\n\r\nFreischaltdatei jetzt auswählen?"),
                W500Localization.ProgramText("BW-Lizenzstatus"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1)
                != DialogResult.Yes)
            {
                return false;
            }

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = W6320LicenseText.T("Persönliche BW-Freischaltdatei auswählen");
                dialog.Filter = W6320LicenseText.T("BW-Freischaltdateien") + " (*.bwliz)|*.bwliz";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return false;
                }
                W6320ActivationImportResult result;
                try
                {
                    result = W2000ActivationUi.ImportLicense(owner, dialog.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(owner, ex.Message, W2000ActivationUi.Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                if (result == null)
                {
                    return false;
                }
                W500Localization.ShowMessage(owner, result.Message, W500Localization.ProgramText("BW-Lizenzstatus"), MessageBoxButtons.OK,
                    result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                // A successful import alone is not enough; the activation must also report the
                // full version.
                return result.Success && W6320Activation.IsFullVersion;
            }
        }

        /// <summary>
        /// Modal code entry. Save hands the typed text to SetClientPairingCode; on rejection its
        /// message appears in the status row, the text is selected for retyping and the dialog
        /// stays open. The result is true only when the dialog closed with OK after a stored code,
        /// so Cancel, Escape or the window close button all return false.
        /// </summary>
        private static Boolean PromptForClientPairingCode(IWin32Window owner)
        {
            using (Form form = new Form())
            {
                form.Text = "BW-Arbeitsplatz mit Server verbinden";
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(580, 270);
                form.MinimumSize = new Size(540, 260);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                TableLayoutPanel layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
                    Padding = new Padding(18)
                };
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
                Label explanation = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = "Bitte den 16-stelligen Arbeitsplatz-Code eingeben, der am BW-Server angezeigt wird.\r\nDer Code wird für diesen Windows-Benutzer verschlüsselt gespeichert.",
                    Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                // Input is upper-cased and masked; validation is left to the multi-user layer.
                TextBox code = new TextBox
                {
                    Dock = DockStyle.Fill,
                    CharacterCasing = CharacterCasing.Upper,
                    MaxLength = 19,
                    UseSystemPasswordChar = true,
                    Font = new Font("Consolas", 17F, FontStyle.Bold),
                    TextAlign = HorizontalAlignment.Center
                };
                Label status = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold)
                };
                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false
                };
                Button cancel = new Button
                {
                    Text = "Abbrechen", Width = 140, Height = 42,
                    DialogResult = DialogResult.Cancel,
                    Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
                };
                Button save = new Button
                {
                    Text = "Code speichern", Width = 170, Height = 42,
                    Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
                };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(save);
                layout.Controls.Add(explanation, 0, 0);
                layout.Controls.Add(code, 0, 1);
                layout.Controls.Add(status, 0, 2);
                layout.Controls.Add(buttons, 0, 3);
                form.Controls.Add(layout);
                form.AcceptButton = save;
                form.CancelButton = cancel;
                // Set from inside the save handler closure and combined with the dialog result
                // when the method returns.
                Boolean stored = false;
                save.Click += delegate
                {
                    String message;
                    if (W6100MultiUser.SetClientPairingCode(code.Text, out message))
                    {
                        stored = true;
                        form.DialogResult = DialogResult.OK;
                        form.Close();
                    }
                    else
                    {
                        status.Text = W500Localization.ProgramText(message);
                        code.SelectAll();
                        code.Focus();
                    }
                };
                W400ThemeManager.ApplyNow(form);
                return W400ThemeManager.ShowDialogPrepared(form, owner) == DialogResult.OK && stored;
            }
        }

        /// <summary>
        /// Refreshes the three header labels and the footer, then overwrites the window title set
        /// in InitializeDashboard with the localized product name, version and edition.
        /// </summary>
        private void UpdateModeHeader()
        {
            UpdateStartPageHeaderTexts();
            this.Text = W500Localization.T("Wettkampfmanager für Bogen- und Armbrustschützen") + " - " + W400Edition.VersionText + " - " + W400Edition.EditionText;
        }

        /// <summary>
        /// Splits the localized headline at the connecting word of the current language into title
        /// and subtitle. If the headline is the German "Wettkampfmanager für Bogen- und
        /// Armbrustschützen", " für " sits at index 16, so the title is "Wettkampfmanager" and the
        /// subtitle, starting one character later, is "für Bogen- und Armbrustschützen"; German
        /// then replaces the title with "Wettkampf-Manager". Returns early until all three labels
        /// exist.
        /// </summary>
        private void UpdateStartPageHeaderTexts()
        {
            if (titleLabel == null || subtitleLabel == null || versionLabel == null)
            {
                return;
            }

            if (footerLabel != null)
            {
                footerLabel.Text = W500Localization.ProgramText(CopyrightBaseText);
            }

            // Languages not listed keep the German " für " as connecting word.
            String language = W500Localization.CurrentLanguage;
            String localizedHeadline = W500Localization.T("Wettkampfmanager für Bogen- und Armbrustschützen");
            String link = " für ";
            if (String.Equals(language, "ru", StringComparison.OrdinalIgnoreCase)) link = " для ";
            else if (String.Equals(language, "en", StringComparison.OrdinalIgnoreCase)) link = " for ";
            else if (String.Equals(language, "nl", StringComparison.OrdinalIgnoreCase)) link = " voor ";
            else if (String.Equals(language, "fr", StringComparison.OrdinalIgnoreCase)) link = " pour ";
            else if (String.Equals(language, "es", StringComparison.OrdinalIgnoreCase)) link = " para ";
            else if (String.Equals(language, "pt", StringComparison.OrdinalIgnoreCase)) link = " para ";
            else if (String.Equals(language, "el", StringComparison.OrdinalIgnoreCase)) link = " για ";
            // A missing connecting word, or one at position 0, keeps the whole headline as title
            // and leaves the subtitle empty.
            Int32 linkIndex = localizedHeadline.IndexOf(link, StringComparison.Ordinal);
            String appName = linkIndex > 0 ? localizedHeadline.Substring(0, linkIndex) : localizedHeadline;
            String targetGroup = linkIndex > 0 ? localizedHeadline.Substring(linkIndex + 1) : String.Empty;
            if (String.Equals(language, "de", StringComparison.OrdinalIgnoreCase))
            {
                appName = "Wettkampf-Manager";
            }
            titleLabel.Text = appName;
            subtitleLabel.Text = targetGroup;
            versionLabel.Text = StartPageVersionText(W500Localization.T(W400Edition.EditionText));
        }

        /// <summary>
        /// Puts the version on the first line and the edition below; "A / B" becomes the version,
        /// "A /" and "B" on three lines, with the slash kept at the end of the second line. Null
        /// counts as empty.
        /// </summary>
        private static String StartPageVersionText(String localizedEdition)
        {
            // The edition text is split after a '/' onto its own line.
            String edition = (localizedEdition ?? String.Empty).Trim();
            Int32 separator = edition.IndexOf('/');
            if (separator < 0)
            {
                return W400Edition.VersionText + Environment.NewLine + edition;
            }
            return W400Edition.VersionText + Environment.NewLine
                + edition.Substring(0, separator + 1) + Environment.NewLine
                + edition.Substring(separator + 1).TrimStart();
        }

        /// <summary>
        /// Tears down and rebuilds the tile grid with the builder chosen by layoutIndex: 1 compact,
        /// 2 workflow, any other value the standard layout. Localization runs over the whole form
        /// first; selector and start-page texts are set afterwards so their explicit texts remain,
        /// and numbering runs last so it sees the final texts. Layout stays suspended until the end
        /// so the grid is laid out once.
        /// </summary>
        private void RebuildLayout()
        {
            W5210ControlNumbering.SetEnabled(true);
            tileGrid.SuspendLayout();
            tileGrid.Controls.Clear();
            tileGrid.ColumnStyles.Clear();
            tileGrid.RowStyles.Clear();
            // The tracking lists are emptied together with the grid so ApplyTheme only touches
            // controls of the new layout.
            tiles.Clear();
            primaryLabels.Clear();
            secondaryLabels.Clear();
            groupPanels.Clear();
            groupTitleLabels.Clear();
            hoveredTile = null;

            if (layoutIndex == 1) BuildCompactLayout();
            else if (layoutIndex == 2) BuildWorkflowLayout();
            else BuildModernLayout();

            W500Localization.Apply(this);
            UpdateHeaderSelectors();
            UpdateModeHeader();
            W5210ControlNumbering.Apply(this);
            tileGrid.ResumeLayout(true);
        }

        /// <summary>
        /// Wraps rebuild, recoloring and sizing in one drawing suspension. Suspension needs a live
        /// window handle, so the first call from the constructor runs unsuspended; finally resumes
        /// drawing even if a step throws.
        /// </summary>
        private void RebuildLayoutAndApplyTheme()
        {
            Boolean grid = tileGrid != null && !tileGrid.IsDisposed && tileGrid.IsHandleCreated;
            if (grid)
            {
                W400ThemeManager.SuspendDrawing(tileGrid);
            }
            try
            {
                RebuildLayout();
                ApplyTheme();
                ApplyStartPageSizing();
            }
            finally
            {
                if (grid)
                {
                    W400ThemeManager.ResumeDrawing(tileGrid, true);
                }
            }
        }

        /// <summary>
        /// Returns a copy of all entries; the compact layout places them in this order.
        /// </summary>
        private DashboardEntry[] VisibleEntries()
        {
            return wEntries.ToArray();
        }

        /// <summary>
        /// First throws InvalidOperationException when no entry has the number, so every number a
        /// builder asks for must exist in wEntries.
        /// </summary>
        private DashboardEntry Entry(string number)
        {
            return wEntries.First(x => string.Equals(x.Number, number, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Standard layout: two groups of four tiles side by side in row 0, three wide tiles in row
        /// 1 spanning both columns, and an empty row 2 that ApplyStartPageSizing turns into a 100%
        /// filler. The row heights set here are replaced on every sizing pass. All eleven entries
        /// are placed once.
        /// </summary>
        private void BuildModernLayout()
        {
            tileGrid.ColumnCount = 2;
            tileGrid.RowCount = 3;
            tileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 460F));
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 110F));
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));

            var contestGroup = CreateThemeGroup("Wettkampf und Verein");
            var activityGroup = CreateThemeGroup("Erfassung, Ausgabe und Verwaltung");
            // Group rows 1 to 4 hold the tiles; row 0 is the group caption created in
            // CreateThemeGroup.
            AddTileTo(contestGroup, 0, 1, Entry("1.0"), false);
            AddTileTo(contestGroup, 0, 2, Entry("2.0"), false);
            AddTileTo(contestGroup, 0, 3, Entry("6.0"), false);
            AddTileTo(contestGroup, 0, 4, Entry("10.0"), false);
            AddTileTo(activityGroup, 0, 1, Entry("3.0"), false);
            AddTileTo(activityGroup, 0, 2, Entry("5.0"), false);
            AddTileTo(activityGroup, 0, 3, Entry("7.0"), false);
            AddTileTo(activityGroup, 0, 4, Entry("9.0"), false);
            tileGrid.Controls.Add(contestGroup, 0, 0);
            tileGrid.Controls.Add(activityGroup, 1, 0);

            // The three bottom columns add up to 100% (33.333 + 33.334 + 33.333).
            var bottomButtons = new TableLayoutPanel();
            bottomButtons.Dock = DockStyle.Fill;
            bottomButtons.Margin = new Padding(0);
            bottomButtons.Padding = new Padding(0);
            bottomButtons.ColumnCount = 3;
            bottomButtons.RowCount = 1;
            bottomButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            bottomButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.334F));
            bottomButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            bottomButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            AddTileTo(bottomButtons, 0, 0, Entry("4.0"), true);
            AddTileTo(bottomButtons, 1, 0, Entry("8.0"), true);
            AddTileTo(bottomButtons, 2, 0, Entry("11.0"), true);
            tileGrid.Controls.Add(bottomButtons, 0, 1);
            tileGrid.SetColumnSpan(bottomButtons, 2);

            ApplyStartPageSizing();
        }

        /// <summary>
        /// Compact layout: a 3 x 4 grid filled row by row, entry i going to column i % 3 and row i
        /// / 3, so the eleventh entry (i = 10) lands at column 1, row 3. With eleven entries the
        /// cell at column 2, row 3 stays empty, so that last tile is widened over it. The root row
        /// height for this layout is set in ApplyStartPageSizing.
        /// </summary>
        private void BuildCompactLayout()
        {
            tileGrid.ColumnCount = 3;
            tileGrid.RowCount = 4;
            for (int i = 0; i < 3; i++) tileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            for (int i = 0; i < 4; i++) tileGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));

            var entries = VisibleEntries();
            for (int i = 0; i < entries.Length; i++)
            {
                AddTileTo(tileGrid, i % 3, i / 3, entries[i], true);
            }

            if (entries.Length == 11)
            {
                tileGrid.SetColumnSpan(tileGrid.GetControlFromPosition(1, 3), 2);
            }

            ApplyStartPageSizing();
        }

        /// <summary>
        /// Workflow layout: same frame as the standard layout, but the left group follows the
        /// competition sequence 1.0, 2.0, 3.0, 6.0, the right group holds 4.0, 5.0, 7.0 and 9.0,
        /// and 8.0, 10.0 and 11.0 form the bottom row.
        /// </summary>
        private void BuildWorkflowLayout()
        {
            tileGrid.ColumnCount = 2;
            tileGrid.RowCount = 3;
            tileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 460F));
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 110F));
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));

            var mainGroup = CreateThemeGroup("Wettkampfablauf");
            var servicesGroup = CreateThemeGroup("Daten, Ausgabe und Verwaltung");
            AddTileTo(mainGroup, 0, 1, Entry("1.0"), false);
            AddTileTo(mainGroup, 0, 2, Entry("2.0"), false);
            AddTileTo(mainGroup, 0, 3, Entry("3.0"), false);
            AddTileTo(mainGroup, 0, 4, Entry("6.0"), false);
            AddTileTo(servicesGroup, 0, 1, Entry("4.0"), false);
            AddTileTo(servicesGroup, 0, 2, Entry("5.0"), false);
            AddTileTo(servicesGroup, 0, 3, Entry("7.0"), false);
            AddTileTo(servicesGroup, 0, 4, Entry("9.0"), false);
            tileGrid.Controls.Add(mainGroup, 0, 0);
            tileGrid.Controls.Add(servicesGroup, 1, 0);

            var bottomGrid = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(0), ColumnCount = 3, RowCount = 1 };
            bottomGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            bottomGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.334F));
            bottomGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            bottomGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            AddTileTo(bottomGrid, 0, 0, Entry("8.0"), true);
            AddTileTo(bottomGrid, 1, 0, Entry("10.0"), true);
            AddTileTo(bottomGrid, 2, 0, Entry("11.0"), true);
            tileGrid.Controls.Add(bottomGrid, 0, 1);
            tileGrid.SetColumnSpan(bottomGrid, 2);

            ApplyStartPageSizing();
        }

        /// <summary>
        /// Recomputes all start-page sizes from the current client size and DPI: root row heights,
        /// logo and selector widths, the shared selector font, selector row heights, the centred
        /// text width and fonts, and tile row heights. It runs on every resize and after each
        /// rebuild, theme or caption change, and each value is derived anew every time, so nothing
        /// accumulates between calls.
        /// </summary>
        private void ApplyStartPageSizing()
        {
            // Skips calls that arrive before InitializeDashboard has created the root and the
            // grid.
            if (root == null || tileGrid == null) return;
            // Heights below the 700 px minimum size count as 700, so a minimized or very small
            // window still gets the smallest step values.
            int clientHeight = Math.Max(700, ClientSize.Height);
            int clientWidth = Math.Max(1, ClientSize.Width);
            // Header height steps: 1000 px or more gives 380, 900 to 999 gives 320, 820 to 899
            // gives 270 and anything smaller 222; a 950 px client area gets 320.
            float initialHeaderHeight = clientHeight >= 1000 ? 380F
                : clientHeight >= 900 ? 320F : clientHeight >= 820 ? 270F : 222F;
            float footerHeight = Math.Max(
                clientHeight >= 850 ? 82F : 72F, RequiredCopyrightFooterHeight(clientWidth));
            root.RowStyles[0].Height = initialHeaderHeight;
            root.RowStyles[2].SizeType = SizeType.Absolute;
            root.RowStyles[2].Height = footerHeight;
            // Logo circles align with the outer page margin; the selector stacks sit
            // beside them and the centered captions share the remaining width.
            int headerContentWidth = Math.Max(1, clientWidth - root.Padding.Horizontal
                - header.Margin.Horizontal - header.Padding.Horizontal);
            // Example at 1920 px width: root padding 36, header margin 6 (the Panel default of 3
            // per side) and header padding 16 leave 1862 px of header content; the logo column
            // starts at floor(1862 × 0.12) = 223 and the selector column at floor(1862 × 0.22) =
            // 409.
            int LogoWidth = (int)Math.Floor(headerContentWidth * 0.12);
            int selectorWidth = (int)Math.Floor(headerContentWidth * 0.22);
            // Each selector caption line is measured at 8 pt, and the selector column widens when
            // the widest line plus grid padding, button margin, button padding and 12 px exceeds
            // 22% of the content width.
            using (Font selectorFont = new Font("Segoe UI", 8F, FontStyle.Bold))
            {
                foreach (Button selectorButton in new[] { themeButton, languageButton, layoutButton, networkButton })
                {
                    using (Graphics graphics = selectorButton.CreateGraphics())
                    {
                        foreach (String line in (selectorButton.Text ?? String.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                        {
                            selectorWidth = Math.Max(selectorWidth,
                                (int)Math.Ceiling(graphics.MeasureString(line, selectorFont).Width)
                                + leftSelectorGrid.Padding.Horizontal + selectorButton.Margin.Horizontal
                                + selectorButton.Padding.Horizontal + 12);
                        }
                    }
                }
            }
            int logoSelectorGap;
            Int32 selectorToOuter;
            using (Graphics headerGraphics = header.CreateGraphics())
            {
                // Gaps of 1.5 cm between logo and selectors and 0.5 cm to the outer edge,
                // converted through DPI / 2.54: at 96 DPI these are 57 px and 19 px.
                logoSelectorGap = (int)Math.Round(1.5d * headerGraphics.DpiX / 2.54d);
                selectorToOuter = (Int32)Math.Round(0.5d * headerGraphics.DpiX / 2.54d);
            }
            // Both gaps are folded into the logo column, e.g. 223 + 57 + 19 = 299 px, so the
            // selector grid starts after the gap.
            LogoWidth += logoSelectorGap + selectorToOuter;
            leftSelectorGrid.Padding = new Padding(4, 0, 4, 0);
            rightSelectorGrid.Padding = new Padding(4, 0, 4, 0);
            header.LogoWidth = LogoWidth;
            header.SelectorWidth = selectorWidth;
            // With a 380 px header, margin 6 and padding 16 leave 358 px, so buttonArea is 352 and
            // each of the two selector rows may use at most 176 px.
            int headerContentHeight = Math.Max(1,
                (int)initialHeaderHeight - header.Margin.Vertical - header.Padding.Vertical);
            int buttonArea = Math.Max(1, headerContentHeight - 6);
            // The shared font size is fixed before the row heights are measured, since those
            // measurements use the buttons' current fonts.
            FitHeaderSelectorsTogether(selectorWidth, buttonArea / 2);

            if (exitButton != null)
            {
                // Die Exit-Caption nutzt die Ausgangsreferenz der
                // drei festen Headerschaltflächen und bleibt zweizeilig.
                exitButton.Font = themeButton.Font;
                // The exit column is the measured exit caption plus 56 px, never below 180;
                // RequiredCopyrightFooterHeight reads this width on the next pass.
                footerGrid.ColumnStyles[1].Width = Math.Max(180,
                    TextRenderer.MeasureText(BW1131DashboardText.Exit, exitButton.Font).Width + 56);
            }

            // Die beiden festen Headerzeilen haben auf allen
            // Bildschirmen dieselbe Ausgangsreferenz; lange Texte dürfen diese
            // Referenz in der Höhe belegen, ohne die linke oder rechte Breite zu bestimmen.
            int selectorRow = buttonArea / 4;
            // Each selector row starts at a quarter of buttonArea, 88 px in the example, and grows
            // to the largest need of the four captions.
            Button[] headerSelectors = new[] {
                themeButton, languageButton, layoutButton, networkButton };
            foreach (var selector in headerSelectors)
            {
                // Wrapping width inside a button: selector column minus grid padding, button
                // margin, button padding and 4 px.
                int contentWidth = Math.Max(1,
                    selectorWidth - leftSelectorGrid.Padding.Horizontal
                    - selector.Margin.Horizontal - selector.Padding.Horizontal - 4);
                Size wrapped = TextRenderer.MeasureText(selector.Text, selector.Font,
                    new Size(contentWidth, Int32.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                Int32 exactTextHeight = wrapped.Height;
                using (Graphics graphics = selector.CreateGraphics())
                {
                    // A floor of 64 device-independent pixels plus the button margin, e.g. 96 + 4
                    // = 100 px at 144 DPI.
                    selectorRow = Math.Max(
                        selectorRow,
                        (int)Math.Ceiling(64f * graphics.DpiY / 96f) + selector.Margin.Vertical);
                    // These buttons render with GDI+, which can measure taller than TextRenderer;
                    // the larger of the two heights is used.
                    if (selector.UseCompatibleTextRendering)
                    {
                        exactTextHeight = Math.Max(exactTextHeight,
                            (int)Math.Ceiling(graphics.MeasureString(selector.Text, selector.Font,
                                contentWidth).Height));
                    }
                }
                selectorRow = Math.Max(
                    selectorRow,
                    exactTextHeight + selector.Margin.Vertical
                    + selector.Padding.Vertical + 8);
            }
            // Capped at half the button area so both rows always fit into the header content
            // height, even if text is then clipped.
            selectorRow = Math.Min(selectorRow, buttonArea / 2);

            // Both selector stacks get identical row heights so left and right buttons line up.
            foreach (var grid in new[] { leftSelectorGrid, rightSelectorGrid })
            {
                grid.RowStyles[1].SizeType = SizeType.Absolute;
                grid.RowStyles[2].SizeType = SizeType.Absolute;
                grid.RowStyles[1].Height = selectorRow;
                grid.RowStyles[2].Height = selectorRow;
            }
            float headerHeight = initialHeaderHeight;
            // Title and subtitle rows are 60 px in headers of 320 px or more, 48 px otherwise.
            int stableTextRow = (int)headerHeight >= 320 ? 60 : 48;
            header.TextRowHeight = stableTextRow;
            header.ButtonRowHeight = selectorRow;
            // Centre width is the content width minus both logo and selector columns, plus the two
            // outer gaps added back; in the 1920 px example 1862 − 2 × (299 + 409) + 38 = 484 px.
            int availableHeaderWidth = Math.Max(1,
                headerContentWidth - 2 * (LogoWidth + selectorWidth) + 2 * selectorToOuter);
            header.TextWidth = availableHeaderWidth;
            header.PerformLayout();
            int availableTextWidth = availableHeaderWidth;
            // The version block gets what remains between the two text rows, but at least 60 px.
            int availableVersionHeight = Math.Max(60,
                (int)(headerHeight - 2 * stableTextRow) - header.Padding.Vertical);

            // Title and subtitle may shrink from 30 pt to no less than 12 pt, the version block
            // from 15 pt to 8.5 pt, each fitted to the width and height computed above.
            FitStartPageHeaderFont(titleLabel, ref startPageTitleFont, 30F, 12F,
                availableHeaderWidth, stableTextRow);
            FitStartPageHeaderFont(subtitleLabel, ref startPageSubtitleFont, 30F, 12F,
                availableHeaderWidth, stableTextRow);
            FitStartPageHeaderFont(versionLabel, ref startPageVersionFont, 15F, 8.5F,
                availableTextWidth, availableVersionHeight);
            // Label colors are set again here so the header matches the current theme after
            // sizing; ApplyTheme sets the same title and subtitle colors.
            ThemeDefinition theme = themes[Math.Max(0, Math.Min(themeIndex, themes.Length - 1))];
            titleLabel.ForeColor = theme.Text;
            subtitleLabel.ForeColor = theme.Accent;
            versionLabel.ForeColor = theme.Accent;

            // Preferred group row and bottom button row heights use the same client-height steps
            // as the header.
            float tileHeight = clientHeight >= 1000 ? 460F
                : clientHeight >= 900 ? 390F : clientHeight >= 820 ? 345F : 300F;
            float buttonHeight = clientHeight >= 1000 ? 106F
                : clientHeight >= 900 ? 96F : clientHeight >= 820 ? 90F : 84F;

            // Height left for the tile area: client height minus root padding, header, footer and
            // the visible guide bar, never below 250. At 1080 px with an 82 px footer and no guide
            // bar: 1080 − 36 − 380 − 82 = 582.
            float mainHeight = Math.Max(250F, clientHeight
                - root.Padding.Vertical - initialHeaderHeight - footerHeight - W1130ActivationGuideHeight);

            // The compact grid uses percent rows, so only the root row needs a fixed height.
            if (layoutIndex == 1)
            {
                root.RowStyles[1].SizeType = SizeType.Absolute;
                root.RowStyles[1].Height = mainHeight;
            }
            else if (tileGrid.RowStyles.Count >= 3)
            {
                float verticalPadding = tileGrid.Padding.Vertical;
                float groupBottom = tileHeight + buttonHeight;
                if (groupBottom + verticalPadding > mainHeight)
                {
                    float shrink = Math.Max(0.72F, (mainHeight - verticalPadding) / groupBottom);
                    tileHeight *= shrink;
                    buttonHeight *= shrink;
                }
                tileGrid.RowStyles[0].Height = tileHeight;
                tileGrid.RowStyles[1].Height = buttonHeight;
                // The empty third row absorbs whatever height the two fixed rows leave.
                tileGrid.RowStyles[2].SizeType = SizeType.Percent;
                tileGrid.RowStyles[2].Height = 100F;
                root.RowStyles[1].SizeType = SizeType.Absolute;
                root.RowStyles[1].Height = mainHeight;
            }
        }

        /// <summary>
        /// Gives all four selector buttons one common font size so their captions stay aligned. For
        /// each button the widest caption line is measured at 12 pt and the size scaled to fit its
        /// content width, and likewise scaled so all lines fit the available height; the smallest
        /// result over the group, clamped to 8 to 12 pt, wins. Example: a 360 px line at 12 pt in
        /// 300 px of content gives 12 × 300 / 360 = 10 pt.
        /// </summary>
        private void FitHeaderSelectorsTogether(int selectorWidth, int availableHeight)
        {
            Button[] group = new[] { themeButton, languageButton, layoutButton, networkButton };
            // Only this four-button header group is reduced.
            Single groupSize = 12F;
            foreach (Button selector in group)
            {
                // Content width per button: column width minus grid padding, button margin, button
                // padding and 8 px.
                int selectorContent = Math.Max(1, selectorWidth
                    - leftSelectorGrid.Padding.Horizontal - selector.Margin.Horizontal
                    - selector.Padding.Horizontal - 8);
                String[] lines = (selector.Text ?? String.Empty)
                    .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                // Left-align uniformly: do not scale each button independently.
                using (Font probe = new Font("Segoe UI", 12F, FontStyle.Bold))
                using (Graphics graphics = selector.CreateGraphics())
                {
                    // Starts at 1 so an empty caption cannot divide by zero.
                    Single widest = 1F;
                    foreach (String line in lines)
                        widest = Math.Max(widest, graphics.MeasureString(line, probe).Width);
                    groupSize = Math.Min(groupSize, 12F * selectorContent / widest);
                    // The needed height is one 12 pt line height per caption line, so the two-line
                    // captions need twice the line height.
                    Single requiredHeight = probe.GetHeight(graphics) * Math.Max(1, lines.Length);
                    Int32 availableLabelHeight = Math.Max(1,
                        availableHeight - selector.Margin.Vertical
                        - selector.Padding.Vertical - 8);
                    groupSize = Math.Min(groupSize,
                        12F * availableLabelHeight / requiredHeight);
                }
            }
            groupSize = Math.Max(8.0F, Math.Min(12F, groupSize));
            foreach (Button selector in group)
            {
                // The font is replaced only when the size differs by more than 0.01 pt, so
                // repeated sizing passes do not keep allocating fonts.
                if (Math.Abs(selector.Font.SizeInPoints - groupSize) > 0.01F)
                {
                    selector.Font = new Font("Segoe UI", groupSize, FontStyle.Bold);
                }
                selector.TextAlign = ContentAlignment.MiddleLeft;
                selector.AutoEllipsis = false;
            }
        }

        private float RequiredCopyrightFooterHeight(int dashboardWidth)
        {
            if (footerLabel == null || footerGrid == null || copyrightPanel == null)
            {
                return 72F;
            }

            int panelWidth = Math.Max(1, dashboardWidth - root.Padding.Horizontal
                - footerGrid.Padding.Horizontal
                - (int)footerGrid.ColumnStyles[1].Width
                - copyrightPanel.Margin.Horizontal - copyrightPanel.Padding.Horizontal);
            int renderedWidth = copyrightPanel.ClientSize.Width - copyrightPanel.Padding.Horizontal;
            int measuringWidth = renderedWidth > 0
                ? Math.Max(1, Math.Min(panelWidth, renderedWidth))
                : panelWidth;

            String copyrightText = footerLabel.Text ?? String.Empty;
            Size exactTextSize = TextRenderer.MeasureText(
                copyrightText, footerLabel.Font, new Size(measuringWidth, Int32.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl
                | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            // DeviceDpiOrZero falls back to 96 when it gives zero or less.
            Int32 screenDpi = this.DeviceDpiOrZero() > 0 ? this.DeviceDpiOrZero() : 96;
            // A margin of 14 px at 96 DPI, scaled with DPI and never below 14, e.g. 21 px at 144
            // DPI.
            Int32 visualMargin = Math.Max(14,
                (Int32)Math.Ceiling(14D * screenDpi / 96D));
            // A text 23 px high adds footer padding 8, panel margin 0, panel padding 8 and margin
            // 14 for 53 px, below the 72 px floor the caller applies.
            return exactTextSize.Height + footerGrid.Padding.Vertical
                + copyrightPanel.Margin.Vertical + copyrightPanel.Padding.Vertical
                + visualMargin;
        }

        private static void FitStartPageHeaderFont(Label label, ref Font ownedFont,
            float preferredSize, float minimumSize, int availableWidth, int availableHeight)
        {
            if (label == null || label.IsDisposed)
            {
                return;
            }

            // Empty lines are dropped; an empty text is measured as a single space so scaling
            // still has one line.
            String[] lines = (label.Text ?? String.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                lines = new[] { " " };
            }

            Single proposed = preferredSize;
            using (Font probeFont = new Font("Segoe UI", preferredSize, FontStyle.Bold,
                GraphicsUnit.Point))
            {
                Int32 widestLine = 1;
                foreach (String line in lines)
                {
                    Size measured = TextRenderer.MeasureText(line, probeFont,
                        new Size(Int32.MaxValue, Int32.MaxValue),
                        TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    widestLine = Math.Max(widestLine, measured.Width);
                }

                Int32 requiredHeight = Math.Max(1, probeFont.Height * lines.Length);
                Single widthScale = (Single)Math.Max(1, availableWidth - 12) / widestLine;
                Single heightScale = (Single)Math.Max(1, availableHeight - 6) / requiredHeight;
                proposed = preferredSize * Math.Min(1F, Math.Min(widthScale, heightScale));
            }

            proposed = Math.Max(minimumSize, (Single)Math.Floor(proposed * 2F) / 2F);
            // No new font when the label already uses the owned Segoe UI bold font of the target
            // size, which avoids allocations on the many resize calls.
            if (ownedFont != null
                && String.Equals(ownedFont.Name, "Segoe UI", StringComparison.OrdinalIgnoreCase)
                && ownedFont.Style == FontStyle.Bold
                && ownedFont.Unit == GraphicsUnit.Point
                && Math.Abs(ownedFont.SizeInPoints - proposed) < 0.01F
                && label.Font == ownedFont)
            {
                return;
            }

            // The label gets the new font before anything is disposed, so it never refers to a
            // disposed font. A different font the label held, such as the one ApplyTheme assigns
            // to title and subtitle, is disposed too unless it is the owned font or the
            // replacement.
            Font previous = label.Font;
            Font replacement = new Font("Segoe UI", proposed, FontStyle.Bold, GraphicsUnit.Point);
            Font releasedOwnedFont = ownedFont;
            ownedFont = replacement;
            label.Font = replacement;
            if (releasedOwnedFont != null)
            {
                releasedOwnedFont.Dispose();
            }
            if (previous != null && previous != releasedOwnedFont && previous != replacement)
            {
                previous.Dispose();
            }
        }

        /// <summary>
        /// Clears the fields before disposing so no later fitting pass can hand a disposed font to
        /// a label; a later FitStartPageHeaderFont call would simply create a new one.
        /// </summary>
        private void DisposeStartPageHeaderFonts()
        {
            Font title = startPageTitleFont;
            Font subtitle = startPageSubtitleFont;
            Font version = startPageVersionFont;
            startPageTitleFont = null;
            startPageSubtitleFont = null;
            startPageVersionFont = null;
            if (title != null) title.Dispose();
            if (subtitle != null) subtitle.Dispose();
            if (version != null) version.Dispose();
        }

        /// <summary>
        /// A rounded group frame with a 42 px caption row and four equal tile rows, matching the
        /// rows 1 to 4 the builders use. Panel and title are registered for ApplyTheme.
        /// </summary>
        private TableLayoutPanel CreateThemeGroup(string caption)
        {
            RoundedBorderTableLayoutPanel panel = new RoundedBorderTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Margin = new Padding(8),
                Padding = new Padding(10),
                BorderStyle = BorderStyle.None,
                Radius = 12,
                BorderWidth = 4.8F
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            for (int i = 1; i < 5; i++) panel.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            Label title = new Label { Dock = DockStyle.Fill, Text = W500Localization.T(caption), Font = new Font("Segoe UI", 15.2F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 4, 0), AutoEllipsis = true };
            panel.Controls.Add(title, 0, 0);
            groupPanels.Add(panel);
            groupTitleLabels.Add(title);
            return panel;
        }

        /// <summary>
        /// Builds one clickable tile: a rounded border panel with the title docked at the top and a
        /// row below holding the description and, in a fixed right column, the page number. The
        /// compact variant is chosen by the client height at build time (below 850 px), so it only
        /// changes on the next rebuild. Every inner control gets the click and hover handlers, so
        /// clicking anywhere on the tile activates its target.
        /// </summary>
        private void AddTileTo(TableLayoutPanel host, int column, int row, DashboardEntry entry, bool alignWithOuterGroup)
        {
            bool compact = ClientSize.Height < 850;
            // Tiles outside a group use 8 px side margins, the same as the group frames, so the
            // bottom-row tiles line up with the group edges above them.
            var border = new W400DashboardForm.RoundedTilePanel
            {
                Dock = DockStyle.Fill,
                Margin = alignWithOuterGroup ? new Padding(8, 5, 8, 1) : (compact ? new Padding(4) : new Padding(6, 5, 6, 5)),
                Padding = compact ? new Padding(11, 4, 11, 5) : new Padding(15, 4, 15, 6),
                Cursor = Cursors.Hand,
                Tag = entry.Target,
                Radius = 12,
                BorderWidth = 4.8F
            };
            var content = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = compact ? 31 : 37,
                ColumnCount = 1,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent,
                Tag = entry.Target
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Label title = new Label
            {
                Dock = DockStyle.Fill,
                Text = entry.Title,
                Font = new Font("Segoe UI", compact ? 14.6F : 16.4F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                Tag = entry.Target
            , UseCompatibleTextRendering = true};
            content.Controls.Add(title, 0, 0);

            Label desc = new Label
            {
                Dock = DockStyle.Fill,
                Text = entry.Description,
                Font = new Font("Segoe UI", compact ? 10.8F : 12.2F, FontStyle.Regular),
                TextAlign = alignWithOuterGroup ? ContentAlignment.MiddleLeft : ContentAlignment.TopLeft,
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0, alignWithOuterGroup ? 1 : 2, 0, 0),
                Tag = entry.Target
            , UseCompatibleTextRendering = true};
            TableLayoutPanel descriptionRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent,
                Tag = entry.Target
            };
            descriptionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The page number column is 171 px wide in compact mode and 190 px otherwise.
            descriptionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, compact ? 171F : 190F));
            descriptionRow.Controls.Add(desc, 0, 0);
            Label number = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Text = W5210ControlNumbering.DashboardPageNumber(entry.Number),
                Font = new Font("Segoe UI", compact ? 10.8F : 12.2F, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0),
                Padding = new Padding(0, 1, 0, 0),
                Tag = entry.Target,
                BackColor = Color.Transparent,
                AutoEllipsis = false,
                UseCompatibleTextRendering = false
            };
            descriptionRow.Controls.Add(number, 1, 0);
            // descriptionRow is added before content; Windows Forms docks the later-added Top
            // control first, so the Fill row takes the space left below the title.
            border.Controls.Add(descriptionRow);
            WireTile(descriptionRow, entry.Target, border);
            WireTile(number, entry.Target, border);
            // The number is registered as a primary label so it takes the tile's main text color,
            // while the description uses the muted one.
            primaryLabels.Add(number);
            border.Controls.Add(content);
            WireTile(border, entry.Target, border);
            WireTile(content, entry.Target, border);
            WireTile(title, entry.Target, border);
            WireTile(desc, entry.Target, border);
            // Hover is cleared only through the border panel's MouseLeave; moving between the
            // tile's own children never clears it.
            WireTileHoverLeave(border);
            tiles.Add(border);
            primaryLabels.Add(title);
            secondaryLabels.Add(desc);
            // The navigation registration that follows uses the key "invitations" for the
            // communications tile and the tile's own target for all others.
            host.Controls.Add(border, column, row);
            // Klickbare Startseiten-Kachel in die lückenlose Navigationsführung aufnehmen.
            W1101UiSettings.RegisterNavigation(border,
                entry.Target == "communications" ? "invitations" : entry.Target);
        }

        /// <summary>
        /// Click activates the target and MouseEnter highlights the owning tile; both are wired to
        /// the tile and to each child because mouse events go to the control under the cursor.
        /// </summary>
        private void WireTile(Control control, string target, W400DashboardForm.RoundedTilePanel tile)
        {
            control.Click += delegate { ActivateTile(target); };
            control.MouseEnter += delegate { SetHoveredTile(tile); };
        }

        /// <summary>
        /// MouseLeave on the border also fires when the cursor moves onto one of its children, so
        /// the cursor position is checked and the highlight stays while it is still within the
        /// tile's client rectangle. A disposed tile or one that is no longer the hovered tile is
        /// left alone.
        /// </summary>
        private void WireTileHoverLeave(W400DashboardForm.RoundedTilePanel tile)
        {
            tile.MouseLeave += delegate
            {
                if (tile.IsDisposed)
                {
                    return;
                }
                Point point = tile.PointToClient(Cursor.Position);
                if (tile.ClientRectangle.Contains(point))
                {
                    return;
                }
                if (hoveredTile == tile)
                {
                    SetHoveredTile(null);
                }
            };
        }

        /// <summary>
        /// Moves the hover highlight: the previous tile gets the plain surface color back, the new
        /// one is tinted toward the accent by 10%, or 6% for the glare-free white theme. Disposed
        /// tiles are skipped, and a repeated call for the same tile does nothing.
        /// </summary>
        private void SetHoveredTile(W400DashboardForm.RoundedTilePanel tile)
        {
            if (hoveredTile == tile)
            {
                return;
            }

            RoundedTilePanel oldTile = hoveredTile;
            hoveredTile = tile;
            if (oldTile != null && !oldTile.IsDisposed)
            {
                Color normalFill = DashboardTileSurface(themes[themeIndex]);
                oldTile.BackColor = normalFill;
                oldTile.FillColor = normalFill;
                oldTile.Invalidate(true);
            }
            if (tile != null && !tile.IsDisposed)
            {
                ThemeDefinition theme = themes[themeIndex];
                Color hoverFill = Blend(DashboardTileSurface(theme), theme.Accent,
                    IsGlareFreeWhiteTheme(theme) ? 0.06f : 0.10f);
                tile.BackColor = hoverFill;
                tile.FillColor = hoverFill;
                tile.Invalidate(true);
            }
        }

        private void ActivateTile(string target)
        {
            // Every activation is counted before any check, including ones refused later in client
            // mode.
            W1703UsageStatistics.Record(W400Edition.DataSubfolder,
                "Dashboard:BW:" + target);
            // "settings" is handled before the client-mode gate, so display settings stay
            // available on client workstations.
            if (string.Equals(target, "settings", StringComparison.OrdinalIgnoreCase))
            {
                ShowDisplaySettings();
                return;
            }
            // A client workstation may open only the areas IsClientWorkArea allows; every other
            // target shows the server-task notice and stops.
            if (W6100MultiUser.ClientModeSelected && !IsClientWorkArea(target))
            {
                W500Localization.ShowMessage(this,
                    "Dieser Rechner ist als Ergebnis-Arbeitsplatz am BW-Server angemeldet. Hier stehen Ergebniserfassung, Kontrolle, Auswertung, Ausgabe und Hilfe zur Verfügung. Teilnehmer-Neuanlage, Stammdaten, Importe, Einladungen, Urkunden und Verwaltung bleiben Aufgaben des Servers.",
                    "Server-Aufgabe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Master data and club directory edit the shared data locally; both refuse again in
            // client mode.
            if (string.Equals(target, "master", StringComparison.OrdinalIgnoreCase)) { OpenSharedMasterData(); return; }
            if (string.Equals(target, "clubs", StringComparison.OrdinalIgnoreCase)) { OpenSharedClubDirectory(); return; }
            if (string.Equals(target, "catalog", StringComparison.OrdinalIgnoreCase)) { ShowStandaloneCatalogCenter(); return; }

            // Help goes through OpenCurrentManual, which ends in the same route host as the other
            // targets.
            if (string.Equals(target, "help", StringComparison.OrdinalIgnoreCase))
            {
                OpenCurrentManual();
                return;
            }

            OpenWTarget(target);
        }

        /// <summary>
        /// Targets open to a client workstation; of the tile targets only "analysis", "output" and
        /// "help" appear in this list.
        /// </summary>
        private static Boolean IsClientWorkArea(String target)
        {
            return String.Equals(target, "analysis", StringComparison.OrdinalIgnoreCase)
                || String.Equals(target, "entry", StringComparison.OrdinalIgnoreCase)
                || String.Equals(target, "control", StringComparison.OrdinalIgnoreCase)
                || String.Equals(target, "output", StringComparison.OrdinalIgnoreCase)
                || String.Equals(target, "help", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "main" shows the reusable host as the visible, maximized workspace in a modal loop;
        /// every other target runs through the hidden route host. After the modal workspace
        /// returns, a host that is still visible is hidden rather than closed so it can be reused.
        /// </summary>
        private void OpenWTarget(string target)
        {
            if (!string.Equals(target, "main", StringComparison.OrdinalIgnoreCase))
            {
                OpenReusableRoute(target);
                return;
            }

            MainForm host = GetReusableRouteHost();
            ConfigureReusableRouteHost(host, true);
            // Clears any dialog result left from the previous use of the same form.
            host.DialogResult = DialogResult.None;
            // Runs once the modal workspace is shown and its window exists.
            BeginInvoke((MethodInvoker)host.PrepareDashboardWorkspace);
            W400ThemeManager.ShowDialogPrepared(host, this);
            if (!host.IsDisposed && host.Visible)
            {
                host.Hide();
            }
        }

        /// <summary>
        /// Returns the single host, creating a new one when none exists or the old one was
        /// disposed. A new host is switched to dashboard reuse and has its handle created at once,
        /// and its presentation starts as Unconfigured.
        /// </summary>
        private MainForm GetReusableRouteHost()
        {
            if (reusableRouteHost != null && !reusableRouteHost.IsDisposed)
            {
                return reusableRouteHost;
            }

            reusableRouteHost = new MainForm(true);
            reusableRouteHost.EnableDashboardReuse();
            // Create the handle immediately.
            reusableRouteHost.CreateControl();
            reusableRouteHostPresentation = ReusableRouteHostPresentation.Unconfigured;
            return reusableRouteHost;
        }

        /// <summary>
        /// Switches the host between two presentations. As workspace it is opaque, sizable,
        /// maximized, centred and in the taskbar; as route owner it is a normal window at the
        /// dashboard's bounds, fully transparent and out of the taskbar, so dialogs it opens have
        /// an owner without a visible second window. Each property is written only when it differs,
        /// since some of them, such as ShowInTaskbar, make Windows Forms recreate the window
        /// handle.
        /// </summary>
        private void ConfigureReusableRouteHost(MainForm host, Boolean mainWorkspace)
        {
            if (host == null || host.IsDisposed)
            {
                return;
            }

            if (mainWorkspace)
            {
                if (!host.ShowInTaskbar)
                {
                    host.ShowInTaskbar = true;
                }
                if (host.Opacity != 1.0)
                {
                    host.Opacity = 1.0;
                }
                if (host.FormBorderStyle != FormBorderStyle.Sizable)
                {
                    host.FormBorderStyle = FormBorderStyle.Sizable;
                }
                if (host.StartPosition != FormStartPosition.CenterScreen)
                {
                    host.StartPosition = FormStartPosition.CenterScreen;
                }
                if (host.WindowState != FormWindowState.Maximized)
                {
                    host.WindowState = FormWindowState.Maximized;
                }
                if (reusableRouteHostPresentation != ReusableRouteHostPresentation.MainWorkspace)
                {
                    reusableRouteHostPresentation = ReusableRouteHostPresentation.MainWorkspace;
                }
                return;
            }

            if (host.WindowState != FormWindowState.Normal)
            {
                host.WindowState = FormWindowState.Normal;
            }
            if (host.ShowInTaskbar)
            {
                host.ShowInTaskbar = false;
            }
            if (host.Opacity != 0.0)
            {
                host.Opacity = 0.0;
            }
            if (host.StartPosition != FormStartPosition.Manual)
            {
                host.StartPosition = FormStartPosition.Manual;
            }
            // The transparent owner takes the dashboard's exact bounds, so dialogs centred on
            // their owner appear over the dashboard.
            Rectangle routeHostBounds = Bounds;
            if (host.Bounds != routeHostBounds)
            {
                host.Bounds = routeHostBounds;
            }
            if (reusableRouteHostPresentation != ReusableRouteHostPresentation.RouteOwner)
            {
                reusableRouteHostPresentation = ReusableRouteHostPresentation.RouteOwner;
            }
        }

        /// <summary>
        /// Shows the transparent host owned by the dashboard, lets it open the target and hides it
        /// in finally, even when the route throws. If the route asked for the workspace, the main
        /// workspace opens afterwards through OpenWTarget.
        /// </summary>
        private void OpenReusableRoute(string target)
        {
            MainForm host = GetReusableRouteHost();
            ConfigureReusableRouteHost(host, false);
            try
            {
                host.DialogResult = DialogResult.None;
                if (!host.Visible)
                {
                    host.Show(this);
                }
                host.OpenDashboardTarget(target);
            }
            finally
            {
                if (!host.IsDisposed && host.Visible)
                {
                    host.Hide();
                }
            }
            // A route that asked for a section of the workspace (3.1 … 3.3) shows it there.
            if (!host.IsDisposed && host.DashboardWorkspaceRequested)
            {
                OpenWTarget("main");
            }
        }

        /// <summary>
        /// Asks the host to release its reusable instance; any exception is swallowed because this
        /// runs while the form closes, and the reference is dropped either way.
        /// </summary>
        private void DisposeReusableRouteHost()
        {
            if (reusableRouteHost == null)
            {
                return;
            }
            try
            {
                if (!reusableRouteHost.IsDisposed)
                {
                    reusableRouteHost.ReleaseDashboardReusableInstance();
                }
            }
            catch
            {
            }
            reusableRouteHost = null;
            reusableRouteHostPresentation = ReusableRouteHostPresentation.Unconfigured;
        }

        /// <summary>
        /// Modal catalog menu. Entries 4.1, 4.2 and 4.5 are handled in this form (shared master
        /// data, the XML browser and the audit); 4.3, 4.4, 4.6 and 4.7 go as catalog targets to the
        /// hidden route host. Buttons fill the two-column grid in pairs, 4.7 sits alone and the
        /// back button spans both columns.
        /// </summary>
        private void ShowStandaloneCatalogCenter()
        {
            using (Form form = new Form())
            {
                form.Text = W500Localization.ProgramText("4.0 Katalogzentrum – BW-0.3.0.0");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new System.Drawing.Size(980, 640);
                form.MinimumSize = new System.Drawing.Size(820, 560);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                TableLayoutPanel layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6,
                    Padding = new Padding(20), AutoScroll = false
                };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
                Label title = new Label { Dock = DockStyle.Fill, Text = "4.0 Katalogzentrum", Font = new Font("Segoe UI", 18F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8) };
                layout.Controls.Add(title, 0, 0); layout.SetColumnSpan(title, 2);
                Button organization = MakeCatalogButton("4.1 Verbände, Organisationen und Mitgliedschaften");
                Button catalogBrowser = MakeCatalogButton("4.2 Verbands- und Disziplinkatalog anzeigen");
                Button custom = MakeCatalogButton("4.3 Freie Disziplinen");
                Button import = MakeCatalogButton("4.4 Katalogergänzung importieren und prüfen");
                Button audit = MakeCatalogButton("4.5 Katalogdaten prüfen");
                Button exchange = MakeCatalogButton("4.6 Freie Disziplinen austauschen");
                Button reference = MakeCatalogButton("4.7 " + BW0300ReferenceText.T("title"));
                organization.Click += delegate { OpenSharedMasterData(); };
                catalogBrowser.Click += delegate { ShowStandaloneCatalogBrowser(); };
                custom.Click += delegate { OpenInvisibleMainRoute("catalog-custom"); };
                import.Click += delegate { OpenInvisibleMainRoute("catalog-import"); };
                audit.Click += delegate { ShowStandaloneCatalogAudit(); };
                exchange.Click += delegate { OpenInvisibleMainRoute("catalog-exchange"); };
                reference.Click += delegate { OpenInvisibleMainRoute("catalog-reference"); };
                layout.Controls.Add(organization, 0, 1); layout.Controls.Add(catalogBrowser, 1, 1);
                layout.Controls.Add(custom, 0, 2); layout.Controls.Add(import, 1, 2);
                layout.Controls.Add(audit, 0, 3); layout.Controls.Add(exchange, 1, 3);
                layout.Controls.Add(reference, 0, 4);
                Button back = MakeCatalogButton("← Zurück"); back.Click += delegate { form.Close(); };
                layout.Controls.Add(back, 0, 5); layout.SetColumnSpan(back, 2);
                form.Controls.Add(layout);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        private Button MakeCatalogButton(string text)
        {
            return new Button { Text = text, Dock = DockStyle.Fill, Margin = new Padding(10), Font = new Font("Segoe UI", 11F, FontStyle.Bold), FlatStyle = FlatStyle.Flat, AutoEllipsis = true };
        }

        /// <summary>
        /// Same as OpenReusableRoute; only the catalog menu calls it under this name.
        /// </summary>
        private void OpenInvisibleMainRoute(string target)
        {
            OpenReusableRoute(target);
        }

        /// <summary>
        /// Looks in the KATALOGE subfolder beside the program first, then in the program folder
        /// itself; the second path is returned even if it does not exist, so callers check it.
        /// </summary>
        private string CatalogFilePath()
        {
            string primary = Path.Combine(Application.StartupPath, "KATALOGE", "Verbaende-Disziplinen-2026-07-21.xml");
            if (File.Exists(primary)) return primary;
            return Path.Combine(Application.StartupPath, "Verbaende-Disziplinen-2026-07-21.xml");
        }

        /// <summary>
        /// Read-only grid of every Discipline element directly below the root of the catalog XML,
        /// one row each with federation, weapon type, code, name and distance. A missing attribute
        /// casts to null and leaves its cell empty.
        /// </summary>
        private void ShowStandaloneCatalogBrowser()
        {
            string path = CatalogFilePath();
            if (!File.Exists(path))
            {
                W500Localization.ShowMessage("Katalogdatei nicht gefunden:\r\n" + path, "4.2 Katalog", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (Form form = new Form())
            {
                form.Text = "4.2 Verbands- und Disziplinkatalog anzeigen";
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new System.Drawing.Size(1180, 720);
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
                grid.Columns.Add("Federation", "Verband");
                grid.Columns.Add("Weapon", "Sportgeräteart");
                grid.Columns.Add("Code", "Code");
                grid.Columns.Add("Name", "Disziplin");
                grid.Columns.Add("Distance", "Entfernung");
                foreach (var item in XDocument.Load(path).Root.Elements("Discipline"))
                {
                    grid.Rows.Add((string)item.Attribute("Federation"), (string)item.Attribute("WeaponType"), (string)item.Attribute("Code"), (string)item.Attribute("Name"), (string)item.Attribute("Distance"));
                }
                // The bar is added after the grid; the later control docks first, so the bar stays
                // at the bottom and the grid fills the rest.
                Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 54 };
                Button back = new Button { Text = "← Zurück", Dock = DockStyle.Right, Width = 180 };
                back.Click += delegate { form.Close(); };
                bar.Controls.Add(back);
                form.Controls.Add(grid);
                form.Controls.Add(bar);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Counts catalog entries and those with a blank federation, code or name; the summary uses
        /// a warning icon as soon as any count is above zero. For 120 entries with two missing
        /// codes it reports 120, 0, 2, 0 with a warning.
        /// </summary>
        private void ShowStandaloneCatalogAudit()
        {
            string path = CatalogFilePath();
            if (!File.Exists(path))
            {
                W500Localization.ShowMessage("Katalogdatei nicht gefunden.", "4.5 Katalogdaten prüfen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var disciplines = XDocument.Load(path).Root.Elements("Discipline").ToList();
            int missingFederation = disciplines.Count(x => string.IsNullOrWhiteSpace((string)x.Attribute("Federation")));
            int missingCode = disciplines.Count(x => string.IsNullOrWhiteSpace((string)x.Attribute("Code")));
            int missingName = disciplines.Count(x => string.IsNullOrWhiteSpace((string)x.Attribute("Name")));
            W500Localization.ShowMessage(W500Localization.ProgramText("Katalogeinträge: ") + disciplines.Count + "\r\n" + W500Localization.ProgramText("Fehlender Verband: ") + missingFederation + "\r\n" + W500Localization.ProgramText("Fehlender Code: ") + missingCode + "\r\n" + W500Localization.ProgramText("Fehlender Name: ") + missingName, "4.5 Katalogdaten prüfen", MessageBoxButtons.OK, (missingFederation + missingCode + missingName == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning));
        }

        /// <summary>
        /// Loads the authoritative shared data and normalizes it only when the server generation
        /// differs from the last one that normalized without changes. Fingerprints before and after
        /// EnsureW3Data and EnsureDefaults show whether normalization changed anything; if not, the
        /// generation is recorded and later loads skip the work, otherwise the caller must save and
        /// SaveSharedData records the new generation.
        /// </summary>
        private AppData LoadSharedData(out bool normalizationChanged)
        {
            var data = W6100MultiUser.LoadAuthoritativeData();
            // Ein Arbeitsplatz darf denselben unveränderten freigegebenen
            // Snapshot nicht nach Neustart oder Oberflächenwechsel erneut vollständig
            // prüfen. Die erneute Prüfung startet ausschließlich bei neuer Serverversion
            // oder nach einer lokal erkannten Datenänderung.
            Int64 sharedGeneration = W6100MultiUser.KnownGeneration;
            if (sharedGeneration == normalizedSharedGeneration)
            {
                normalizationChanged = false;
                return data;
            }
            String before = W1703DataSeparation.SharedFingerprint(data);
            W3DataTools.EnsureW3Data(data);
            W31ClubDirectoryTools.EnsureDefaults(data);
            normalizationChanged = !string.Equals(before, W1703DataSeparation.SharedFingerprint(data), StringComparison.Ordinal);
            if (!normalizationChanged)
            {
                normalizedSharedGeneration = sharedGeneration;
            }
            return data;
        }

        /// <summary>
        /// Client workstations may not save shared data and get an exception; null saves an empty
        /// AppData. After saving, the current generation is recorded as normalized, so the next
        /// load does not normalize data just written here.
        /// </summary>
        private void SaveSharedData(AppData shared)
        {
            if (W6100MultiUser.ClientModeSelected)
            {
                throw new InvalidOperationException(
                    "Stammdaten werden ausschließlich am Server-Arbeitsplatz gepflegt. Ergebnis-Arbeitsplätze dürfen vorhandene Ergebnisdatensätze bearbeiten.");
            }
            W6100MultiUser.SaveSharedDataSections(shared ?? new AppData());
            normalizedSharedGeneration = W6100MultiUser.KnownGeneration;
        }

        /// <summary>
        /// Refused in client mode. Normalized data is saved before the form opens, and the form's
        /// save callback writes the same shared instance back.
        /// </summary>
        private void OpenSharedMasterData()
        {
            if (W6100MultiUser.ClientModeSelected)
            {
                W500Localization.ShowMessage(this,
                    "Verbände, Mitglieder und Stammdaten werden ausschließlich am Server-Arbeitsplatz gepflegt.",
                    "Server-Aufgabe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bool chg; AppData shared = LoadSharedData(out chg); if (chg) SaveSharedData(shared);
            using (W3MasterDataForm form = new W3MasterDataForm(shared, delegate { SaveSharedData(shared); })) { W400ThemeManager.ShowDialogPrepared(form, this); }
        }

        /// <summary>
        /// Same load, save and callback pattern as OpenSharedMasterData, for the club directory.
        /// </summary>
        private void OpenSharedClubDirectory()
        {
            if (W6100MultiUser.ClientModeSelected)
            {
                W500Localization.ShowMessage(this,
                    "Vereinsstammdaten und Logos werden ausschließlich am Server-Arbeitsplatz gepflegt.",
                    "Server-Aufgabe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bool chg; AppData shared = LoadSharedData(out chg); if (chg) SaveSharedData(shared);
            using (W31ClubDirectoryForm form = new W31ClubDirectoryForm(shared, delegate { SaveSharedData(shared); }, false)) { W400ThemeManager.ShowDialogPrepared(form, this); }
        }

        /// <summary>
        /// Help is an ordinary route target.
        /// </summary>
        private void OpenCurrentManual()
        {
            OpenWTarget("help");
        }

        /// <summary>
        /// Modal picker with one swatch per theme, painted in that theme's own surface and text
        /// colors, and one button per language. Picking a theme recolors without rebuilding,
        /// picking a language rebuilds the layout; both save the settings and close the dialog.
        /// </summary>
        private void ShowDisplaySettings()
        {
            using (Form form = new Form())
            {
                form.Text = W400Edition.VersionText + " - " + W500Localization.T("Farbe und Sprache");
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MaximizeBox = true;
                form.MinimizeBox = false;
                form.ClientSize = new System.Drawing.Size(1060, 520);
                form.MinimumSize = new System.Drawing.Size(860, 460);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                form.AutoScroll = true;
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Padding = new Padding(16), AutoScroll = true };
                for (int column = 0; column < 3; column++) layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 132F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 132F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
                Label title = new Label { Dock = DockStyle.Fill, Text = "Darstellung der Kacheloberfläche", Font = new Font("Segoe UI", 14F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Padding = new Padding(8, 0, 8, 0) };
                layout.Controls.Add(title, 0, 0); layout.SetColumnSpan(title, 3);

                FlowLayoutPanel themePanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = true, Padding = new Padding(6), BorderStyle = BorderStyle.FixedSingle };
                string[] themeNames = themes.Select(theme => theme.Name).ToArray();
                for (int i = 0; i < themes.Length; i++)
                {
                    // A for loop shares one variable across iterations, so each click handler
                    // needs its own copy; without it every swatch would use themes.Length.
                    int selected = i;
                    // Captions are numbered from the index, so the first theme becomes "BW-00.21".
                    Button swatch = new Button
                    {
                        Text = "BW-00.2" + (i + 1).ToString(CultureInfo.InvariantCulture) + " "
                            + W500Localization.T(themeNames[i]),
                        Tag = "NO_LOCALIZE", Width = 220, Height = 72, Margin = new Padding(6),
                        BackColor = themes[i].Surface, ForeColor = themes[i].Text, FlatStyle = FlatStyle.Flat,
                        Font = new Font("Segoe UI", 10F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
                        Padding = new Padding(10, 0, 4, 0), AutoEllipsis = false
                    };
                    swatch.Click += delegate { themeIndex = selected; SaveSettings(); ApplyTheme(); ApplyStartPageSizing(); form.Close(); };
                    themePanel.Controls.Add(swatch);
                }
                layout.Controls.Add(themePanel, 0, 1);
                layout.SetColumnSpan(themePanel, 3);

                FlowLayoutPanel languagePanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = true, Padding = new Padding(6), BorderStyle = BorderStyle.FixedSingle };
                // Eight fixed language captions; button i sets language index i.
                string[] shortLanguageNames = new[] {
                    "BW-00.31 Deutsch", "BW-00.32 Русский", "BW-00.33 English",
                    "BW-00.34 Nederlands", "BW-00.35 Français", "BW-00.36 Español",
                    "BW-00.37 Português", "BW-00.38 Ελληνικά" };
                for (int i = 0; i < shortLanguageNames.Length; i++)
                {
                    int selected = i;
                    Button button = new Button { Text = shortLanguageNames[i], Tag = "NO_LOCALIZE", Width = 220, Height = 72, Margin = new Padding(6), Font = new Font("Segoe UI", 10F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 4, 0), AutoEllipsis = false };
                    button.Click += delegate { languageIndex = selected; W500Localization.SetLanguage(selected); SaveSettings(); RebuildLayoutAndApplyTheme(); form.Close(); };
                    languagePanel.Controls.Add(button);
                }
                layout.Controls.Add(languagePanel, 0, 2);
                layout.SetColumnSpan(languagePanel, 3);

                FlowLayoutPanel actionPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(5) };
                Button close = new Button { Text = "BW-00.90 " + W500Localization.T("Schließen"), Tag = "NO_LOCALIZE", Width = 220, Height = 42, Margin = new Padding(5), DialogResult = DialogResult.OK, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
                actionPanel.Controls.Add(close); layout.Controls.Add(actionPanel, 0, 3); layout.SetColumnSpan(actionPanel, 3);
                form.Controls.Add(layout); form.AcceptButton = close;
                W400ThemeManager.ApplyNow(form);
                W5209ResponsiveLayout.Attach(form);
                W5210ControlNumbering.Attach(form);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Applies the current theme to every start-page control. Colors go first, then title,
        /// subtitle and footer get default fonts that the callers' following ApplyStartPageSizing
        /// fits again; the theme manager then styles the whole form, frames get the lightened
        /// accent, and numbering runs last.
        /// </summary>
        private void ApplyTheme()
        {
            W400ThemeManager.SetTheme(themeIndex);
            W5210ControlNumbering.SetEnabled(true);
            var theme = themes[Math.Max(0, Math.Min(themeIndex, themes.Length - 1))];
            Color tileFill = DashboardTileSurface(theme);
            Color tilePrimaryText = DashboardTilePrimaryText(theme);
            Color tileSecondaryText = DashboardTileSecondaryText(theme);
            BackColor = theme.Background;
            root.BackColor = theme.Background;
            header.BackColor = theme.Background;
            tileGrid.BackColor = theme.Background;
            footerGrid.BackColor = theme.Background;
            titleLabel.ForeColor = theme.Text;
            subtitleLabel.ForeColor = theme.Accent;
            footerLabel.ForeColor = theme.Muted;
            footerLabel.BackColor = Color.Transparent;
            if (osLabel != null)
            {
                osLabel.Text = String.Empty;
                osLabel.ForeColor = theme.Accent;
                osLabel.BackColor = theme.Background;
            }
            if (copyrightPanel != null)
            {
                copyrightPanel.BackColor = theme.Background;
                // Borders use the accent lightened by 16 per channel, e.g. accent 0,120,200 gives
                // 16,136,216.
                copyrightPanel.BorderColor = Lighten(theme.Accent, 16);
            }

            // Refreshes the selector captions for the new theme name before the buttons are
            // recolored.
            UpdateHeaderSelectors();
            foreach (Button button in new[] { themeButton, languageButton, layoutButton, networkButton, exitButton })
            {
                if (button == null) continue;
                button.BackColor = theme.SurfaceAlt;
                button.ForeColor = theme.Text;
                button.FlatAppearance.BorderColor = theme.Accent;
                button.FlatAppearance.MouseOverBackColor = theme.Surface;
                button.FlatAppearance.MouseDownBackColor = theme.SurfaceAlt;
            }
            foreach (var tile in tiles)
            {
                tile.BackColor = tileFill;
                tile.ForeColor = tilePrimaryText;
                tile.BorderStyle = BorderStyle.None;
                var rounded = tile as W400DashboardForm.RoundedTilePanel;
                if (rounded != null)
                {
                    rounded.FillColor = tileFill;
                    rounded.BorderColor = Lighten(theme.Accent, 16);
                }
                tile.Invalidate(true);
            }
            foreach (var label in primaryLabels) label.ForeColor = tilePrimaryText;
            foreach (var label in secondaryLabels) label.ForeColor = tileSecondaryText;
            foreach (var panel in groupPanels)
            {
                panel.BackColor = theme.Background;
                panel.ForeColor = theme.Text;
                var rounded = panel as W400DashboardForm.RoundedBorderTableLayoutPanel;
                if (rounded != null) rounded.BorderColor = Lighten(theme.Accent, 16);
            }
            foreach (var label in groupTitleLabels) label.ForeColor = theme.Text;

            titleLabel.Font = new Font("Segoe UI", 30F, FontStyle.Bold);
            subtitleLabel.Font = new Font("Segoe UI", 13.5F, FontStyle.Bold);
            footerLabel.Font = new Font("Segoe UI", 12.6F, FontStyle.Bold);
            W400ThemeManager.ApplyNow(this);
            W1814UniformFrames.Apply(this, Lighten(theme.Accent, 16));
            // The design runtime/theme may have changed caption fonts
            // above. Continue the document-order numbers only after that pass.
            W5210ControlNumbering.Apply(this);
            // Invalidate plus Update repaints the grid immediately instead of waiting for the next
            // paint message.
            tileGrid.Invalidate(true);
            tileGrid.Update();
        }

        /// <summary>
        /// The glare-free white theme is recognized by its name, ignoring case; a theme with
        /// another name gets the stronger hover tint.
        /// </summary>
        private static Boolean IsGlareFreeWhiteTheme(ThemeDefinition theme)
        {
            return theme != null && String.Equals(theme.Name, "Blendfrei Weiß",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The three tile color helpers map straight to the theme's surface, text and muted colors.
        /// </summary>
        private static Color DashboardTileSurface(ThemeDefinition theme)
        {
            return theme.Surface;
        }

        private static Color DashboardTilePrimaryText(ThemeDefinition theme)
        {
            return theme.Text;
        }

        private static Color DashboardTileSecondaryText(ThemeDefinition theme)
        {
            return theme.Muted;
        }

        /// <summary>
        /// Linear mix of the RGB channels with amount clamped to 0..1, keeping the alpha of from.
        /// Surface 240,240,240 toward accent 0,120,200 at 0.10 gives 216, 228, 236.
        /// </summary>
        private static Color Blend(Color from, Color to, float amount)
        {
            amount = Math.Max(0f, Math.Min(1f, amount));
            int r = (int)Math.Round(from.R + (to.R - from.R) * amount);
            int g = (int)Math.Round(from.G + (to.G - from.G) * amount);
            int b = (int)Math.Round(from.B + (to.B - from.B) * amount);
            return Color.FromArgb(from.A, r, g, b);
        }

        /// <summary>
        /// Adds the amount to each channel and caps at 255, keeping alpha; a channel of 250 plus 16
        /// becomes 255.
        /// </summary>
        private static Color Lighten(Color color, int amount)
        {
            return Color.FromArgb(color.A,
                Math.Min(255, color.R + amount),
                Math.Min(255, color.G + amount),
                Math.Min(255, color.B + amount));
        }


        /// <summary>
        /// Checks run in order and each failure cancels the close: confirmation unless the exit
        /// button or a non-user reason closed the form, the multi-user veto with its protection
        /// dialog, the host's draft save and the final server shutdown. Only when all pass does the
        /// base handler run.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!explicitExitRequested && e.CloseReason == CloseReason.UserClosing)
            {
                if (W500Localization.ShowMessage(this, "Wirklich beenden?", "Programm beenden", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes) { e.Cancel = true; return; }
            }
            String shutdownMessage;
            if (!W6100MultiUser.CanCloseApplication(out shutdownMessage))
            {
                e.Cancel = true;
                ShowServerCloseProtection(shutdownMessage);
                return;
            }
            String preparationMessage;
            // Only an existing host is asked to save open input as a draft; without a host this
            // step is skipped.
            if (reusableRouteHost != null && !reusableRouteHost.IsDisposed
                && !reusableRouteHost.TryPrepareDashboardShutdown(out preparationMessage))
            {
                e.Cancel = true;
                W500Localization.ShowMessage(this,
                    "Die offenen Eingaben konnten nicht automatisch als Entwurf gespeichert werden. BW bleibt geöffnet.\r\n\r\n"
                    + preparationMessage, "Speichern vor dem Beenden fehlgeschlagen",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // A failing final shutdown keeps the program open and reports the error.
            try
            {
                W6100MultiUser.ShutdownCleanly();
            }
            catch (Exception shutdownError)
            {
                e.Cancel = true;
                W500Localization.ShowMessage(this,
                    "Die abschließende Server-Sicherung ist fehlgeschlagen. BW bleibt geöffnet.\r\n\r\n"
                    + shutdownError.Message, "Server darf noch nicht beendet werden",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Shown when the server may not close yet: the veto message, the current members, a button
        /// to refresh that list and one that sends a logout request to all signed-in workstations.
        /// It only informs; the close stays cancelled after it returns.
        /// </summary>
        private void ShowServerCloseProtection(String protectionMessage)
        {
            using (Form form = new Form())
            {
                form.Text = "BW-SERVER BLEIBT AKTIV";
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new System.Drawing.Size(760, 370);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18) };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 74F));
                Label message = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = protectionMessage,
                    Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                layout.Controls.Add(message, 0, 0);
                ListBox list = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F) };
                foreach (String member in W6100MultiUser.CurrentSystemMembers()) { list.Items.Add(W500Localization.ProgramText(member)); }
                layout.Controls.Add(list, 0, 1);
                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = true, Padding = new Padding(4)
                };
                Button keepOpen = new Button { Text = "Zurück zu BW", Width = 165, Height = 46, DialogResult = DialogResult.OK, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
                Button showMembers = new Button { Text = "Angemeldete Arbeitsplätze anzeigen", Width = 260, Height = 46, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
                Button notify = new Button { Text = "Hinweis senden: Bitte abmelden", Width = 245, Height = 46, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
                showMembers.Click += delegate
                {
                    list.Items.Clear();
                    foreach (String member in W6100MultiUser.CurrentSystemMembers()) { list.Items.Add(W500Localization.ProgramText(member)); }
                };
                notify.Click += delegate { W6100MultiUser.SendPleaseLogoutNotice(); W500Localization.ShowMessage(form, "Der Hinweis wurde an alle angemeldeten Arbeitsplätze übergeben.", "BW-Server", MessageBoxButtons.OK, MessageBoxIcon.Information); };
                buttons.Controls.Add(keepOpen); buttons.Controls.Add(showMembers); buttons.Controls.Add(notify);
                layout.Controls.Add(buttons, 0, 2);
                // Lets the button row grow when the three buttons wrap on a narrow dialog,
                // starting from 74 px.
                W5209ResponsiveLayout.BindWrappedFlowHeight(buttons, 74);
                form.Controls.Add(layout);
                form.AcceptButton = keepOpen;
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Reads key=value lines; lines without '=' or with a non-integer value are skipped, and
        /// the three indexes are clamped to their valid ranges. An I/O error leaves the values not
        /// yet read at their defaults. It needs settingsFile, so it runs after InitializeDashboard.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(settingsFile)) return;
                foreach (string line in File.ReadAllLines(settingsFile))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    int value;
                    if (!int.TryParse(line.Substring(eq + 1).Trim(), out value)) continue;
                    if (key.Equals("Theme", StringComparison.OrdinalIgnoreCase)) themeIndex = Math.Max(0, Math.Min(value, themes.Length - 1));
                    else if (key.Equals("Layout", StringComparison.OrdinalIgnoreCase)) layoutIndex = Math.Max(0, Math.Min(value, layoutNames.Length - 1));
                    else if (key.Equals("Language", StringComparison.OrdinalIgnoreCase))
                    {
                        // Without LanguageSchema=2, stored indexes 1..5 are shifted to 2..6.
                        if (!File.ReadAllLines(settingsFile).Any(x => String.Equals(x.Trim(), "LanguageSchema=2", StringComparison.OrdinalIgnoreCase))
                            && value >= 1 && value <= 5) value++;
                        // An older file with Language=3 and no LanguageSchema=2 line ends up with
                        // index 4.
                        languageIndex = Math.Max(0, Math.Min(value, W500Localization.LanguageCount - 1));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file. LanguageSchema=2 is always written so the next load skips the
        /// old index shift, and the splash variant is read from the current file before overwriting
        /// so that value survives. Errors are ignored.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
                File.WriteAllText(settingsFile,
                    "Theme=" + themeIndex + Environment.NewLine +
                    "Layout=" + layoutIndex + Environment.NewLine +
                    "Language=" + languageIndex + Environment.NewLine +
                    "LanguageSchema=2" + Environment.NewLine +
                    "SplashVariant="
                        + BW1131StartupOptions.ReadVariant(settingsFile).ToString(CultureInfo.InvariantCulture)
                        + Environment.NewLine);
            }
            catch { }
        }

        private static void ConfigureW1130Network(IWin32Window owner)
        {
            // Only the installed network enabler creates a network firewall rule. The
            // administrator rights are requested solely for that separate rule change.
            try
            {
                // The rule is bound to the program file next to the running assembly; if that file
                // is missing, the generic failure message appears.
                String exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BW.exe");
                if (!File.Exists(exe))
                {
                    throw new FileNotFoundException(exe);
                }
                // The script creates, or updates if already present, one inbound TCP rule and one
                // inbound UDP rule allowing the program on the private profile from the local
                // subnet only; it exits 0 on success and 1 on any error. Single quotes in the path
                // are doubled for the PowerShell string literal.
                String script = "$ErrorActionPreference='Stop'; try { $exe='" + exe.Replace("'", "''") + "'; $tcp=Get-NetFirewallRule -Name 'DraleVex.BW.Local.TCP' -ErrorAction SilentlyContinue; if($tcp){$tcp | Set-NetFirewallRule -Direction Inbound -Action Allow -Enabled True -Profile Private -RemoteAddress LocalSubnet -Program $exe; $tcp | Get-NetFirewallPortFilter | Set-NetFirewallPortFilter -Protocol TCP -LocalPort 52200,52201} else{New-NetFirewallRule -Name 'DraleVex.BW.Local.TCP' -DisplayName 'B-Software BW - lokales Netzwerk' -Direction Inbound -Action Allow -Enabled True -Profile Private -RemoteAddress LocalSubnet -Program $exe -Protocol TCP -LocalPort 52200,52201 | Out-Null}; $udp=Get-NetFirewallRule -Name 'DraleVex.BW.Local.UDP' -ErrorAction SilentlyContinue; if($udp){$udp | Set-NetFirewallRule -Direction Inbound -Action Allow -Enabled True -Profile Private -RemoteAddress LocalSubnet -Program $exe; $udp | Get-NetFirewallPortFilter | Set-NetFirewallPortFilter -Protocol UDP -LocalPort 52201} else{New-NetFirewallRule -Name 'DraleVex.BW.Local.UDP' -DisplayName 'B-Software BW - lokale Serversuche' -Direction Inbound -Action Allow -Enabled True -Profile Private -RemoteAddress LocalSubnet -Program $exe -Protocol UDP -LocalPort 52201 | Out-Null}; exit 0 } catch { exit 1 }";
                // EncodedCommand takes Base64 of the UTF-16LE script text, which Encoding.Unicode
                // gives, so the script needs no command-line quoting.
                ProcessStartInfo start = new ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                        @"WindowsPowerShell\v1.0\powershell.exe"),
                    "-NoProfile -NonInteractive -EncodedCommand "
                    + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
                // The runas verb requests elevation and needs shell execution; declining the
                // prompt throws and ends in the generic failure message.
                start.UseShellExecute = true;
                start.Verb = "runas";
                start.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process process = Process.Start(start))
                {
                    if (process == null)
                    {
                        throw new InvalidOperationException(W1130BrowserWords.NetworkError);
                    }
                    // Waits for the elevated process and reports success only for exit code 0.
                    process.WaitForExit();
                    MessageBox.Show(owner, process.ExitCode == 0
                        ? W1130BrowserWords.NetworkDone : W1130BrowserWords.NetworkError,
                        W1130BrowserWords.Network, MessageBoxButtons.OK,
                        process.ExitCode == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
            }
            catch (Exception)
            {
                MessageBox.Show(owner, W1130BrowserWords.NetworkError,
                    W1130BrowserWords.Network, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Browser access dialog: makes sure the browser server is running, then lists its
        /// addresses with copy, shortcut and open buttons, the firewall helper, the pairing code
        /// and the certificate fingerprint with export. The form is created outside a using and
        /// disposed in finally.
        /// </summary>
        private static void ShowW1130BrowserAccess(IWin32Window owner)
        {
            W6100MultiUser.EnsureBrowserServer();
            Form form = new Form { Text = W1130BrowserWords.Title, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new System.Drawing.Size(830, 690), MinimumSize = new System.Drawing.Size(720, 570), AutoScaleMode = AutoScaleMode.Dpi };
            try
            {
                FlowLayoutPanel body = new FlowLayoutPanel { Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18) };
                Func<String, Label> caption = value => new Label { Text = value, AutoSize = true,
                    MaximumSize = new System.Drawing.Size(750, 0), Margin = new Padding(0, 8, 0, 6) };
                body.Controls.Add(caption(W1130BrowserWords.Intro));
                body.Controls.Add(caption(W1130BrowserWords.Address));
                ComboBox addresses = new ComboBox { Width = 730, DropDownStyle = ComboBoxStyle.DropDownList };
                addresses.Items.AddRange(W6100MultiUser.BrowserAddresses);
                // The first address is preselected, so copy, shortcut and open act on a selected
                // item whenever they are enabled.
                if (addresses.Items.Count > 0) { addresses.SelectedIndex = 0; }
                body.Controls.Add(addresses);
                FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true,
                    MaximumSize = new System.Drawing.Size(750, 0) };
                Button copy = new Button { Text = W1101LicenseWords.Copy, AutoSize = true };
                Button shortcut = new Button { Text = W1130BrowserWords.Shortcut, AutoSize = true };
                Button open = new Button { Text = W1130BrowserWords.Open, AutoSize = true };
                // Copy, shortcut and open are enabled only when the browser runs and at least one
                // address exists.
                Boolean available = W6100MultiUser.BrowserRunning && addresses.Items.Count > 0;
                copy.Enabled = shortcut.Enabled = open.Enabled = available;
                copy.Click += delegate
                {
                    if (addresses.SelectedItem != null) { Clipboard.SetText(addresses.SelectedItem.ToString()); }
                };
                shortcut.Click += delegate
                {
                    using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Internet (*.url)|*.url",
                        FileName = "BW2-Wettkampf-Manager.url", OverwritePrompt = true })
                    {
                        if (dialog.ShowDialog(form) == DialogResult.OK)
                        {
                            try
                            {
                                // Writes a minimal Internet shortcut file holding the selected
                                // address.
                                File.WriteAllText(dialog.FileName, "[InternetShortcut]\r\nURL="
                                    + addresses.SelectedItem + "\r\n", Encoding.UTF8);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(form, ex.Message, W1130BrowserWords.Title,
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                    }
                };
                open.Click += delegate
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(addresses.SelectedItem.ToString()) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(form, ex.Message, W1130BrowserWords.Title,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                row.Controls.Add(copy); row.Controls.Add(shortcut); row.Controls.Add(open);
                body.Controls.Add(row);
                Button network = new Button { Text = W1130BrowserWords.Network, AutoSize = true };
                network.Click += delegate { ConfigureW1130Network(form); };
                body.Controls.Add(network);
                // When access is unavailable, the browser status is shown under the missing
                // notice.
                if (!available)
                {
                    body.Controls.Add(caption(W1130BrowserWords.Missing + Environment.NewLine
                        + W6100MultiUser.BrowserStatus));
                }
                body.Controls.Add(caption(W1130BrowserWords.Pairing));
                TextBox code = new TextBox { ReadOnly = true, Text = W6100MultiUser.ServerPairingCodeDisplay,
                    Width = 730, Font = new System.Drawing.Font("Consolas", 13F) };
                body.Controls.Add(code);
                Button copyCode = new Button { Text = W1101LicenseWords.Copy, AutoSize = true, Enabled = code.Text.Length > 0 };
                copyCode.Click += delegate { if (code.Text.Length > 0) { Clipboard.SetText(code.Text); } };
                body.Controls.Add(copyCode);
                body.Controls.Add(caption(W1130BrowserWords.Certificate));
                body.Controls.Add(caption(W1130BrowserWords.Trust));
                TextBox fingerprint = new TextBox { ReadOnly = true, Multiline = true, Width = 730,
                    Height = 56, Text = "SHA-256: " + W6100MultiUser.BrowserCertificateFingerprint,
                    Font = new System.Drawing.Font("Consolas", 10F) };
                body.Controls.Add(fingerprint);
                Button export = new Button { Text = W1130BrowserWords.Export, AutoSize = true,
                    Enabled = W6100MultiUser.BrowserCertificateFingerprint.Length > 0 };
                export.Click += delegate
                {
                    using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Certificate (*.cer)|*.cer",
                        FileName = "BW-Browser-Zertifikat.cer", OverwritePrompt = true })
                    {
                        if (dialog.ShowDialog(form) != DialogResult.OK) { return; }
                        String message;
                        if (!W6100MultiUser.ExportBrowserCertificate(dialog.FileName, out message))
                        {
                            MessageBox.Show(form, message, W1130BrowserWords.Title,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                };
                body.Controls.Add(export);
                Button close = new Button { Text = W500Localization.ProgramText("Schließen"),
                    AutoSize = true, DialogResult = DialogResult.Cancel, Margin = new Padding(0, 12, 0, 6) };
                body.Controls.Add(close);
                form.CancelButton = close;
                form.Controls.Add(body);
                // Labels and the three wide boxes follow the dialog width, leaving 58 px for
                // padding and scroll bar and never going below 350 px.
                form.Resize += delegate
                {
                    Int32 contentWidth = Math.Max(350, body.ClientSize.Width - 58);
                    addresses.Width = code.Width = fingerprint.Width = contentWidth;
                    foreach (Control ctrl in body.Controls)
                    {
                        if (ctrl is Label) { ctrl.MaximumSize = new System.Drawing.Size(contentWidth, 0); }
                    }
                };
                W400ThemeManager.ShowDialogPrepared(form, owner);
            }
            finally { if (form != null) { form.Dispose(); } }
        }

        /// <summary>
        /// Zero while the bar is hidden, so the tile area gets its height back in
        /// ApplyStartPageSizing.
        /// </summary>
        private Int32 W1130ActivationGuideHeight
        {
            get { return w1130GuideBar != null && w1130GuideBar.Visible
                ? w1130GuideBar.Height : 0; }
        }

        /// <summary>
        /// Creates the activation guide bar above the start page. Its button opens the guide and,
        /// when the guide returns true, the license center through the hidden route host; the state
        /// is reread afterwards. Each activation of the form forces a reread too, and resizing
        /// recomputes the bar height.
        /// </summary>
        private void InitializeW1130ActivationGuide()
        {
            w1130GuideBar = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2,
                RowCount = 1, Height = 58, Padding = new Padding(18, 6, 18, 6),
                Tag = "NO_LOCALIZE;NO_NUMBER" };
            w1130GuideBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The button column sizes itself to the caption; the label takes the rest.
            w1130GuideBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            w1130GuideCaption = new Label { Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Tag = "NO_LOCALIZE;NO_NUMBER" };
            w1130GuideButton = new Button { Dock = DockStyle.Fill, AutoSize = true,
                MinimumSize = new System.Drawing.Size(0, 38),
                Padding = new Padding(10, 3, 10, 3),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Tag = "NO_LOCALIZE;NO_NUMBER" };
            w1130GuideBar.Controls.Add(w1130GuideCaption, 0, 0);
            w1130GuideBar.Controls.Add(w1130GuideButton, 1, 0);
            Controls.Add(w1130GuideBar);
            // Dock=Top areas are layered from bottom to top: the already added root
            // fills the remaining space and the guide remains visible above it.
            Controls.SetChildIndex(root, 0);
            Controls.SetChildIndex(w1130GuideBar, 1);
            w1130GuideButton.Click += delegate
            {
                // The license center is opened in the hidden host the same way as an ordinary
                // route: shown as transparent owner, then hidden in finally.
                if (W1130ActivationGuide.Show(this))
                {
                    MainForm host = GetReusableRouteHost();
                    ConfigureReusableRouteHost(host, false);
                    try
                    {
                        if (!host.Visible)
                        {
                            host.Show(this);
                        }
                        host.ShowW1130LicenseCenter();
                    }
                    finally
                    {
                        if (!host.IsDisposed && host.Visible)
                        {
                            host.Hide();
                        }
                    }
                }
                RefreshW1130ActivationGuide(true);
            };
            // Each activation forces a license reread, so a license changed while the form was
            // inactive shows on return.
            Activated += delegate { RefreshW1130ActivationGuide(true); };
            Resize += delegate { ResizeW1130GuideBar(); };
            RefreshW1130ActivationGuide(true);
        }

        /// <summary>
        /// Fits the bar height to the wrapped caption. Caption width is the client width minus bar
        /// padding, the button width and 24 px, at least 180; height is the larger of button height
        /// plus 6 and caption height plus 10, plus bar padding. A 44 px button and a 19 px caption
        /// give max(50, 29) + 12 = 62. Sizing reruns because the tile area depends on this height.
        /// </summary>
        private void ResizeW1130GuideBar()
        {
            if (w1130GuideBar == null || !w1130GuideBar.Visible)
            {
                return;
            }
            Int32 captionWidth = Math.Max(180,
                ClientSize.Width - w1130GuideBar.Padding.Horizontal
                - w1130GuideButton.PreferredSize.Width - 24);
            Int32 captionHeight = TextRenderer.MeasureText(
                w1130GuideCaption.Text, w1130GuideCaption.Font,
                new Size(captionWidth, Int32.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
            Int32 height = Math.Max(w1130GuideButton.PreferredSize.Height + 6,
                captionHeight + 10) + w1130GuideBar.Padding.Vertical;
            if (w1130GuideBar.Height != height)
            {
                w1130GuideBar.Height = height;
            }
            ApplyStartPageSizing();
        }

        /// <summary>
        /// Reads the license state, rereading license data when forced or after a minute, and shows
        /// the bar for every state except Full; a read failure counts as LicenseProblem. A state
        /// change updates the window title, and any change of visibility or text resizes the bar
        /// and relays out the start page.
        /// </summary>
        private void RefreshW1130ActivationGuide(Boolean reread)
        {
            if (w1130GuideBar == null || IsDisposed || w1130GuideRefreshing)
            {
                return;
            }
            w1130GuideRefreshing = true;
            try
            {
                Boolean readFailed = false;
                if (reread || DateTime.UtcNow - w1130GuideLastReadUtc
                    >= TimeSpan.FromMinutes(1))
                {
                    try
                    {
                        W6320ProLicense.Refresh();
                        W6320Activation.Refresh();
                        w1130GuideLastReadUtc = DateTime.UtcNow;
                    }
                    catch
                    {
                        readFailed = true;
                    }
                }
                W1130GuideState state = readFailed
                    ? W1130GuideState.LicenseProblem : W1130ActivationGuide.ReadState();
                if (w1130GuideLastState != state)
                {
                    w1130GuideLastState = state;
                    UpdateModeHeader();
                }
                Boolean visible = state != W1130GuideState.Full;
                Boolean changed = w1130GuideBar.Visible != visible;
                w1130GuideBar.Visible = visible;
                if (visible)
                {
                    String text = W1130ActivationGuide.Description(state);
                    // The button reads "Open" in the demo state and "Help" in every other shown
                    // state.
                    String action = W1130GuideWords.T(
                        state == W1130GuideState.Demo ? "Open" : "Help");
                    changed |= w1130GuideCaption.Text != text
                        || w1130GuideButton.Text != action;
                    w1130GuideCaption.Text = text;
                    w1130GuideButton.Text = action;
                    // The bar uses fixed colors, independent of the current theme.
                    w1130GuideBar.BackColor = Color.FromArgb(25, 90, 125);
                    w1130GuideCaption.ForeColor = Color.White;
                    w1130GuideButton.BackColor = Color.FromArgb(246, 183, 45);
                    w1130GuideButton.ForeColor = Color.FromArgb(25, 35, 45);
                    w1130GuideButton.UseVisualStyleBackColor = false;
                    if (changed)
                    {
                        ResizeW1130GuideBar();
                    }
                }
                if (changed)
                {
                    PerformLayout();
                    ApplyStartPageSizing();
                }
            }
            finally
            {
                w1130GuideRefreshing = false;
            }
        }

        private sealed class CopyrightBorderPanel : RoundedBorderPanel
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaintBackground(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                float inset = Math.Max(1.5F, BorderWidth / 2F + 0.8F);
                using (GraphicsPath path = RoundedBorderPanel.BuildPath(new RectangleF(
                    inset, inset, Math.Max(1F, ClientSize.Width - inset * 2),
                    Math.Max(1F, ClientSize.Height - inset * 2)), Radius))
                using (Pen border = new Pen(BorderColor, BorderWidth) { Alignment = PenAlignment.Center })
                {
                    e.Graphics.DrawPath(border, path);
                }
            }
        }

        /// <summary>
        /// Panel with a rounded border. With ClipToRoundedShape the control is clipped to the
        /// rounded shape and filled with FillColor, or BackColor when FillColor is empty; otherwise
        /// it keeps a rectangular background.
        /// </summary>
        private class RoundedBorderPanel : Panel
        {
            public bool ClipToRoundedShape;
            public Color BorderColor = Color.FromArgb(120, 190, 225);
            public Color FillColor = Color.Empty;
            public int Radius = 12;
            public float BorderWidth = 4.8F;

            public RoundedBorderPanel()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                UpdateStyles();
            }

            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                UpdateRoundedRegion();
            }

            /// <summary>
            /// When clipping, the whole rectangle is first painted in the parent's back color so
            /// the corners outside the rounded fill match the parent, then the rounded path is
            /// filled 2.6 px inside at the default border width.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                if (!ClipToRoundedShape)
                {
                    base.OnPaintBackground(e);
                    return;
                }
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Clear the enclosing panel's ordinary rectangle before drawing.
                using (SolidBrush clear = new SolidBrush(Parent != null ? Parent.BackColor : BackColor))
                {
                    e.Graphics.FillRectangle(clear, ClientRectangle);
                }
                float inset = Math.Max(0.5F, BorderWidth / 2F + 0.2F);
                Color fill = FillColor.IsEmpty ? BackColor : FillColor;
                using (GraphicsPath path = BuildPath(GetRoundedRectangle(inset), Radius))
                using (SolidBrush brush = new SolidBrush(fill))
                {
                    e.Graphics.FillPath(brush, path);
                }
            }

            /// <summary>
            /// The border is drawn after the base paint, inset by max(1.5, width / 2 + 0.8).
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                float borderInset = Math.Max(1.5F, BorderWidth / 2F + 0.8F);
                using (GraphicsPath path = BuildPath(GetRoundedRectangle(borderInset), Radius))
                using (Pen border = new Pen(BorderColor, BorderWidth))
                {
                    border.Alignment = PenAlignment.Center;
                    e.Graphics.DrawPath(border, path);
                }
            }

            private RectangleF GetRoundedRectangle(float inset)
            {
                return new RectangleF(
                    inset, inset,
                    Math.Max(1, ClientSize.Width - inset * 2),
                    Math.Max(1, ClientSize.Height - inset * 2));
            }

            /// <summary>
            /// Keeps Region in step with ClipToRoundedShape and the size: no region when clipping
            /// is off or a side is 2 px or less, otherwise a rounded region 0.25 px inside the
            /// edge. The old region is disposed after being replaced.
            /// </summary>
            private void UpdateRoundedRegion()
            {
                if (!ClipToRoundedShape)
                {
                    Region old = Region;
                    Region = null;
                    if (old != null) old.Dispose();
                    return;
                }
                if (ClientSize.Width <= 2 || ClientSize.Height <= 2)
                {
                    Region old = Region;
                    Region = null;
                    if (old != null) old.Dispose();
                    return;
                }
                using (GraphicsPath path = BuildPath(GetRoundedRectangle(0.25F), Radius))
                {
                    Region old = Region;
                    Region = new Region(path);
                    if (old != null) old.Dispose();
                }
            }

            /// <summary>
            /// Builds a closed rounded rectangle from four 90° arcs, clockwise from the top-left
            /// corner; the arc diameter is twice the radius but at least 2, so 24 px for radius 12.
            /// The caller disposes the path.
            /// </summary>
            internal static GraphicsPath BuildPath(RectangleF r, int radius)
            {
                GraphicsPath path = new GraphicsPath();
                float d = Math.Max(2, radius * 2);
                RectangleF arc = new RectangleF(r.X, r.Y, d, d);
                path.AddArc(arc, 180, 90);
                arc.X = r.Right - d;
                path.AddArc(arc, 270, 90);
                arc.Y = r.Bottom - d;
                path.AddArc(arc, 0, 90);
                arc.X = r.Left;
                path.AddArc(arc, 90, 90);
                path.CloseFigure();
                return path;
            }
        }

        /// <summary>
        /// Tile panel with clipping switched on in its constructor; the rounded region is built on
        /// the next size change.
        /// </summary>
        private sealed class RoundedTilePanel : RoundedBorderPanel
        {
            public RoundedTilePanel()
            {
                ClipToRoundedShape = true;
            }
        }

        /// <summary>
        /// Group frame: a TableLayoutPanel that draws a rounded border over its cells, inset by
        /// max(2.5, width / 2 + 1), 3.4 px at the default width.
        /// </summary>
        private sealed class RoundedBorderTableLayoutPanel : TableLayoutPanel
        {
            public Color BorderColor = Color.FromArgb(120, 190, 225);
            public int Radius = 12;
            public float BorderWidth = 4.8F;

            public RoundedBorderTableLayoutPanel()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                UpdateStyles();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                float inset = Math.Max(2.5F, BorderWidth / 2F + 1F);
                using (GraphicsPath path = RoundedBorderPanel.BuildPath(new RectangleF(inset, inset, Math.Max(1, ClientSize.Width - inset * 2), Math.Max(1, ClientSize.Height - inset * 2)), Radius))
                using (Pen border = new Pen(BorderColor, BorderWidth))
                {
                    border.Alignment = PenAlignment.Center;
                    e.Graphics.DrawPath(border, path);
                }
            }
        }
        /// <summary>
        /// Header panel that places its children by hand from the sizes ApplyStartPageSizing
        /// stores: logos at the outer edges inset 3 px, selector grids beside them and vertically
        /// centred, and the three labels stacked in a centred text column. With 1862 px content and
        /// TextWidth 484, textX = 8 + (1862 − 484) / 2 + 3 = 700 and the text width is 478.
        /// </summary>
        private sealed class CenteredHeaderPanel : Panel
        {
            internal int LogoWidth;
            internal int SelectorWidth;
            internal int TextWidth;
            internal int TextRowHeight;
            internal int ButtonRowHeight;
            internal Label[] CenterLabels;
            internal PictureBox LeftLogo;
            internal PictureBox RightLogo;
            internal TableLayoutPanel LeftSelectors;
            internal TableLayoutPanel RightSelectors;
            private bool positioning;
            protected override void OnLayout(LayoutEventArgs e)
            {
                // SetBounds on the children triggers further layout of this panel; the flag stops
                // that nested pass.
                if (positioning)
                {
                    return;
                }
                base.OnLayout(e);
                if (CenterLabels == null || LeftSelectors == null || RightSelectors == null)
                {
                    return;
                }
                positioning = true;
                try
                {
                    int width = ClientSize.Width - Padding.Horizontal;
                    int height = ClientSize.Height - Padding.Vertical;
                    LeftLogo.SetBounds(Padding.Left + 3, Padding.Top + 3,
                        Math.Max(1, LogoWidth - 6), Math.Max(1, height - 6));
                    RightLogo.SetBounds(ClientSize.Width - Padding.Right - LogoWidth + 3,
                        Padding.Top + 3, Math.Max(1, LogoWidth - 6), Math.Max(1, height - 6));
                    // The selector grid is exactly two button rows high and centred vertically in
                    // the content height.
                    int selectorArea = 2 * ButtonRowHeight;
                    int selectorTop = Padding.Top + (height - selectorArea) / 2;
                    LeftSelectors.SetBounds(Padding.Left + LogoWidth, selectorTop,
                        Math.Max(1, SelectorWidth), Math.Max(1, selectorArea));
                    RightSelectors.SetBounds(ClientSize.Width - Padding.Right - LogoWidth
                        - SelectorWidth, selectorTop, Math.Max(1, SelectorWidth), Math.Max(1, selectorArea));
                    int textX = Padding.Left + (width - TextWidth) / 2 + 3;
                    int textWidth = Math.Max(1, TextWidth - 6);
                    // The title takes the top row, the version block everything between the two
                    // text rows, and the subtitle the bottom row.
                    CenterLabels[0].SetBounds(textX, Padding.Top, textWidth, TextRowHeight);
                    CenterLabels[1].SetBounds(textX, Padding.Top + TextRowHeight, textWidth,
                        Math.Max(1, height - 2 * TextRowHeight));
                    CenterLabels[2].SetBounds(textX, ClientSize.Height - Padding.Bottom
                        - TextRowHeight, textWidth, TextRowHeight);
                }
                finally
                {
                    positioning = false;
                }
            }
        }
    }
}
