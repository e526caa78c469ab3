/*
 * Builds the two upper form sections: BW-01 for the competition's basic data and BW-02 for event
 * type, federation, discipline and scoring. Both build methods create controls, place them at
 * fixed table cells and store many of them in form fields that handlers defined elsewhere in
 * MainForm read. Event handlers check the shared isLoadingControls flag, so programmatic loading
 * does not trigger refreshes. User picks set profileSnapshotRefreshRequested, which the discipline
 * handlers then consult. BW-02 also keeps its profile row sized on every layout pass and owns a
 * floating detail overlay that closes itself on a timer.
 */
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Threading;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Xml.Linq;
using System.Web.Script.Serialization;

namespace ZenneRia
{
    partial class MainForm : Form
    {
        /// <summary>
        /// Returns the BW-01 group, built on a nine-row table (rows 0 to 8). Fields such as
        /// cmbHistory, txtCompetitionName and the guest-club controls are assigned only here, so
        /// code that reads them depends on this method having run.
        /// </summary>
        private GroupBox BuildCompetitionGroup()
        {
            var g = MakeGroup("BW-01  Wettkampf öffnen und Grunddaten erfassen");
            var t = MakeFormTable(9);
            g.Controls.Add(t);

            // The percent column gives the history combo all the width the autosized manage button
            // leaves free.
            var historyPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
            historyPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            historyPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            cmbHistory = NewCombo(); var manageHistoryButton = MakeButton("BW-01.21 Verwalten ...", (s,e)=>{ ShowCompetitionManagementDialog(); }, false);
            historyPanel.Controls.Add(cmbHistory, 0, 0); historyPanel.Controls.Add(manageHistoryButton, 1, 0);
            t.Controls.Add(NewRightLabel("BW-01.20", "Gespeicherter Wettkampf"), 0, 0); t.Controls.Add(historyPanel, 1, 0);
            SetFieldHelp(cmbHistory, "Gespeicherter Wettkampf");
            cmbHistory.SelectedIndexChanged += HistoryChanged;

            // The delete checkbox and delete button are created hidden and are not added to any
            // container in this method. They exist only as fields.
            chkDeleteCompetition = new CheckBox { Visible = false };
            btnDeleteCompetition = MakeButton("Wettkampf löschen", (s,e)=>{ DeleteSelectedCompetition(); }, false); btnDeleteCompetition.Visible = false;
            txtCompetitionName = NewText(); AddRow(t, 1, "BW-01.30", "Bezeichnung", txtCompetitionName);
            dtCompetition = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short }; AddRow(t, 2, "BW-01.40", "Datum", dtCompetition);
            // While isLoadingControls is set, filling in a saved date does not refresh the
            // discipline choices. Only a date change outside loading does.
            dtCompetition.ValueChanged += delegate { if(!isLoadingControls) RefreshDisciplineChoices(true, false); };
            cmbHostClub = NewComboEditable(); AddRow(t, 3, "BW-01.50", "Gastgeber", cmbHostClub);
            // HostClubEditable and readOnlyMode are read once, at build time. Enabled does not
            // follow later changes to them unless other code sets it again.
            cmbHostClub.Enabled = HostClubEditable && !readOnlyMode;
            lblGuestClubs = NewRightLabel("BW-01.60", "Gastvereine");
            // Three columns: the guest input takes the remaining width, the middle column is fixed
            // at zero width and stays empty, and the button sits autosized in column 2.
            pnlGuestClubs = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0) };
            pnlGuestClubs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            pnlGuestClubs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0f));
            pnlGuestClubs.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            cmbGuestClub = NewComboEditable();
            txtGuestClubSummary = NewText();
            // A read-only TextBox gets the grey control background by default. The white
            // background keeps the summary looking like the other fields.
            txtGuestClubSummary.ReadOnly = true;
            txtGuestClubSummary.BackColor = Color.White;
            // The editable guest combo and the read-only summary share one panel cell, and this
            // method hides neither of them.
            Panel guestInputPanel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            guestInputPanel.Controls.Add(cmbGuestClub);
            guestInputPanel.Controls.Add(txtGuestClubSummary);
            btnEditGuestClubs = MakeButton("Vereine ...", (s,e)=>{ EditGuestClubs(); }, false);
            pnlGuestClubs.Controls.Add(guestInputPanel, 0, 0);
            pnlGuestClubs.Controls.Add(btnEditGuestClubs, 2, 0);
            t.Controls.Add(lblGuestClubs, 0, 4);
            t.Controls.Add(pnlGuestClubs, 1, 4);
            SetFieldHelp(pnlGuestClubs, "Gastvereine");
            // Rows are placed by table index, not by their BW code, so BW-01.10 lands in row 5.
            // Item index 0 is Vereinsheim and index 1 is Auswärts.
            cmbVenueMode = NewCombo(); cmbVenueMode.Items.AddRange(new object[]{ "Vereinsheim", "Auswärts" }); AddRow(t, 5, "BW-01.10", "Austragungsart", cmbVenueMode);
            txtLocation = NewText(); AddRow(t, 6, "BW-01.70", "Schießstand / Ort", txtLocation);
            txtDirector = NewText(); AddRow(t, 7, "BW-01.80", "Wettkampfleitung", txtDirector);
            txtDirector.Enabled = DirectorEditable && !readOnlyMode;
            // Controls[Count-1] is the label just added, so the column span of 2 stretches that
            // label across both columns of row 8.
            t.Controls.Add(new Label{ Dock=DockStyle.Fill, Text="Ablauf: gespeicherten Wettkampf öffnen oder neuen Wettkampf anlegen, danach Bezeichnung, Datum, Vereine, Austragungsart, Ort und Wettkampfleitung prüfen.", ForeColor=Color.FromArgb(51,65,85), AutoEllipsis=true }, 0, 8); t.SetColumnSpan(t.Controls[t.Controls.Count-1],2);
            // VenueOrWeaponChanged is shared with the weapon-type combo in BW-02, so either change
            // runs the same logic.
            cmbVenueMode.SelectedIndexChanged += delegate { VenueOrWeaponChanged(); };
            // cmbHistory and the manage button are not in this list, unlike the data fields below
            // it.
            RegisterEdit(new Control[]{txtCompetitionName,dtCompetition,cmbHostClub,cmbGuestClub,btnEditGuestClubs,cmbVenueMode,txtLocation,txtDirector});
            // Runs last because it needs every guest-club control to exist.
            UpdateGuestClubModeUi();
            return g;
        }

        /// <summary>
        /// Runs on every Layout event of disciplineEntryTable and also returns early once the table
        /// is gone. Each property is written only when its value differs, so an unchanged table
        /// does not set off more layout from inside its own Layout handler.
        /// </summary>
        private void KeepW0102WithoutInternalScrollbar()
        {
            if (disciplineEntryTable == null || disciplineEntryTable.IsDisposed) return;
            if (disciplineEntryTable.AutoScroll) disciplineEntryTable.AutoScroll = false;
            if (disciplineEntryTable.AutoScrollMinSize != Size.Empty) disciplineEntryTable.AutoScrollMinSize = Size.Empty;
            // Row styles 4 and 5 must exist. The table built below has eight, so this holds after
            // BuildDisciplineGroup.
            if (disciplineEntryTable.RowStyles.Count > 5)
            {
                // The inset comes from row 4's height, 40 by default. The button frame gets
                // round(40) = 40, with a floor of 1. If W2309LogicalMillimetres returned 19 for 5
                // mm, row 5 would become 40 + 19 = 59.
                float inset = disciplineEntryTable.RowStyles[4].Height;
                float bottomInset = inset + W2309LogicalMillimetres(disciplineEntryTable, 5d);
                if (profileButtonFrameHost != null && !profileButtonFrameHost.IsDisposed)
                {
                    int exactInset = Math.Max(1, (int)Math.Round(inset, MidpointRounding.AwayFromZero));
                    if (profileButtonFrameHost.Height != exactInset) profileButtonFrameHost.Height = exactInset;
                }
                // The 0.5 tolerance stops float rounding from rewriting the row height, and so
                // re-triggering layout, on every pass.
                if (Math.Abs(disciplineEntryTable.RowStyles[5].Height - bottomInset) > 0.5f)
                    disciplineEntryTable.RowStyles[5].Height = bottomInset;
            }
        }

        /// <summary>
        /// Returns the BW-02 group. A shell of three rows holds the autosized entry table, a filler
        /// row that takes the remaining height and an 88-pixel info block. The detail overlay sits
        /// on the group itself, above the shell.
        /// </summary>
        private GroupBox BuildDisciplineGroup()
        {
            var g = MakeGroup("BW-02  Veranstaltungsart, Verband, Disziplin und Wertung");
            var shell = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3, Margin=new Padding(0), Padding=new Padding(0), BackColor=Color.White, GrowStyle=TableLayoutPanelGrowStyle.FixedSize };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute,88f));
            g.Controls.Add(shell);
            // With GrowStyle FixedSize the table stays at 2 columns and 8 rows. Adding a control
            // beyond those cells throws instead of adding a row.
            var t = new TableLayoutPanel { Name="W0102DisciplineTable", Dock=DockStyle.Top, AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink, ColumnCount=2, RowCount=8, Padding=new Padding(4), BackColor=Color.White, GrowStyle=TableLayoutPanelGrowStyle.FixedSize, AutoScroll=false, Margin=new Padding(0) };
            disciplineEntryTable = t;
            t.Layout += delegate { KeepW0102WithoutInternalScrollbar(); };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,190f)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
            // Rows 0 to 6 are 40 pixels high. Row 7 gets 72 so that the 38 + 30 pixel score grid
            // fits.
            for(int r=0;r<7;r++){ t.RowStyles.Add(new RowStyle(SizeType.Absolute,40f)); }
            t.RowStyles.Add(new RowStyle(SizeType.Absolute,72f));
            // The label column is 31 % of the client width minus 12, with a floor of 440 on that
            // width, and is clamped to 150..285. A client width of 600 gives 588 × .31 = 182. A
            // width of 1000 gives 306, cut to 285. A width of 300 uses the 440 floor, which gives
            // 136, raised to 150.
            t.Resize += delegate { int availableWidth=Math.Max(440,t.ClientSize.Width-12); int labelWidth=Math.Max(150,Math.Min(285,(int)(availableWidth*.31))); t.ColumnStyles[0].Width=labelWidth; PositionProfileDetailOverlay(); };
            shell.Controls.Add(t,0,0);
            // Rows are given explicitly (Verband is row 2, Veranstaltungsart row 0), so the order
            // of these calls does not decide the order on screen.
            cmbFederation = NewCombo(); AddRow(t, 2, "BW-02.10", "Verband", cmbFederation);
            cmbType = NewCombo(); cmbType.Items.AddRange(new object[]{ "Training", "Wettkampf", "Vergleichsschießen", "Meisterschaft" }); AddRow(t, 0, "BW-02.20", "Veranstaltungsart", cmbType);
            // The championship label and combo are placed directly rather than through AddRow, so
            // both are kept as fields.
            lblChampionship = NewRightLabel("BW-02.30", "Meisterschaft"); cmbChampionship = NewCombo(); cmbChampionship.Items.AddRange(new object[]{ "Kreismeisterschaft", "Landesmeisterschaft", "Deutsche Meisterschaft", "Europameisterschaft", "Weltmeisterschaft" });
            t.Controls.Add(lblChampionship,0,1); t.Controls.Add(cmbChampionship,1,1);
            SetFieldHelp(cmbChampionship, "Meisterschaft");
            cmbWeaponType = NewCombo(); AddRow(t, 3, "BW-02.40", "Sportgeräteart", cmbWeaponType);
            lblDiscipline = NewRightLabel("BW-02.50", "Disziplin"); cmbDiscipline = NewComboEditable(); t.Controls.Add(lblDiscipline, 0, 4); t.Controls.Add(cmbDiscipline, 1, 4);
            SetFieldHelp(cmbDiscipline, "Disziplin");
            // Row 5 is still free at this point; the profile row is filled in further down.
            cmbDistance = NewComboEditable(); AddRow(t, 6, "BW-02.60", "Entfernung", cmbDistance);
            // Three equal columns, each with a 38-pixel help-label row above a 30-pixel input row.
            var scoreGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0), GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            scoreGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f)); scoreGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            for(int i=0;i<3;i++) scoreGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            scoreGrid.Controls.Add(NewInlineHelpLabel("BW-02.71", "Serien"), 0, 0);
            numSeriesCount = NewNumber(0,60,4);
            PrepareInlineNumber(numSeriesCount);
            scoreGrid.Controls.Add(numSeriesCount, 0, 1);
            scoreGrid.Controls.Add(NewInlineHelpLabel("BW-02.72", "Schüsse je Serie"), 1, 0);
            numShotsPerSeries = NewNumber(0,100,5);
            PrepareInlineNumber(numShotsPerSeries);
            scoreGrid.Controls.Add(numShotsPerSeries, 1, 1);
            scoreGrid.Controls.Add(NewInlineHelpLabel("BW-02.73", "Max. Ringwert je Schuss"), 2, 0);
            numMaxPerShot = NewNumber(0,100,10);
            // One decimal place lets the maximum per shot hold decimal ring values.
            numMaxPerShot.DecimalPlaces=1;
            PrepareInlineNumber(numMaxPerShot);
            scoreGrid.Controls.Add(numMaxPerShot, 2, 1);
            t.Controls.Add(NewRightLabel("BW-02.70", "Wertung"), 0, 7); t.Controls.Add(scoreGrid, 1, 7);
            SetFieldHelp(scoreGrid, "Wertung");
            var profilePanel = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=1, Margin=new Padding(0), Padding=new Padding(0) };
            profilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
            profilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170f));
            // The Tag strings are markers for the localization code. The button is marked
            // NO_LOCALIZE, and its text is set through W500Localization.SetLocalizedText instead.
            txtProfileSummary = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.None, BackColor = Color.White, ForeColor = Color.FromArgb(15, 23, 42), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 8.5F), Margin=new Padding(0), Tag="LOCALIZE_CONTENT" };
            btnProfileInfoToggle = MakeButton("BW-02.81 Details anzeigen", (s,e)=>{ ShowProfileInfo(); }, false);
            btnProfileInfoToggle.Tag = "NO_LOCALIZE";
            W500Localization.SetLocalizedText(btnProfileInfoToggle, "BW-02.81 Details anzeigen");
            // Fixed sizing with a 160-pixel minimum keeps the button inside its 170-pixel column
            // whatever the text length.
            btnProfileInfoToggle.AutoSize = false;
            btnProfileInfoToggle.AutoEllipsis = false;
            btnProfileInfoToggle.UseMnemonic = false;
            btnProfileInfoToggle.TextAlign = ContentAlignment.MiddleCenter;
            btnProfileInfoToggle.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            btnProfileInfoToggle.MinimumSize = new Size(160, 0);
            btnProfileInfoToggle.Margin = new Padding(0);
            // The summary and the BW-02.80 label sit in fixed inset panels with a
            // 5 mm top inset so the gap is part of the stable layout.
            W2309FixedInsetPanel profilePanelHost = new W2309FixedInsetPanel(0, 5, 0, 0, false);
            profilePanelHost.Margin = new Padding(0);
            profilePanelHost.AddContent(txtProfileSummary);
            profilePanel.Controls.Add(profilePanelHost, 0, 0);
            // Docking Top instead of Fill lets the Height that KeepW0102WithoutInternalScrollbar
            // assigns take effect, matching the button frame to row 4's height.
            profileButtonFrameHost = new W2309FixedInsetPanel(1.5, 1.5, 0, 0, false);
            profileButtonFrameHost.Dock = DockStyle.Top;
            profileButtonFrameHost.Margin = new Padding(0);
            profileButtonFrameHost.AddContent(btnProfileInfoToggle);
            profilePanel.Controls.Add(profileButtonFrameHost, 1, 0);
            // The label host uses the same 5 mm top inset as the summary, so the BW-02.80 label
            // lines up with the summary text.
            W2309FixedInsetPanel labelHost = new W2309FixedInsetPanel(0, 5, 0, 0, false);
            labelHost.Margin = new Padding(0);
            labelHost.AddContent(NewRightLabel("BW-02.80", "Disziplinprofil"));
            // Row 5 is the row whose height the layout handler recomputes as row 4's height plus 5
            // mm.
            t.Controls.Add(labelHost, 0, 5); t.Controls.Add(profilePanel, 1, 5);
            SetFieldHelp(txtProfileSummary, "Disziplinprofil");
            // Rows of 24, 19 and 24 pixels, 67 in all, for the info text, a gap and the stand
            // warning. They fit in the shell's 88-pixel bottom row.
            var bottomInfo = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Margin = new Padding(0),
                Padding = new Padding(4, 0, 4, 0),
                BackColor = Color.White,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            bottomInfo.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            bottomInfo.RowStyles.Add(new RowStyle(SizeType.Absolute, 19F));
            bottomInfo.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            bottomInfo.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var bottomInfoLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Profilwerte werden automatisch übernommen und bleiben für abweichende Ausschreibungen editierbar.",
                ForeColor = Color.FromArgb(51, 65, 85),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Padding = new Padding(4, 0, 4, 0)
            };
            // The warning starts with no text. Its colour is taken from the theme current at build
            // time.
            lblStandWarning = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = W400ThemeManager.Current.Text,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Padding = new Padding(4, 0, 4, 0)
            };
            bottomInfo.Controls.Add(bottomInfoLabel, 0, 0);
            bottomInfo.Controls.Add(lblStandWarning, 0, 2);
            // The bottom info block is an additional lower row of the BW-02
            // group, not an overlay above the profile rows.
            disciplineBottomInfoPanel = bottomInfo;
            shell.Controls.Add(bottomInfo, 0, 2);

            // The overlay is added to the group directly, not to the shell, so it can float over
            // the entry rows. It starts hidden, and PositionProfileDetailOverlay sets its bounds.
            pnlProfileDetailOverlay = new Panel
            {
                Visible = false,
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Color.FromArgb(15, 23, 42),
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(6),
                Margin = new Padding(0),
                TabStop = true
            };
            TableLayoutPanel popupLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.FromArgb(248, 250, 252)
            };
            popupLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            popupLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var popupHeader = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.FromArgb(226, 232, 240)
            };
            popupHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            popupHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36F));
            var lblProfileDetailTitle = new Label
            {
                Dock = DockStyle.Fill,
                Text = "BW-02.80 - vollständige Disziplininformationen",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Padding = new Padding(6, 0, 4, 0),
                AutoEllipsis = true,
                UseMnemonic = false
            };
            btnProfileDetailClose = new Button
            {
                Dock = DockStyle.Fill,
                Text = "X",
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                BackColor = Color.FromArgb(254, 226, 226),
                ForeColor = Color.FromArgb(153, 27, 27),
                Margin = new Padding(2),
                Padding = new Padding(0),
                TabStop = true,
                UseMnemonic = false
            };
            btnProfileDetailClose.FlatAppearance.BorderSize = 1;
            btnProfileDetailClose.Click += delegate { CloseProfileInfo(); };
            lblProfileDetailText = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Color.FromArgb(15, 23, 42),
                Font = new Font("Segoe UI", 8.5F),
                TextAlign = ContentAlignment.TopLeft,
                Padding = new Padding(6),
                UseMnemonic = false
            };
            popupHeader.Controls.Add(lblProfileDetailTitle, 0, 0);
            popupHeader.Controls.Add(btnProfileDetailClose, 1, 0);
            popupLayout.Controls.Add(popupHeader, 0, 0);
            popupLayout.Controls.Add(lblProfileDetailText, 0, 1);
            pnlProfileDetailOverlay.Controls.Add(popupLayout);
            g.Controls.Add(pnlProfileDetailOverlay);
            // One-shot auto-close: the tick stops the timer first. If the cursor is over the
            // overlay at that moment, it stays open and the timer stays stopped until the next
            // MouseLeave restarts it.
            profileDetailCloseTimer = new System.Windows.Forms.Timer();
            profileDetailCloseTimer.Interval = 5000;
            profileDetailCloseTimer.Tick += delegate
            {
                profileDetailCloseTimer.Stop();
                if (pnlProfileDetailOverlay == null || !pnlProfileDetailOverlay.Visible) return;
                Point mousePosition = Cursor.Position;
                Rectangle screenBounds = pnlProfileDetailOverlay.RectangleToScreen(pnlProfileDetailOverlay.ClientRectangle);
                if (screenBounds.Contains(mousePosition)) return;
                CloseProfileInfo();
            };
            // Entering any part of the popup stops the countdown.
            EventHandler popupEnter = delegate
            {
                if (profileDetailCloseTimer != null) profileDetailCloseTimer.Stop();
            };
            // Stop followed by Start restarts the full 5000 ms from zero rather than continuing a
            // running countdown.
            EventHandler popupLeave = delegate
            {
                if (profileDetailCloseTimer != null)
                {
                    profileDetailCloseTimer.Stop();
                    profileDetailCloseTimer.Start();
                }
            };
            // MouseEnter and MouseLeave fire per control. Moving from the panel onto a child
            // raises Leave on the panel, which restarts the timer, and Enter on the child, which
            // stops it again, so every child needs both handlers.
            foreach (Control popupControl in new Control[] { pnlProfileDetailOverlay, popupLayout, popupHeader, lblProfileDetailTitle, btnProfileDetailClose, lblProfileDetailText })
            {
                popupControl.MouseEnter += popupEnter;
                popupControl.MouseLeave += popupLeave;
            }
            // Puts the overlay above the shell in the group's z-order.
            pnlProfileDetailOverlay.BringToFront();
            g.Resize += delegate { PositionProfileDetailOverlay(); };
            // Weapon types are refreshed before disciplines whenever the federation index changes,
            // including programmatic changes.
            cmbFederation.SelectedIndexChanged += delegate { RefreshWeaponTypeChoices(); RefreshDisciplineChoices(); };
            // SelectionChangeCommitted is raised only when the user picks an item, so only user
            // picks outside loading request a profile snapshot refresh.
            cmbFederation.SelectionChangeCommitted += delegate { if(!isLoadingControls) profileSnapshotRefreshRequested=true; };
            cmbWeaponType.SelectedIndexChanged += delegate { VenueOrWeaponChanged(); RefreshDisciplineChoices(); };
            cmbWeaponType.SelectionChangeCommitted += delegate { if(!isLoadingControls) profileSnapshotRefreshRequested=true; };
            cmbDiscipline.SelectedIndexChanged += delegate { ApplySelectedProfile(); };
            // A user pick can run ApplySelectedProfile twice: once from SelectedIndexChanged
            // before the flag is set, and again here with the flag set.
            cmbDiscipline.SelectionChangeCommitted += delegate { if(!isLoadingControls) profileSnapshotRefreshRequested=true; ApplySelectedProfile(); };
            // After the drop-down closes, the profile is applied again only if a refresh was
            // requested and the text is not an own discipline.
            cmbDiscipline.DropDownClosed += delegate { if(profileSnapshotRefreshRequested && !IsOwnDisciplineSelection(cmbDiscipline.Text)) ApplySelectedProfile(); };
            // Requiring focus means only typing by the user sets the flag. Programmatic text
            // changes still update the own-discipline label.
            cmbDiscipline.TextChanged += delegate { UpdateOwnDisciplineLabel(); if(!isLoadingControls && cmbDiscipline.Focused) profileSnapshotRefreshRequested=true; };
            cmbType.SelectedIndexChanged += delegate { UpdateChampionshipVisibility(); };
            // A series-count change queues a rebuild of the series values rather than running one
            // directly.
            numSeriesCount.ValueChanged += delegate { QueueSeriesValueRebuild(); };
            // The weapon-type and discipline controls registered here are the ones whose handlers
            // are wired above.
            RegisterEdit(new Control[]{cmbFederation,cmbType,cmbChampionship,cmbWeaponType,cmbDiscipline,cmbDistance,numSeriesCount,numShotsPerSeries,numMaxPerShot});
            return g;
        }
    }
}
