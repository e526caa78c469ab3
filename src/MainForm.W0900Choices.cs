using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// Choice lists of BW-01/BW-02: federation, weapon type, discipline and distance, the
    /// championship row, the guest clubs dialog and the profile lookup behind the discipline combo.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Federation and discipline entry for freely entered disciplines. Stored in German in
        /// CompetitionRecord.Federation and DisciplineName.
        /// </summary>
        private const string OwnDisciplineName = "Eigene Disziplin";

        /// <summary>
        /// True only for the entry "Eigene Disziplin" itself (in any UI language), not for a free
        /// discipline with its own code.
        /// </summary>
        private bool IsOwnDisciplineSelection(string text)
        {
            string canonical = W500Localization.Canonical((text ?? "").Trim()) ?? "";
            return string.Equals(canonical.Trim(), OwnDisciplineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Profile behind the discipline text "Code – Name" for the chosen federation and weapon
        /// type. Under "Eigene Disziplin" the free discipline with that code is turned into a
        /// profile. Returns null for the own-discipline entry, free text and unknown codes.
        /// </summary>
        private DisciplineProfile GetSelectedProfile()
        {
            if (cmbDiscipline == null || cmbFederation == null || cmbWeaponType == null) return null;
            if (IsOwnDisciplineSelection(cmbDiscipline.Text)) return null;
            string code, name;
            ParseDisciplineText(cmbDiscipline.Text, out code, out name);
            if (code.Length == 0) return null;
            string federation = W500Localization.Canonical(cmbFederation.Text);
            string weaponType = W500Localization.Canonical(cmbWeaponType.Text);
            if (IsOwnDisciplineSelection(federation))
            {
                CustomDisciplineRecord custom = data == null || data.CustomDisciplines == null ? null : data.CustomDisciplines.FirstOrDefault(x => x != null
                    && string.Equals((x.Code ?? "").Trim(), code, StringComparison.OrdinalIgnoreCase)
                    && string.Equals((x.WeaponType ?? "").Trim(), weaponType, StringComparison.OrdinalIgnoreCase));
                if (custom == null) return null;
                bool scored = custom.SeriesCount > 0 && custom.ShotsPerSeries > 0 && custom.MaxPerShot > 0m;
                return new DisciplineProfile
                {
                    Federation = OwnDisciplineName,
                    WeaponType = custom.WeaponType ?? "",
                    Code = custom.Code ?? "",
                    Name = custom.Name ?? "",
                    Distance = custom.Distance ?? "",
                    SeriesCount = custom.SeriesCount,
                    ShotsPerSeries = custom.ShotsPerSeries,
                    MaxPerShot = custom.MaxPerShot,
                    TimeText = custom.TimeText ?? "",
                    Position = custom.Position ?? "",
                    Calibers = custom.Caliber ?? "",
                    Targets = custom.Target ?? "",
                    Description = custom.Note ?? "",
                    RuleStatus = custom.RuleVersion ?? "",
                    Selectable = true,
                    DetailLevel = scored ? DisciplineDetailLevel.NumericScoring : DisciplineDetailLevel.Unstructured
                };
            }
            DisciplineProfile profile;
            try
            {
                return disciplines.TryGetValue(BuildDisciplineKey(federation, weaponType, code), out profile) ? profile : null;
            }
            catch (InvalidDataException)
            {
                // An empty federation or weapon type, or a '|' typed into the code, builds no key.
                return null;
            }
        }

        /// <summary>
        /// Fills the federation list: "Eigene Disziplin" first, then every federation with a
        /// selectable catalogue profile. The chosen federation is kept.
        /// </summary>
        private void RefreshCatalogFilters()
        {
            if (cmbFederation == null) return;
            bool wasLoading = isLoadingControls;
            isLoadingControls = true;
            try
            {
                string selected = W500Localization.Canonical(cmbFederation.Text);
                cmbFederation.BeginUpdate();
                cmbFederation.Items.Clear();
                cmbFederation.Items.Add(OwnDisciplineName);
                foreach (string federation in disciplines.Values.Where(x => x.Selectable && !string.IsNullOrWhiteSpace(x.Federation))
                    .Select(x => x.Federation).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
                    cmbFederation.Items.Add(federation);
                cmbFederation.EndUpdate();
                string target = string.IsNullOrWhiteSpace(selected) ? OwnDisciplineName : selected;
                EnsureComboItem(cmbFederation, target);
                cmbFederation.Text = target;
                RefreshWeaponTypeChoices();
                RefreshDisciplineChoices();
            }
            finally
            {
                isLoadingControls = wasLoading;
            }
        }

        /// <summary>
        /// Weapon types offered for the chosen federation. "Eigene Disziplin" and federations
        /// without profiles offer Bogen and Armbrust. The chosen type is kept when offered,
        /// otherwise the first is selected.
        /// </summary>
        private void RefreshWeaponTypeChoices()
        {
            if (cmbWeaponType == null || cmbFederation == null) return;
            bool wasLoading = isLoadingControls;
            isLoadingControls = true;
            try
            {
                string federation = W500Localization.Canonical(cmbFederation.Text);
                string selected = W500Localization.Canonical(cmbWeaponType.Text);
                List<string> types = IsOwnDisciplineSelection(federation) ? new List<string>() : disciplines.Values
                    .Where(x => x.Selectable && string.Equals(x.Federation, federation, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.WeaponType))
                    .Select(x => x.WeaponType).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
                if (types.Count == 0) types = new List<string> { "Bogen", "Armbrust" };
                cmbWeaponType.BeginUpdate();
                cmbWeaponType.Items.Clear();
                foreach (string type in types) cmbWeaponType.Items.Add(type);
                cmbWeaponType.EndUpdate();
                string target = types.FirstOrDefault(x => string.Equals(x, selected, StringComparison.OrdinalIgnoreCase)) ?? types[0];
                cmbWeaponType.Text = target;
            }
            finally
            {
                isLoadingControls = wasLoading;
            }
        }

        /// <summary>
        /// Refills the discipline list without applying a profile while loading; a user change of
        /// federation or weapon type selects the first entry and applies its profile.
        /// </summary>
        private void RefreshDisciplineChoices()
        {
            RefreshDisciplineChoices(false, !isLoadingControls);
        }

        /// <summary>
        /// Lists the disciplines of the chosen federation and weapon type. Catalogue profiles must
        /// be selectable and valid on the competition date; under "Eigene Disziplin" the entry
        /// itself and the visible free disciplines are listed. keepSelection keeps the typed or
        /// chosen text even when it is no longer listed (saving then reports it); otherwise the
        /// first entry is chosen. applyProfile applies the chosen profile's values afterwards.
        /// </summary>
        private void RefreshDisciplineChoices(bool keepSelection, bool applyProfile)
        {
            if (cmbDiscipline == null || cmbFederation == null || cmbWeaponType == null || data == null) return;
            string federation = W500Localization.Canonical(cmbFederation.Text);
            string weaponType = W500Localization.Canonical(cmbWeaponType.Text);
            DateTime date = dtCompetition == null ? DateTime.Today : dtCompetition.Value.Date;
            var choices = new List<string>();
            if (IsOwnDisciplineSelection(federation))
            {
                choices.Add(OwnDisciplineName);
                if (data.CustomDisciplines != null)
                    choices.AddRange(data.CustomDisciplines
                        .Where(x => x != null && !x.Hidden && !string.IsNullOrWhiteSpace(x.Code) && string.Equals((x.WeaponType ?? "").Trim(), weaponType, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => NaturalDisciplineSortKey(x.Code), StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                        .Select(x => x.Code.Trim() + " – " + (x.Name ?? "").Trim()));
            }
            else
            {
                choices.AddRange(disciplines.Values
                    .Where(x => string.Equals(x.Federation, federation, StringComparison.OrdinalIgnoreCase) && string.Equals(x.WeaponType, weaponType, StringComparison.OrdinalIgnoreCase) && BW0300ProfileAvailable(x, date))
                    .OrderBy(x => NaturalDisciplineSortKey(x.Code), StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(x => x.SelectionText));
            }
            string previous = cmbDiscipline.Text;
            bool wasLoading = isLoadingControls, wasSuppressed = suppressProfileApplication;
            // Refilling raises SelectedIndexChanged; the profile is applied once below at most.
            isLoadingControls = true;
            suppressProfileApplication = true;
            try
            {
                cmbDiscipline.BeginUpdate();
                cmbDiscipline.Items.Clear();
                foreach (string choice in choices) cmbDiscipline.Items.Add(choice);
                cmbDiscipline.EndUpdate();
                cmbDiscipline.Text = keepSelection && !string.IsNullOrWhiteSpace(previous) ? previous : (choices.Count > 0 ? choices[0] : "");
            }
            finally
            {
                isLoadingControls = wasLoading;
                suppressProfileApplication = wasSuppressed;
            }
            UpdateOwnDisciplineLabel();
            if (applyProfile) ApplySelectedProfile();
        }

        /// <summary>
        /// Distances released in BW-09-02 for the venue mode and weapon type. At home a bow may
        /// also use the 50 m crossbow range when that option is set.
        /// </summary>
        private List<string> GetAllowedDistances()
        {
            if (data == null || data.Settings == null) return new List<string>();
            bool away = cmbVenueMode != null && W500Localization.Canonical(cmbVenueMode.Text) == "Auswärts";
            bool crossbow = cmbWeaponType != null && W500Localization.Canonical(cmbWeaponType.Text) == "Armbrust";
            List<string> source = away
                ? (crossbow ? data.Settings.AwayLonggunDistances : data.Settings.AwayHandgunDistances)
                : (crossbow ? data.Settings.HomeLonggunDistances : data.Settings.HomeHandgunDistances);
            var result = new List<string>(source ?? new List<string>());
            if (!away && !crossbow && data.Settings.ShowHomeHandgun50RifleRange) result.Add("50 m (Armbruststand)");
            return result;
        }

        /// <summary>
        /// Offers the allowed distances in BW-02.60 and keeps the entered distance, which stays
        /// free text.
        /// </summary>
        private void RefreshDistanceChoices()
        {
            if (cmbDistance == null) return;
            bool wasLoading = isLoadingControls;
            isLoadingControls = true;
            try
            {
                string entered = cmbDistance.Text;
                cmbDistance.BeginUpdate();
                cmbDistance.Items.Clear();
                foreach (string distance in GetAllowedDistances()) cmbDistance.Items.Add(distance);
                cmbDistance.EndUpdate();
                cmbDistance.Text = entered;
            }
            finally
            {
                isLoadingControls = wasLoading;
            }
        }

        private void VenueOrWeaponChanged()
        {
            RefreshDistanceChoices();
            CheckStandAvailability();
        }

        /// <summary>
        /// The championship row is shown only for the event type "Meisterschaft".
        /// </summary>
        private void UpdateChampionshipVisibility()
        {
            if (cmbType == null || cmbChampionship == null) return;
            bool championship = W500Localization.Canonical(cmbType.Text) == "Meisterschaft";
            cmbChampionship.Visible = championship;
            if (lblChampionship != null) lblChampionship.Visible = championship;
        }

        /// <summary>
        /// BW-02.50 reads "Eigene Disziplin" while the own-discipline entry is chosen.
        /// </summary>
        private void UpdateOwnDisciplineLabel()
        {
            if (lblDiscipline == null || cmbDiscipline == null) return;
            W500Localization.SetLocalizedText(lblDiscipline, "BW-02.50  " + (IsOwnDisciplineSelection(cmbDiscipline.Text) ? OwnDisciplineName : "Disziplin") + "  [?]");
        }

        /// <summary>
        /// Adds value to a selection list that lacks it, so a stored value can be shown. Case is
        /// ignored, as in the combo's own text lookup.
        /// </summary>
        private void EnsureComboItem(ComboBox combo, string value)
        {
            if (combo == null || string.IsNullOrWhiteSpace(value)) return;
            foreach (object item in combo.Items)
                if (string.Equals(Convert.ToString(item, CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase)) return;
            combo.Items.Add(value);
        }

        /// <summary>
        /// Pads every digit run to ten places, so "F2" sorts before "F10" and "6.5" before "6.10".
        /// </summary>
        private string NaturalDisciplineSortKey(string code)
        {
            return Regex.Replace((code ?? "").Trim(), @"\d+", m => m.Value.TrimStart('0').PadLeft(10, '0'));
        }

        /// <summary>
        /// Host club and guest clubs of the open competition for the result list header.
        /// </summary>
        private string BuildClubDisplayText()
        {
            if (current == null) return "";
            string host = (current.HostClub ?? "").Trim();
            List<string> guests = GetCurrentGuestClubs();
            if (guests.Count == 0) return host;
            return (host.Length == 0 ? "" : host + " / ") + string.Join(" / ", guests.ToArray());
        }

        /// <summary>
        /// Cell value as trimmed text; null and DBNull give "".
        /// </summary>
        private string AsText(object value)
        {
            if (value == null || value == DBNull.Value) return "";
            return (Convert.ToString(value, CultureInfo.CurrentCulture) ?? "").Trim();
        }

        /// <summary>
        /// Edits the configured number of guest clubs of the open competition (multi-club mode).
        /// The list is taken into current.GuestClubs; saving checks it is complete.
        /// </summary>
        private void EditGuestClubs()
        {
            if (readOnlyMode || current == null || data == null || data.Settings == null) return;
            int count = Math.Max(1, data.Settings.AdditionalGuestClubCount);
            List<string> existing = current.GuestClubs ?? new List<string>();
            using (Form f = new Form())
            {
                f.Text = W500Localization.ProgramText("Gastvereine bearbeiten");
                f.StartPosition = FormStartPosition.CenterParent;
                f.Size = new Size(600, 150 + count * 40);
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = count + 2, Padding = new Padding(14) };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                var boxes = new List<ComboBox>();
                for (int i = 0; i < count; i++)
                {
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
                    layout.Controls.Add(new Label { Text = W500Localization.ProgramText("Gastverein") + " " + (i + 1), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 10, 0) }, 0, i);
                    ComboBox box = NewComboEditable();
                    if (cmbGuestClub != null) foreach (object club in cmbGuestClub.Items) box.Items.Add(club);
                    box.Text = i < existing.Count ? existing[i] ?? "" : "";
                    layout.Controls.Add(box, 1, i);
                    boxes.Add(box);
                }
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                var ok = MakeButton("Übernehmen", null, true);
                var cancel = MakeButton("Abbrechen", null, false);
                ok.Click += delegate { f.DialogResult = DialogResult.OK; f.Close(); };
                cancel.Click += delegate { f.DialogResult = DialogResult.Cancel; f.Close(); };
                buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
                layout.Controls.Add(buttons, 0, count + 1);
                layout.SetColumnSpan(buttons, 2);
                f.Controls.Add(layout);
                f.AcceptButton = ok; f.CancelButton = cancel;
                if (W400ThemeManager.ShowDialogPrepared(f, this) != DialogResult.OK) return;
                current.GuestClubs = boxes.Select(x => x.Text.Trim()).ToList();
                current.GuestClub = current.GuestClubs.FirstOrDefault(x => x.Length > 0) ?? "";
            }
            UpdateGuestClubSummary();
            MarkDirty();
        }
    }
}
