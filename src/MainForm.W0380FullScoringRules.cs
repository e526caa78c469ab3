/*
 * Validates discipline profiles and competition parameters for weapon types "Bogen" and
 * "Armbrust", and lets the user enter per-arrow result details that BW0300Scoring turns into
 * series values held in participantBowDetails. It also holds the write guards and the two commit
 * paths for the competition casebook. KrhCommitCompetition puts a planned copy of the current
 * competition into data and saves it. KrhSaveDualStand compares a cloned editor data set with a
 * per-competition baseline, logs changed and removed results in each casebook, then swaps in the
 * whole data set and saves. Both paths remember the prior state and restore it if saving throws,
 * unless the failure is a generation conflict or data was replaced in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        private const string VersionText = "MILELOR-2.0.0.0";
        private const string InternalUpdateVersion = "7.10.2000.0";
        private const string CopyrightText = "© 2026 Nordlicht Werkstatt";
        private const string DevelopmentShortText = "MILELOR-2.0.0.0 / MILELOR-A02000: Eine Demo für Installation, Freischaltung und Updates. BM-Austausch, externe Wettkämpfe und persönliche Leistungsentwicklung.";
        private const int DemoDays = 45;

        private readonly string dataDirectory;
        private readonly string dataFile;
        private readonly string licenseFile;
        /// <summary>
        /// The loaded data set; KrhSaveDualStand replaces this reference as a whole, and callers
        /// detect that by comparing references.
        /// </summary>
        private AppData data;
        /// <summary>
        /// The competition being edited; the commit paths replace it with a planned copy, so it is
        /// not edited in place.
        /// </summary>
        private CompetitionRecord current;
        private string selectedParticipantId;
        private DemoLicenseState licenseState;
        private bool licenseReadOnlyMode;
        private bool isLoadingControls;
        /// <summary>
        /// Set when the arrow dialog applies changes, cleared after a successful save, and restored
        /// to its earlier value when a save rolls back.
        /// </summary>
        private bool hasUnsavedChanges;
        private bool dirtyTrackingEnabled;
        /// <summary>
        /// When set, both commit paths and KrhRequireWritable refuse to write, just as readOnlyMode
        /// does.
        /// </summary>
        private bool dataWriteBlocked;
        private bool catalogLoadFailureShown;
        private bool profileSnapshotRefreshRequested;
        private bool suppressProfileApplication;
        private int printPageNumber;
        private ComboBox cmbHistory;
        private CheckBox chkDeleteCompetition;
        private Button btnDeleteCompetition;
        private ComboBox cmbVenueMode;
        private TextBox txtCompetitionName;
        private DateTimePicker dtCompetition;
        private ComboBox cmbHostClub;
        private ComboBox cmbGuestClub;
        private Label lblGuestClubs;
        private TableLayoutPanel pnlGuestClubs;
        private TextBox txtGuestClubSummary;
        private Button btnEditGuestClubs;
        private TextBox txtLocation;
        private TextBox txtDirector;
        private ComboBox cmbFederation;
        private ComboBox cmbType;
        private ComboBox cmbChampionship;
        private Label lblChampionship;
        private ComboBox cmbWeaponType;
        private ComboBox cmbDiscipline;
        private Label lblDiscipline;
        private ComboBox cmbDistance;
        private NumericUpDown numSeriesCount;
        private NumericUpDown numShotsPerSeries;
        private NumericUpDown numMaxPerShot;
        private TextBox txtProfileSummary;
        private Panel pnlProfileDetailOverlay;
        private Label lblProfileDetailText;
        private Button btnProfileInfoToggle;
        private W2309FixedInsetPanel profileButtonFrameHost;
        private Button btnProfileDetailClose;
        private System.Windows.Forms.Timer profileDetailCloseTimer;
        private Control disciplineBottomInfoPanel;
        private Label lblStandWarning;
        private TextBox txtStartNumber;
        private TextBox txtFirstName;
        private TextBox txtLastName;
        private ComboBox cmbParticipantClub;
        private Panel pnlSeriesValues;
        private TextBox txtCalculatedTotal;
        private CheckBox chkUseCorrectedTotal;
        private NumericUpDown numCorrectedTotal;
        private TextBox txtTotalCorrectionReason;
        private NumericUpDown numTieDistance;
        private CheckBox chkTieDistanceEntered;
        private NumericUpDown numManualPriority;
        private TextBox txtParticipantNote;
        private Button btnParticipantDetails;
        /// <summary>
        /// Arrow details for the participant in the entry fields; null means no details, and the
        /// arrow dialog replaces the reference rather than editing it.
        /// </summary>
        private BW0300ResultDetails participantBowDetails;
        private DataGridView gridParticipants;
        private DataGridView gridRanking;
        private Label lblSummary;
        private Label lblStatus;
        private Label lblDemoBanner;
        private System.Drawing.Printing.PrintDocument printDocument;
        private List<RankedRow> printRows;
        private int printRowIndex;
        private Button btnNew;
        private Button btnSave;
        private Button btnRestore;
        private Button btnParameters;
        private Button btnAddParticipant;
        private Button btnUpdateParticipant;
        private Button btnDeleteParticipant;
        private Button btnClearParticipant;
        private Button btnExcelTemplate;
        private Button btnExcelImport;
        private Button btnCustomDisciplines;
        private Button btnCertificateCreator;
        private bool w1101InputsPaused;
        private bool w1101LastClientHealthy;
        private TableLayoutPanel mainLayout;
        private TableLayoutPanel disciplineEntryTable;
        private Control competitionGroupControl;
        private Control disciplineGroupControl;
        private Control entryGroupControl;
        private Control participantGroupControl;
        private Control rankingGroupControl;
        private int lastSeriesPanelWidth;
        private bool initialDisplayPrepared;
        private bool preparingInitialDisplay;
        private bool applyingResponsiveLayout;
        private bool? lastResponsivePortraitOrNarrow;
        private System.Windows.Forms.Timer seriesRebuildTimer;
        private System.Windows.Forms.Timer w6100SyncTimer;
        private long w6100LoadedGeneration;
        private readonly bool dashboardRouteHostMode;
        private bool dashboardReusableInstance;
        private bool dashboardBackNavigationRequested;
        private Tuple<Control, string> dashboardRequestedSection;
        private List<Button> serverHeaderButtons = new List<Button>();
        private bool w1703FullVersion;
        private bool w1805SelectionGuard;

        /// <summary>
        /// Throws unless the profile exists and has one of the two accepted weapon types. For
        /// federation "DSB" the code must be "5." or "6." followed by exactly two digits, so "5.31"
        /// passes and "5.3" or "7.10" fail, and the rule version and valid-from strings must equal
        /// the fixed values. A selectable profile must also name a rule key that BW0300Scoring
        /// supports; non-selectable profiles skip that check.
        /// </summary>
        private static void BW0300ValidateProfile(DisciplineProfile profile)
        {
            if (profile == null || (profile.WeaponType != "Bogen" && profile.WeaponType != "Armbrust"))
            {
                throw new InvalidDataException(BW0300UiText.T("invalid"));
            }
            if (profile.Federation == "DSB")
            {
                if (!Regex.IsMatch(profile.Code ?? "", @"^[56]\.\d{2}$") || profile.BowRuleVersion != "2027" || profile.BowValidFrom != "2027-01-01")
                {
                    throw new InvalidDataException(BW0300UiText.T("invalid"));
                }
            }
            if (profile.Selectable && !BW0300Scoring.IsSupported(profile.BowRuleKey))
            {
                throw new InvalidDataException(BW0300UiText.T("unsupported"));
            }
        }

        /// <summary>
        /// A profile counts as available on a date only if it is selectable and either has no
        /// valid-from text or one that parses as yyyy-MM-dd and falls on or before that date,
        /// comparing dates only. Valid-from text that does not parse makes it unavailable rather
        /// than throwing.
        /// </summary>
        private static bool BW0300ProfileAvailable(DisciplineProfile profile, DateTime date)
        {
            if (profile == null || !profile.Selectable)
            {
                return false;
            }
            DateTime validFrom;
            return string.IsNullOrEmpty(profile.BowValidFrom)
                || (DateTime.TryParseExact(profile.BowValidFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out validFrom) && date.Date >= validFrom.Date);
        }

        /// <summary>
        /// Competitions without a rule key are not checked at all. Otherwise the valid-from must
        /// parse and must not lie after the competition date, or "future" is raised. The profile is
        /// then found by federation, weapon type and discipline code, and any difference in series
        /// count, shots, maximum per shot, rule version, rule key or distance raises "config", so a
        /// competition cannot keep its rule key after its shape was edited.
        /// </summary>
        private void BW0300ValidateCompetitionParameters(CompetitionRecord competition)
        {
            if (competition == null || string.IsNullOrEmpty(competition.BowRuleKey))
            {
                return;
            }
            DateTime validFrom;
            if (!DateTime.TryParseExact(competition.BowValidFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out validFrom) || competition.Date.Date < validFrom.Date)
            {
                throw new InvalidDataException(BW0300UiText.T("future"));
            }
            DisciplineProfile profile;
            if (!disciplines.TryGetValue(BuildDisciplineKey(competition.Federation, competition.WeaponType, competition.DisciplineCode), out profile)
                || !profile.Selectable
                || competition.SeriesCount != profile.SeriesCount
                || competition.ShotsPerSeries != profile.ShotsPerSeries
                || competition.MaxPerShot != profile.MaxPerShot
                || competition.BowRuleVersion != profile.BowRuleVersion
                || competition.BowRuleKey != profile.BowRuleKey
                || competition.Distance != profile.Distance)
            {
                throw new InvalidDataException(BW0300UiText.T("config"));
            }
        }

        /// <summary>
        /// Makes a copy whose token list is a new list, so later edits to one copy's tokens do not
        /// show in the other; a null token list becomes an empty one.
        /// </summary>
        private static BW0300ResultDetails BW0300CopyDetails(BW0300ResultDetails source)
        {
            if (source == null)
            {
                return null;
            }
            return new BW0300ResultDetails
            {
                DetailsEntered = source.DetailsEntered,
                ArrowTokens = source.ArrowTokens == null ? new List<string>() : new List<string>(source.ArrowTokens),
                InnerHits = source.InnerHits,
                Mouchen = source.Mouchen
            };
        }

        /// <summary>
        /// Builds a comparable text for the current arrow details, for example "True|3|1|10;X" for
        /// entered details with 3 inner hits, 1 mouche and tokens 10 and X. It gives "" when there
        /// are no details.
        /// </summary>
        private string BW0300DetailsFingerprint()
        {
            BW0300ResultDetails details = participantBowDetails;
            if (details != null)
            {
                return details.DetailsEntered.ToString() + "|" + details.InnerHits.ToString() + "|" + details.Mouchen.ToString() + "|" + string.Join(";", (details.ArrowTokens ?? new List<string>()).ToArray());
            }
            return "";
        }

        /// <summary>
        /// Opens the modal arrow-entry dialog for the participant in the entry fields. Fields are
        /// read back into current first, so the rule key and validation see unsaved edits. The
        /// casebook argument is false, so multi-user client mode does not block this path. Errors
        /// raised before the dialog opens are shown as one message; errors raised on apply are
        /// shown over the dialog, which stays open.
        /// </summary>
        private void ShowBW0300ArrowEntry()
        {
            if (readOnlyMode)
            {
                ShowExpiredNotice();
                return;
            }
            try
            {
                KrhRequireWritable(false);
                ReadControlsToCurrent();
                if (current == null || !BW0300Scoring.IsSupported(current.BowRuleKey))
                {
                    throw new InvalidDataException(BW0300UiText.T("unsupported"));
                }
                BW0300ValidateCompetitionParameters(current);
                using (Form dialog = new Form())
                {
                    dialog.Text = BW0300UiText.T("title");
                    dialog.StartPosition = FormStartPosition.CenterParent;
                    dialog.Size = new Size(820, 620);
                    dialog.MinimumSize = new Size(640, 480);

                    // Five rows, top to bottom: the enable checkbox, help text, token input
                    // filling the spare height, the counts row and the buttons.
                    TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(16) };
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 95f));
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45f));
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));

                    CheckBox enabled = new CheckBox
                    {
                        Dock = DockStyle.Fill,
                        Text = BW0300UiText.T("enabled"),
                        Checked = participantBowDetails != null && participantBowDetails.DetailsEntered
                    };
                    // The extra stage text is added only when the discipline code is exactly
                    // "5.43".
                    Label help = new Label
                    {
                        Dock = DockStyle.Fill,
                        Text = BW0300UiText.T("help") + (current.DisciplineCode == "5.43" ? Environment.NewLine + BW0300UiText.T("stages_543") : ""),
                        AutoEllipsis = false
                    };
                    TextBox input = new TextBox
                    {
                        Dock = DockStyle.Fill,
                        Multiline = true,
                        ScrollBars = ScrollBars.Vertical,
                        AcceptsReturn = true,
                        Font = new Font("Consolas", 11f)
                    };

                    // Lays stored tokens out one series per line. With 7 tokens and 3 shots per
                    // series the lines read "t1 t2 t3", "t4 t5 t6", "t7".
                    if (participantBowDetails != null && participantBowDetails.ArrowTokens != null)
                    {
                        List<string> tokens = participantBowDetails.ArrowTokens;
                        List<string> lines = new List<string>();
                        // A series size of zero would add 0 to index each time and loop forever,
                        // so at least one token goes on each line.
                        int shotsPerLine = Math.Max(1, current.ShotsPerSeries);
                        for (int index = 0; index < tokens.Count; index += shotsPerLine)
                        {
                            lines.Add(string.Join(" ", tokens.Skip(index).Take(shotsPerLine).ToArray()));
                        }
                        input.Text = string.Join(Environment.NewLine, lines.ToArray());
                    }

                    FlowLayoutPanel countsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                    NumericUpDown inner = new NumericUpDown
                    {
                        Minimum = 0,
                        Maximum = 6000,
                        Width = 70,
                        Value = participantBowDetails == null ? 0 : Math.Min(6000, Math.Max(0, participantBowDetails.InnerHits))
                    };
                    NumericUpDown mouchen = new NumericUpDown
                    {
                        Minimum = 0,
                        Maximum = 6000,
                        Width = 70,
                        Value = participantBowDetails == null ? 0 : Math.Min(6000, Math.Max(0, participantBowDetails.Mouchen))
                    };
                    countsPanel.Controls.Add(new Label { Text = BW0300UiText.T("inner"), AutoSize = true });
                    countsPanel.Controls.Add(inner);
                    countsPanel.Controls.Add(new Label { Text = BW0300UiText.T("mouchen"), AutoSize = true });
                    countsPanel.Controls.Add(mouchen);
                    // The counts row is shown only for code "5.31". When hidden, its controls keep
                    // their starting values, and apply still copies them into the new details.
                    countsPanel.Visible = current.DisciplineCode == "5.31";

                    FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                    Button cancelButton = new Button { Text = BW0300UiText.T("cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
                    Button applyButton = new Button { Text = BW0300UiText.T("apply"), AutoSize = true };
                    applyButton.Click += (sender, args) =>
                    {
                        try
                        {
                            // With the checkbox set, the text is split on runs of whitespace, ';',
                            // ',' or '|', empty pieces are dropped and the rest uppercased, so "
                            // x, 9;10 " becomes X, 9, 10. Series values are worked out and
                            // validated on a preview result before anything on the form changes,
                            // so a rejected entry leaves the earlier details and inputs as they
                            // were.
                            if (enabled.Checked)
                            {
                                BW0300ResultDetails details = new BW0300ResultDetails
                                {
                                    DetailsEntered = true,
                                    InnerHits = (int)inner.Value,
                                    Mouchen = (int)mouchen.Value,
                                    ArrowTokens = Regex.Split(input.Text.Trim(), @"[\s;,|]+")
                                        .Where(x => x.Length > 0)
                                        .Select(x => x.ToUpperInvariant())
                                        .ToList()
                                };
                                List<decimal> seriesValues = BW0300Scoring.SeriesFromTokens(current, details);
                                ParticipantResult preview = new ParticipantResult { SeriesValues = seriesValues, BowDetails = details };
                                BW0300Scoring.Validate(current, preview);
                                participantBowDetails = details;
                                SetSeriesValueInputs(seriesValues);
                                // The series now come from the tokens, so any manual total
                                // correction is switched off and the total redrawn.
                                chkUseCorrectedTotal.Checked = false;
                                UpdateTotalDisplay();
                            }
                            else
                            {
                                // Clearing the checkbox drops the details but leaves the series
                                // values in the inputs unchanged.
                                participantBowDetails = null;
                            }
                            hasUnsavedChanges = true;
                            UpdateStatus(BW0300UiText.T("saved"));
                            dialog.DialogResult = DialogResult.OK;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(dialog, ex.Message, dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        }
                    };
                    buttonPanel.Controls.Add(applyButton);
                    buttonPanel.Controls.Add(cancelButton);

                    layout.Controls.Add(enabled, 0, 0);
                    layout.Controls.Add(help, 0, 1);
                    layout.Controls.Add(input, 0, 2);
                    layout.Controls.Add(countsPanel, 0, 3);
                    layout.Controls.Add(buttonPanel, 0, 4);
                    dialog.Controls.Add(layout);
                    dialog.CancelButton = cancelButton;
                    W400ThemeManager.ShowDialogPrepared(dialog, this);
                }
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(ex.Message, BW0300UiText.T("title"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private static string KrhT(string key)
        {
            return BW0300KrhText.T(key);
        }

        /// <summary>
        /// Makes a deep copy by writing the value to XML in memory and reading it back.
        /// XmlSerializer carries only public read/write members and public fields, so other state
        /// does not reach the copy.
        /// </summary>
        private static T KrhClone<T>(T value)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.Serialize(stream, value);
                stream.Position = 0L;
                return (T)serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// The same conditions as KrhRequireWritable(true), given as a yes/no answer instead of an
        /// exception.
        /// </summary>
        private bool KrhCanWriteCasebook()
        {
            return current != null
                && !readOnlyMode
                && !dataWriteBlocked
                && !W6100MultiUser.ClientModeSelected
                && !string.Equals(current.Status, "Abgeschlossen", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The checks run in a fixed order, so the message names the first block found: no
        /// competition, then read-only or blocked writes, then a competition with status
        /// "Abgeschlossen", then client mode, which blocks only casebook writes.
        /// </summary>
        private void KrhRequireWritable(bool casebook)
        {
            if (current == null)
            {
                throw new InvalidOperationException(KrhT("noCompetition"));
            }
            if (readOnlyMode || dataWriteBlocked)
            {
                throw new InvalidOperationException(KrhT("readOnly"));
            }
            if (string.Equals(current.Status, "Abgeschlossen", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(KrhT("closed"));
            }
            if (casebook && W6100MultiUser.ClientModeSelected)
            {
                throw new InvalidOperationException(KrhT("clientReadOnly"));
            }
        }

        /// <summary>
        /// Commits a planned copy of the current competition. It must have the same Id and the same
        /// Revision as current; a different revision means it was built from an older state. After
        /// the casebook validates, the prior list entry, club list, current reference and unsaved
        /// flag are kept so a failed save can put them back.
        /// </summary>
        private void KrhCommitCompetition(CompetitionRecord planned, bool casebook, string finalStatus = null)
        {
            KrhRequireWritable(casebook);
            if (planned == null || planned.Id != current.Id)
            {
                throw new InvalidOperationException(KrhT("invalid"));
            }
            if (planned.Revision != current.Revision)
            {
                throw new InvalidOperationException(KrhT("staleEditor"));
            }
            BW0300KrhCore.ValidateCasebook(planned);

            CompetitionRecord original = current;
            AppData previousData = data;
            int index = data.Competitions.FindIndex(x => x != null && x.Id == original.Id);
            CompetitionRecord previousEntry = index < 0 ? null : data.Competitions[index];
            List<string> previousClubs = new List<string>(data.Clubs ?? new List<string>());
            bool previousUnsaved = hasUnsavedChanges;

            planned.ModifiedAt = DateTime.Now;
            // The revision rises by at least one and never drops below 2: revision 0 or 1 becomes
            // 2, revision 5 becomes 6.
            planned.Revision = Math.Max(1, original.Revision) + 1;
            // The status is worked out from completeness first. A finalStatus given by the caller
            // replaces it only after the writable check has passed a second time, with the planned
            // competition already in place.
            planned.Status = IsCompetitionComplete(planned) ? "In Bearbeitung" : "Entwurf";
            try
            {
                current = planned;
                if (index < 0)
                {
                    data.Competitions.Add(planned);
                }
                else
                {
                    data.Competitions[index] = planned;
                }
                // The clubs of all participants are added to the shared club list; that list is
                // restored from its copy if the save fails.
                foreach (ParticipantResult participant in planned.Participants)
                {
                    if (participant != null)
                    {
                        AddClub(participant.Club);
                    }
                }
                KrhRequireWritable(casebook);
                if (finalStatus != null)
                {
                    planned.Status = finalStatus;
                }
                SaveData();
                hasUnsavedChanges = false;
            }
            catch (Exception ex)
            {
                // Rollback happens only when IsW6100GenerationConflict reports false for the
                // exception and data still refers to the same object as before. Otherwise the
                // in-memory changes stay. The exception is rethrown either way.
                if (!IsW6100GenerationConflict(ex) && ReferenceEquals(data, previousData))
                {
                    if (index < 0)
                    {
                        data.Competitions.Remove(planned);
                    }
                    else
                    {
                        data.Competitions[index] = previousEntry;
                    }
                    data.Clubs = previousClubs;
                    current = original;
                    hasUnsavedChanges = previousUnsaved;
                }
                throw;
            }
        }

        /// <summary>
        /// Builds a text covering everything that counts as a result: series values in invariant
        /// culture, the correction flag, the correction fields when set, and the arrow details as
        /// XML. Two participants with series 9.5 and 10 and no correction or details both give
        /// "9.5;10|False", so they count as unchanged.
        /// </summary>
        private static string KrhScoreFingerprint(ParticipantResult participant)
        {
            if (participant == null)
            {
                return "";
            }
            StringBuilder builder = new StringBuilder();
            builder.Append(string.Join(";", (participant.SeriesValues ?? new List<decimal>())
                .Select(x => x.ToString(CultureInfo.InvariantCulture))
                .ToArray()));
            builder.Append('|').Append(participant.HasTotalCorrection);
            if (participant.HasTotalCorrection)
            {
                builder.Append('|').Append(participant.CorrectedTotal.ToString(CultureInfo.InvariantCulture));
                builder.Append('|').Append(participant.CalculatedTotalAtCorrection.ToString(CultureInfo.InvariantCulture));
                builder.Append('|').Append(participant.TotalCorrectionReason ?? "");
            }
            if (participant.BowDetails != null)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(BW0300ResultDetails));
                using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
                {
                    serializer.Serialize(writer, participant.BowDetails);
                    builder.Append('|').Append(writer.ToString());
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// A protest or appeal for the participant is open unless some Resolution entry names its
        /// Id as the related entry, compared ordinally. Any open case blocks the removal with
        /// "auditParticipantDelete". A null casebook has no cases and passes once ValidateCasebook
        /// has run.
        /// </summary>
        private static void KrhEnsureNoOpenParticipantCases(CompetitionRecord competition, string participantId)
        {
            BW0300KrhCore.ValidateCasebook(competition);
            if (competition.KrhCasebook == null)
            {
                return;
            }
            HashSet<string> resolved = new HashSet<string>(
                competition.KrhCasebook.Entries
                    .Where(x => x.Kind == BW0300KrhKind.Resolution)
                    .Select(x => x.RelatedEntryId),
                StringComparer.Ordinal);
            bool hasOpenCase = competition.KrhCasebook.Entries.Any(x =>
                x.ParticipantId == participantId
                && (x.Kind == BW0300KrhKind.Protest || x.Kind == BW0300KrhKind.Appeal)
                && !resolved.Contains(x.Id));
            if (hasOpenCase)
            {
                throw new InvalidOperationException(KrhT("auditParticipantDelete"));
            }
        }

        /// <summary>
        /// Appends an unconfirmed result entry that keeps the removed participant's snapshot as the
        /// original value. The actor is the competition director, or "BW1" when the director is
        /// blank.
        /// </summary>
        private static void KrhRecordRemoval(CompetitionRecord competition, ParticipantResult participant)
        {
            KrhEnsureNoOpenParticipantCases(competition, participant.Id);
            BW0300KrhCore.Append(competition, new BW0300KrhEntry
            {
                Kind = BW0300KrhKind.ResultEntry,
                Phase = BW0300KrhPhase.Other,
                ParticipantId = participant.Id,
                Actor = string.IsNullOrWhiteSpace(competition.Director) ? "BW1" : competition.Director,
                Reason = KrhT("resultRemoved"),
                OriginalValue = BW0300KrhCore.ResultSnapshot(participant),
                NewValue = "RESULT_REMOVED",
                Confirmed = false
            });
        }

        /// <summary>
        /// Saves results edited in a separate editor data set. It refuses when data is no longer
        /// the object the caller last committed, which is handed back through authoritativeData
        /// after each success. The editor set is cloned, so editorData itself gains no entries.
        /// Competitions with equal result fingerprints are skipped. Each changed one gets casebook
        /// entries, a new status and a new revision before the whole clone replaces data.
        /// </summary>
        private void KrhSaveDualStand(AppData editorData, Dictionary<string, CompetitionRecord> baseline, ref AppData authoritativeData)
        {
            if (!ReferenceEquals(data, authoritativeData))
            {
                throw new InvalidOperationException(KrhT("staleEditor"));
            }
            if (readOnlyMode || dataWriteBlocked)
            {
                throw new InvalidOperationException(KrhT("readOnly"));
            }
            if (W6100MultiUser.ClientModeSelected)
            {
                throw new InvalidOperationException(KrhT("clientReadOnly"));
            }

            AppData planned = KrhClone(editorData);
            bool changed = false;
            foreach (CompetitionRecord competition in planned.Competitions.Where(x => x != null))
            {
                CompetitionRecord before;
                // Every competition in the editor set must already be in the baseline; a
                // competition added since the editor opened counts as stale.
                if (!baseline.TryGetValue(competition.Id, out before))
                {
                    throw new InvalidOperationException(KrhT("staleEditor"));
                }
                // ToDictionary throws if two participants share an Id or an Id is null, so such a
                // set cannot be saved.
                Dictionary<string, ParticipantResult> oldResults = before.Participants
                    .Where(x => x != null)
                    .ToDictionary(x => x.Id, StringComparer.Ordinal);
                Dictionary<string, ParticipantResult> newResults = competition.Participants
                    .Where(x => x != null)
                    .ToDictionary(x => x.Id, StringComparer.Ordinal);

                // Results differ if the participant counts differ, an old Id is missing from the
                // new set, or a fingerprint differs. Old {A,B} against new {A,C} has equal counts
                // but B is missing, so it counts as changed.
                bool resultsChanged = oldResults.Count != newResults.Count || oldResults.Any(pair =>
                {
                    ParticipantResult updated;
                    return !newResults.TryGetValue(pair.Key, out updated) || KrhScoreFingerprint(pair.Value) != KrhScoreFingerprint(updated);
                });
                if (!resultsChanged)
                {
                    continue;
                }

                changed = true;
                // Result changes are refused if the competition was closed in the baseline or is
                // marked closed in the editor copy.
                if (string.Equals(before.Status, "Abgeschlossen", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(competition.Status, "Abgeschlossen", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(KrhT("closed"));
                }

                // A result entry is logged for each participant that is new or whose fingerprint
                // changed. The earlier result is passed as null for new ones.
                foreach (ParticipantResult updated in competition.Participants.Where(x => x != null))
                {
                    ParticipantResult previous;
                    oldResults.TryGetValue(updated.Id, out previous);
                    if (previous == null || KrhScoreFingerprint(previous) != KrhScoreFingerprint(updated))
                    {
                        BW0300KrhCore.RecordResultEntry(competition, previous, updated, string.IsNullOrWhiteSpace(competition.Director) ? "BW1" : competition.Director, KrhT("dualEntry"));
                    }
                }

                // The removed participant is put back as a copy while its removal is checked and
                // logged, then every participant with its Id is removed again. The saved
                // competition ends without that participant, with a removal entry in its casebook.
                // An open protest or appeal stops the whole save.
                foreach (ParticipantResult removed in before.Participants.Where(x => x != null && !newResults.ContainsKey(x.Id)))
                {
                    competition.Participants.Add(KrhClone(removed));
                    KrhRecordRemoval(competition, removed);
                    competition.Participants.RemoveAll(x => x != null && x.Id == removed.Id);
                }

                // Status and revision follow the same rules as KrhCommitCompetition: a baseline
                // revision of 0 or 1 gives 2.
                competition.Status = IsCompetitionComplete(competition) ? "In Bearbeitung" : "Entwurf";
                competition.Revision = Math.Max(1, before.Revision) + 1;
                BW0300KrhCore.ValidateCasebook(competition);
            }

            // With no result changes nothing is saved, and the baseline and authoritativeData are
            // left as they were.
            if (!changed)
            {
                return;
            }

            AppData previousData = data;
            CompetitionRecord previousCurrent = current;
            string currentId = current == null ? "" : current.Id;
            bool previousUnsaved = hasUnsavedChanges;
            try
            {
                // The read-only and blocked-write state is checked again just before data is
                // swapped.
                if (readOnlyMode || dataWriteBlocked)
                {
                    throw new InvalidOperationException(KrhT("readOnly"));
                }
                data = planned;
                // current is found again by Id in the new data. If the Id is missing or there was
                // no current competition, the old object stays current.
                current = data.Competitions.FirstOrDefault(x => x != null && x.Id == currentId) ?? previousCurrent;
                SaveData();
            }
            catch (Exception ex)
            {
                // Restores data, current and the unsaved flag only if the failure is not a
                // generation conflict and data still refers to the planned set. The exception is
                // always rethrown.
                if (!IsW6100GenerationConflict(ex) && ReferenceEquals(data, planned))
                {
                    data = previousData;
                    current = previousCurrent;
                    hasUnsavedChanges = previousUnsaved;
                }
                throw;
            }

            // After a successful save the caller's reference and the baseline are rebuilt from
            // fresh clones of the committed competitions. Each editor copy takes the committed
            // casebook, status, revision and modified time, so the next comparison starts from
            // what was saved and passes the baseline check again.
            authoritativeData = data;
            baseline.Clear();
            foreach (CompetitionRecord committed in data.Competitions.Where(x => x != null))
            {
                baseline.Add(committed.Id, KrhClone(committed));
                CompetitionRecord editorCopy = editorData.Competitions.FirstOrDefault(x => x != null && x.Id == committed.Id);
                if (editorCopy != null)
                {
                    editorCopy.KrhCasebook = BW0300KrhCore.CloneCasebook(committed.KrhCasebook);
                    editorCopy.Status = committed.Status;
                    editorCopy.Revision = committed.Revision;
                    editorCopy.ModifiedAt = committed.ModifiedAt;
                }
            }
            hasUnsavedChanges = false;
        }
    }
}
