/*
 * Drives the discipline and scoring part of the main form. Choosing a discipline profile copies
 * its distance and scoring limits into the numeric fields. It then rebuilds one text box per
 * series, re-checks whether the venue offers the required distances and refreshes the optional
 * profile detail overlay. The series boxes are kept in seriesValueInputs and editControls and feed
 * a live running total, which also fills the corrected-total field while correction is off. When a
 * participant is read, ReadParticipantFields parses the same boxes strictly and checks them
 * against per-series and overall maxima. It applies any total correction with its reason and audit
 * time, and builds a ParticipantResult that carries identity and revision data over from the
 * selected existing entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Copies the selected profile into the form. Profiles without numeric scoring set series
        /// count, shots per series and max per shot to 0, and a warning is appended to the summary
        /// so the user fills them in by hand. Each value is clamped to its NumericUpDown range,
        /// because assigning an out-of-range Value throws. Unless an early return fires, the series
        /// boxes, stand check and overlay are refreshed afterwards, so they see the new counts.
        /// </summary>
        private void ApplySelectedProfile()
        {
            // While suppressProfileApplication is set, nothing changes, not even the dependent
            // inputs.
            if (suppressProfileApplication) return;
            if (cmbDiscipline == null || cmbDistance == null) return;
            DisciplineProfile p = GetSelectedProfile();
            if (p != null)
            {
                cmbDistance.Text = p.Distance ?? "";
                bool scored = p.HasNumericScoring;
                // Example: a scored profile with 6 series gives 6, clamped to the control's
                // Minimum and Maximum, while a profile without numeric scoring gives 0.
                numSeriesCount.Value = Clamp(scored ? p.SeriesCount : 0, numSeriesCount.Minimum, numSeriesCount.Maximum);
                numShotsPerSeries.Value = Clamp(scored ? p.ShotsPerSeries : 0, numShotsPerSeries.Minimum, numShotsPerSeries.Maximum);
                numMaxPerShot.Value = Clamp(scored ? p.MaxPerShot : 0m, numMaxPerShot.Minimum, numMaxPerShot.Maximum);
                txtProfileSummary.Text = p.BuildInfoText();
                if (!scored)
                {
                    txtProfileSummary.Text += Environment.NewLine + Environment.NewLine + W500Localization.T("ACHTUNG: Wertungsfelder MILELOR-02.71 bis MILELOR-02.73 wurden auf 0 zurückgesetzt. Vor dem Speichern nach aktuellem Regelwerk und Ausschreibung vollständig eintragen.");
                }
            }
            else if (IsOwnDisciplineSelection(cmbDiscipline.Text))
            {
                // No profile matched and the text names a user-defined discipline. Only the hint
                // changes, and the numeric fields keep what the user typed.
                txtProfileSummary.Text = W500Localization.T("Eigene Disziplin: Bezeichnung, Entfernung und Wertungsdaten frei eintragen.");
            }
            // Runs after the counts are set, because the number of series boxes follows
            // numSeriesCount.
            RebuildSeriesValueInputs();
            CheckStandAvailability();
            UpdateProfileDetailOverlay();
        }
        /// <summary>
        /// Acts as a toggle: a call while the overlay is visible closes it instead. Otherwise the
        /// text is filled in before positioning, since the overlay height is measured from that
        /// text.
        /// </summary>
        private void ShowProfileInfo()
        {
            if (pnlProfileDetailOverlay == null || lblProfileDetailText == null) return;
            if (pnlProfileDetailOverlay.Visible)
            {
                CloseProfileInfo();
                return;
            }
            lblProfileDetailText.Text = GetProfileInfoTextForDisplay();
            // Stops any pending auto-close so a freshly opened overlay is not hidden by an earlier
            // timer tick.
            if (profileDetailCloseTimer != null) profileDetailCloseTimer.Stop();
            PositionProfileDetailOverlay();
            pnlProfileDetailOverlay.Visible = true;
            pnlProfileDetailOverlay.BringToFront();
            pnlProfileDetailOverlay.Focus();
            // Layout, Invalidate and Update force an immediate synchronous repaint, so the overlay
            // appears at once rather than on the next paint cycle.
            pnlProfileDetailOverlay.PerformLayout();
            pnlProfileDetailOverlay.Invalidate(true);
            pnlProfileDetailOverlay.Update();
            if (btnProfileInfoToggle != null)
            {
                W500Localization.SetLocalizedText(btnProfileInfoToggle, "MILELOR-02.81 Details anzeigen");
            }
        }

        /// <summary>
        /// Hides the overlay and sends it behind its siblings. The group control is repainted
        /// synchronously so the area the overlay covered is redrawn at once.
        /// </summary>
        private void CloseProfileInfo()
        {
            if (profileDetailCloseTimer != null) profileDetailCloseTimer.Stop();
            if (pnlProfileDetailOverlay != null)
            {
                pnlProfileDetailOverlay.Visible = false;
                pnlProfileDetailOverlay.SendToBack();
            }
            if (btnProfileInfoToggle != null)
            {
                W500Localization.SetLocalizedText(btnProfileInfoToggle, "MILELOR-02.81 Details anzeigen");
            }
            if (disciplineGroupControl != null)
            {
                disciplineGroupControl.Invalidate(true);
                disciplineGroupControl.Update();
            }
        }

        /// <summary>
        /// Called after a profile change. Text and position are only refreshed while the overlay is
        /// open; a hidden overlay is left alone.
        /// </summary>
        private void UpdateProfileDetailOverlay()
        {
            if (btnProfileInfoToggle != null)
            {
                W500Localization.SetLocalizedText(btnProfileInfoToggle, "MILELOR-02.81 Details anzeigen");
            }
            if (pnlProfileDetailOverlay == null || !pnlProfileDetailOverlay.Visible || lblProfileDetailText == null) return;
            lblProfileDetailText.Text = GetProfileInfoTextForDisplay();
            PositionProfileDetailOverlay();
            pnlProfileDetailOverlay.Invalidate(true);
            pnlProfileDetailOverlay.Update();
        }

        /// <summary>
        /// Returns the overlay text in this order of priority: the stored profile summary of the
        /// current record, the live selected profile, or a fixed hint for a user-defined
        /// discipline.
        /// </summary>
        private string GetProfileInfoTextForDisplay()
        {
            // Fuer Wettkampfdaten liegt bei bestehenden oder geladenen Datensaetzen ein Snapshot des
            // damals gueltigen Profils vor.
            if (!profileSnapshotRefreshRequested && current != null && !string.IsNullOrWhiteSpace(current.ProfileSummary))
            {
                return W500Localization.ProfileSummaryText(current.ProfileSummary);
            }

            // Reached when a refresh was requested, when there is no current record, or when its
            // summary is blank.
            DisciplineProfile p = GetSelectedProfile();
            if (p != null) return p.BuildInfoText();
            return W500Localization.T("Für eine eigene Disziplin werden Bezeichnung und Werte direkt in der Maske eingetragen.");
        }

        /// <summary>
        /// Places and sizes the overlay over the profile summary box, in the group control's client
        /// coordinates. It also shrinks the font until the text fits above the bottom info panel.
        /// </summary>
        private void PositionProfileDetailOverlay()
        {
            if (pnlProfileDetailOverlay == null || txtProfileSummary == null ||
                disciplineGroupControl == null || lblProfileDetailText == null) return;

            // Any exception while measuring or placing is swallowed, and the overlay keeps its
            // previous bounds.
            try
            {
                // A DPI of 0 or less falls back to 96, the base DPI, so the offset is never scaled
                // by zero.
                int dpi = this.DeviceDpiOrZero() <= 0 ? 96 : this.DeviceDpiOrZero();
                // Example: at 96 DPI the offset is 76 px, and at 144 DPI it is round(113.4) = 113
                // px. 40 px is the floor.
                int edgeOffset = Math.Max(40, (int)Math.Round(75.6d * dpi / 96d));
                // Converts the summary box's top-left corner into the group control's client
                // coordinates, so all bounds below are relative to that control.
                Point location = disciplineGroupControl.PointToClient(
                    txtProfileSummary.PointToScreen(Point.Empty));

                // Width is the smaller of two values: the group width minus 24 (at least 280) and
                // the summary width plus the offset (at least 360). Example: group 600, summary
                // 300 and offset 76 give min(576, 376) = 376.
                int width = Math.Min(
                    Math.Max(280, disciplineGroupControl.ClientSize.Width - 24),
                    Math.Max(360, txtProfileSummary.Width + edgeOffset));
                // Centres the extra width around the summary box but keeps a 12 px margin on both
                // sides. With the numbers above and the box at X 100, left = max(12, min(62, 212))
                // = 62.
                int left = Math.Max(
                    12,
                    Math.Min(
                        location.X - edgeOffset / 2,
                        disciplineGroupControl.ClientSize.Width - width - 12));
                int top = Math.Max(30, location.Y - 4);

                // Without a bottom info panel, the overlay may reach to 18 px above the group's
                // bottom edge. With one, it stops 10 px above that panel.
                int bottomLimit = disciplineGroupControl.ClientSize.Height - 18;
                if (disciplineBottomInfoPanel != null)
                {
                    Point infoLocation = disciplineGroupControl.PointToClient(
                        disciplineBottomInfoPanel.PointToScreen(Point.Empty));
                    bottomLimit = infoLocation.Y - 10;
                }
                // The height never drops below 110, even if that runs past the bottom limit.
                int availableHeight = Math.Max(110, bottomLimit - top);

                int textWidth = Math.Max(140, width - 28);
                Font detailFont = new Font("Segoe UI", 8.5f);
                // Measured wrapped text height plus a fixed 54 px.
                int neededHeight = TextRenderer.MeasureText(
                    lblProfileDetailText.Text ?? String.Empty,
                    detailFont,
                    new Size(textWidth, Int32.MaxValue),
                    TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 54;

                // Shrinks the font in 0.25 pt steps from 8.25 down to 7.0, at most six tries,
                // until the text fits. If it still does not fit, the 7.0 pt font is kept and the
                // panel is capped at availableHeight.
                for (float size = 8.25f; neededHeight > availableHeight && size >= 7.0f; size -= .25f)
                {
                    // Each replaced font is disposed before the next is created. Only the last one
                    // is handed to the label.
                    detailFont.Dispose();
                    detailFont = new Font("Segoe UI", size);
                    neededHeight = TextRenderer.MeasureText(
                        lblProfileDetailText.Text ?? String.Empty,
                        detailFont,
                        new Size(textWidth, Int32.MaxValue),
                        TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 54;
                }

                lblProfileDetailText.Font = detailFont;
                // Example: needed 300 with 240 available gives 240, and needed 90 gives the
                // minimum 110.
                int height = Math.Min(availableHeight, Math.Max(110, neededHeight));

                pnlProfileDetailOverlay.Bounds = new Rectangle(
                    left,
                    top,
                    width,
                    height);
                pnlProfileDetailOverlay.BringToFront();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the stand warning from the venue mode and the selected profile. Away venues and
        /// user-defined disciplines get fixed hints. Otherwise every distance the profile needs,
        /// per stage or its single distance, is matched against the allowed venue distances.
        /// </summary>
        private void CheckStandAvailability()
        {
            if (lblStandWarning == null || cmbDistance == null) return;

            // The comparison uses W500Localization.Canonical of the combo text rather than the
            // displayed text.
            if (W500Localization.Canonical(cmbVenueMode.Text) == "Auswärts")
            {
                lblStandWarning.Text = W500Localization.T("Auswärts: Entfernung passend zum Bogen- oder Armbrustprofil auswählen.");
                ApplyStandWarningContrast();
                return;
            }

            DisciplineProfile p = GetSelectedProfile();
            if (p == null)
            {
                lblStandWarning.Text = W500Localization.T("Vereinsheim: nur in den Parametern freigegebene Standardentfernungen werden angeboten.");
                ApplyStandWarningContrast();
                return;
            }

            var allowed = GetAllowedDistances();
            var required = new List<string>();
            if (p.Stages != null && p.Stages.Count > 0) required.AddRange(p.Stages.Select(x => x.Distance));
            else required.Add(p.Distance);

            // A match is a case-insensitive prefix test: a required "18 m" is satisfied by an
            // allowed "18 m Halle". A profile distance containing "/" makes every requirement
            // count as met.
            bool ok = required.All(r => allowed.Any(a => a.StartsWith(r, StringComparison.OrdinalIgnoreCase)) || p.Distance.Contains("/"));
            lblStandWarning.Text = ok
                ? W500Localization.T("Disziplin ist mit der aktuellen Standkonfiguration grundsätzlich abbildbar.")
                : W500Localization.T("Achtung: Disziplin verlangt eine im Vereinsheim nicht freigegebene Entfernung.");
            ApplyStandWarningContrast();
        }

        /// <summary>
        /// Uses a transparent background and the current theme's text colour, so the warning
        /// follows the active theme.
        /// </summary>
        private void ApplyStandWarningContrast()
        {
            if (lblStandWarning == null) return;
            lblStandWarning.BackColor = Color.Transparent;
            lblStandWarning.ForeColor = W400ThemeManager.Current.Text;
        }

        
        /// <summary>
        /// Splits "code – name" at the first en dash only, so "K1 – Recurve – Halle" gives code
        /// "K1" and name "Recurve – Halle". A plain hyphen does not split. Without an en dash, the
        /// code is empty and the whole trimmed text is the name. Null text counts as empty.
        /// </summary>
        private void ParseDisciplineText(string text, out string code, out string name)
        {
            string[] p = (text ?? "").Split(new[] { '–' }, 2);
            if (p.Length == 2) { code = p[0].Trim(); name = p[1].Trim(); }
            else { code = ""; name = (text ?? "").Trim(); }
        }

        
        /// <summary>
        /// Builds exactly count labels. Stages contribute "distance S&lt;n&gt;", with n running on
        /// across stages until count is reached, and any remaining slots get a localized "Serie
        /// &lt;n&gt;". Example: stages 70m×2 and 60m×2 with count 5 give "70m S1", "70m S2", "60m
        /// S3", "60m S4", "Serie 5".
        /// </summary>
        private List<string> BuildSeriesInputLabels(DisciplineProfile profile, int count)
        {
            List<string> labels = new List<string>();
            int index = 1;
            if (profile != null && profile.Stages != null && profile.Stages.Count > 0)
            {
                foreach (DisciplineStage st in profile.Stages)
                {
                    for (int i = 0; i < st.Series && labels.Count < count; i++)
                    {
                        labels.Add(st.Distance + " S" + index.ToString());
                        index++;
                    }
                }
            }
            while (labels.Count < count)
            {
                labels.Add(W500Localization.T("Serie ") + (labels.Count + 1).ToString());
            }
            return labels;
        }

        
        /// <summary>
        /// Removes the current boxes from editControls before clearing them, so the edit registry
        /// is not left holding controls that are gone from the panel.
        /// </summary>
        private void ClearSeriesValueInputControls()
        {
            foreach (TextBox oldInput in seriesValueInputs)
            {
                editControls.Remove(oldInput);
            }
            seriesValueInputs.Clear();
            pnlSeriesValues.Controls.Clear();
        }

        /// <summary>
        /// Recreates the grid of series boxes for numSeriesCount, or keeps the existing boxes when
        /// the count, the column count and the labels are unchanged. On a real rebuild, typed texts
        /// carry over by position. Shrinking the count drops the trailing values, and growing it
        /// adds empty boxes.
        /// </summary>
        private void RebuildSeriesValueInputs()
        {
            if (pnlSeriesValues == null || numSeriesCount == null) return;
            int count = (int)numSeriesCount.Value;
            // Zero series: every box is removed and the cached layout keys are reset, so the next
            // positive count always rebuilds.
            if (count <= 0)
            {
                ClearSeriesValueInputControls();
                pnlSeriesValues.AutoScroll = false;
                lastSeriesInputCount = 0;
                lastSeriesColumnCount = 0;
                lastSeriesLabelSignature = "";
                UpdateTotalDisplay();
                return;
            }

            DisciplineProfile profile = GetSelectedProfile();
            var labels = BuildSeriesInputLabels(profile, count);

            int availableWidth = Math.Max(180, pnlSeriesValues.ClientSize.Width - 12);
            int preferredItemWidth = 100;
            // Up to four series always share one row. More series use as many 100 px columns as
            // fit. Example: 6 series in a panel 432 px wide give 420 / 100 = 4 columns.
            int forcedColumns = count <= 4 ? count : 0;
            int columns = forcedColumns > 0
                ? forcedColumns
                : Math.Max(1, Math.Min(count, availableWidth / preferredItemWidth));
            // The joined labels act as a signature. A profile change that renames series forces a
            // rebuild even when the count and columns stay the same.
            string labelSignature = string.Join("|", labels.ToArray());

            // Serienwerte duerfen nur bei echter Strukturaenderung vernichtet werden.
            // Theme-Bootstrap, Layout und Fokuswechsel duerfen eingegebene Zahlen nicht loeschen.
            if (seriesValueInputs.Count == count &&
                pnlSeriesValues.Controls.Count > 0 &&
                lastSeriesInputCount == count &&
                lastSeriesColumnCount == columns &&
                String.Equals(lastSeriesLabelSignature, labelSignature, StringComparison.Ordinal))
            {
                // Fast path: only the enabled state, theme and total are refreshed.
                foreach (TextBox keptInput in seriesValueInputs) keptInput.Enabled = !readOnlyMode;
                W400ThemeManager.ApplyNow(pnlSeriesValues);
                UpdateTotalDisplay();
                return;
            }

            // Captured before the old boxes are cleared, so their texts can be restored below.
            List<string> oldValues = seriesValueInputs.Select(x => x.Text).ToList();
            W400ThemeManager.ThemeDefinition theme = W400ThemeManager.Current;

            // Drawing and layout are suspended while the controls are replaced. They are resumed
            // in finally even if building throws.
            W400ThemeManager.SuspendDrawing(pnlSeriesValues);
            pnlSeriesValues.SuspendLayout();
            try
            {
                foreach (TextBox oldInput in seriesValueInputs) editControls.Remove(oldInput);
                seriesValueInputs.Clear();
                pnlSeriesValues.Controls.Clear();
                pnlSeriesValues.BackColor = theme.Background;
                pnlSeriesValues.AccessibleDescription = "W_NO_UNIFORM_FRAME";

                // Example: 6 series in 4 columns need ceil(1.5) = 2 rows, so the grid is 100 px
                // tall.
                int rows = (int)Math.Ceiling(count / (double)columns);
                int rowHeight = 50;
                TableLayoutPanel grid = new TableLayoutPanel();
                grid.Name = "W0350SeriesGrid";
                grid.AccessibleDescription = "W_THEME_BACKGROUND";
                grid.Dock = DockStyle.Top;
                grid.Height = Math.Max(rowHeight, rows * rowHeight);
                grid.ColumnCount = columns;
                grid.RowCount = rows;
                grid.Margin = new Padding(0);
                grid.Padding = new Padding(0);
                grid.BackColor = theme.Background;
                // FixedSize keeps the grid at exactly rows × columns cells. The cell index used
                // below stays inside that, because rows is rounded up.
                grid.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
                for (int c = 0; c < columns; c++)
                    grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
                for (int r = 0; r < rows; r++)
                    grid.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));

                // Scrolling is enabled only when there is more than one row.
                pnlSeriesValues.AutoScroll = rows > 1;
                for (int i = 0; i < count; i++)
                {
                    TableLayoutPanel item = new TableLayoutPanel();
                    item.Name = "W0350SeriesItem" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    item.AccessibleDescription = "W_THEME_SURFACE";
                    item.Dock = DockStyle.Fill;
                    item.RowCount = 2;
                    item.ColumnCount = 1;
                    item.Margin = new Padding(1);
                    item.Padding = new Padding(1);
                    item.BackColor = theme.Surface;
                    item.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
                    item.RowStyles.Add(new RowStyle(SizeType.Absolute, 21));
                    item.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

                    Label label = new Label();
                    label.Name = "W0350SeriesLabel" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    label.Text = labels[i];
                    label.Dock = DockStyle.Fill;
                    label.TextAlign = ContentAlignment.MiddleCenter;
                    label.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
                    label.ForeColor = theme.Text;
                    label.BackColor = Color.Transparent;
                    label.AutoEllipsis = true;
                    label.Margin = new Padding(0);

                    TextBox input = new TextBox();
                    input.Name = "W0350SeriesInput" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    input.Dock = DockStyle.Fill;
                    input.TextAlign = HorizontalAlignment.Center;
                    input.Tag = i;
                    input.BackColor = theme.SurfaceAlt;
                    input.ForeColor = theme.Text;
                    input.BorderStyle = BorderStyle.FixedSingle;
                    input.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    input.Margin = new Padding(1, 0, 1, 1);
                    ApplyInputFocusStyle(input);
                    // Restores the text that the box at the same position held before the rebuild.
                    if (i < oldValues.Count) input.Text = oldValues[i];

                    // Typing updates the running total and marks the form dirty. This is skipped
                    // while isLoadingControls is set, so filling the boxes from code does not flag
                    // changes.
                    input.TextChanged += delegate
                    {
                        if (!isLoadingControls)
                        {
                            UpdateTotalDisplay();
                            if (dirtyTrackingEnabled) MarkDirty();
                        }
                    };
                    input.Enabled = !readOnlyMode;

                    item.Controls.Add(label, 0, 0);
                    item.Controls.Add(input, 0, 1);
                    // Fills rows left to right: series i goes to column i % columns and row i /
                    // columns. With 4 columns, index 4 starts row 1.
                    grid.Controls.Add(item, i % columns, i / columns);
                    seriesValueInputs.Add(input);
                    RegisterEdit(input);
                }
                pnlSeriesValues.Controls.Add(grid);
                // Cached so the next call can detect that nothing structural changed.
                lastSeriesInputCount = count;
                lastSeriesColumnCount = columns;
                lastSeriesLabelSignature = labelSignature;
                UpdateTotalDisplay();
            }
            finally
            {
                pnlSeriesValues.ResumeLayout(false);
                pnlSeriesValues.PerformLayout();
                // The second argument is true only once the initial display has been prepared and
                // is not being prepared right now.
                W400ThemeManager.ResumeDrawing(pnlSeriesValues, initialDisplayPrepared && !preparingInitialDisplay);
            }
        }

        
        /// <summary>
        /// Lenient running sum for display. Blank or unparsable boxes are skipped and only clear
        /// complete. Commas become dots and parsing uses the invariant culture, so "9,5" and "9.5"
        /// both give 9.5. Example: "9", "", "8,5" gives 17.5 with complete false. With no boxes,
        /// total is 0, complete is false and the method returns false; otherwise it returns true.
        /// </summary>
        private bool TryCalculateEnteredSeriesTotal(out decimal total, out bool complete)
        {
            total = 0m;
            complete = seriesValueInputs.Count > 0;
            foreach (TextBox input in seriesValueInputs)
            {
                string normalized = (input.Text ?? "").Trim().Replace(',', '.');
                if (normalized.Length == 0)
                {
                    complete = false;
                    continue;
                }

                decimal parsed;
                if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
                {
                    complete = false;
                    continue;
                }
                total += parsed;
            }
            return seriesValueInputs.Count > 0;
        }

        private void UpdateTotalDisplay()
        {
            if (txtCalculatedTotal == null) return;
            decimal total;
            bool complete;
            TryCalculateEnteredSeriesTotal(out total, out complete);
            // A complete sum is shown plainly, a positive partial sum gets a trailing " *", and
            // otherwise "–" is shown. Example: 17.5 incomplete shows "17.5 *" with the current
            // culture's decimal separator.
            txtCalculatedTotal.Text = complete
                ? total.ToString("0.##", CultureInfo.CurrentCulture)
                : (total > 0m ? total.ToString("0.##", CultureInfo.CurrentCulture) + " *" : "–");

            W500Localization.SetToolTip(fieldToolTip, txtCalculatedTotal, complete
                ? "Vollständig aus allen Serien berechnet."
                : "Zwischensumme; mindestens ein Serienwert fehlt oder ist noch ungültig.");

            // While correction is off, the corrected-total field mirrors the calculated total,
            // clamped to its range. Switching correction on therefore starts from the current sum.
            if (chkUseCorrectedTotal != null &&
                !chkUseCorrectedTotal.Checked &&
                numCorrectedTotal != null)
            {
                numCorrectedTotal.Value = Clamp(total, numCorrectedTotal.Minimum, numCorrectedTotal.Maximum);
            }
        }

        /// <summary>
        /// Enables the correction inputs only when correction is checked and the form is not
        /// read-only. If correction is checked while the corrected value is still 0, it is filled
        /// with the current, possibly partial, series total.
        /// </summary>
        private void UpdateTotalCorrectionUi()
        {
            bool active = chkUseCorrectedTotal != null && chkUseCorrectedTotal.Checked && !readOnlyMode;
            if (numCorrectedTotal != null) numCorrectedTotal.Enabled = active;
            if (txtTotalCorrectionReason != null) txtTotalCorrectionReason.Enabled = active;
            if (chkUseCorrectedTotal != null && chkUseCorrectedTotal.Checked &&
                numCorrectedTotal != null && numCorrectedTotal.Value == 0m)
            {
                decimal total;
                bool complete;
                TryCalculateEnteredSeriesTotal(out total, out complete);
                numCorrectedTotal.Value = Clamp(total, numCorrectedTotal.Minimum, numCorrectedTotal.Maximum);
            }
        }

        
        /// <summary>
        /// Strict counterpart of TryCalculateEnteredSeriesTotal. Every box must hold a number from
        /// 0 to shots per series × max per shot, otherwise the first problem is thrown as an
        /// exception with a user message. Boxes are built first if none exist. With a series count
        /// of 0, the result is an empty list.
        /// </summary>
        private List<decimal> ReadSeriesValuesFromInputs()
        {
            if (seriesValueInputs.Count == 0) RebuildSeriesValueInputs();
            List<decimal> values = new List<decimal>();
            // Example: 10 shots × 10.9 per shot allow up to 109 per series.
            decimal maxSeries = numShotsPerSeries.Value * numMaxPerShot.Value;
            for (int i = 0; i < seriesValueInputs.Count; i++)
            {
                string txt = (seriesValueInputs[i].Text ?? "").Trim().Replace(',', '.');
                // The message names the box by the same label it shows, rebuilt from the current
                // profile.
                if (txt.Length == 0) throw new Exception("Bitte den Ringwert für " + BuildSeriesInputLabels(GetSelectedProfile(), seriesValueInputs.Count)[i] + " eingeben.");
                decimal parsed;
                if (!decimal.TryParse(txt, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed)) throw new Exception("Ungültiger Ringwert in Serie " + (i + 1) + ": " + txt);
                if (parsed < 0 || parsed > maxSeries) throw new Exception("Serie " + (i + 1) + " muss zwischen 0 und " + maxSeries.ToString("0.##") + " Ringen liegen.");
                values.Add(parsed);
            }
            return values;
        }

        private void ClearSeriesValueInputs()
        {
            foreach (TextBox input in seriesValueInputs) input.Text = "";
        }

        /// <summary>
        /// Writes values into the boxes by position, rebuilding them first if their number differs
        /// from numSeriesCount. Extra values are ignored, missing ones leave a box empty, and a
        /// null sequence empties every box. Values are formatted as "0.##" in the current culture,
        /// so 9.50 shows as 9.5 or 9,5.
        /// </summary>
        private void SetSeriesValueInputs(IEnumerable<decimal> values)
        {
            List<decimal> list = values == null ? new List<decimal>() : values.ToList();
            if (seriesValueInputs.Count != (int)numSeriesCount.Value) RebuildSeriesValueInputs();
            for (int i = 0; i < seriesValueInputs.Count; i++)
            {
                seriesValueInputs[i].Text = i < list.Count ? list[i].ToString("0.##", CultureInfo.CurrentCulture) : "";
            }
        }

        /// <summary>
        /// Parses a series string split by semicolons, vertical bars or spaces, ignoring empty
        /// pieces. Commas are turned into dots first, so they never act as separators: "9,5;10 8"
        /// gives 9.5, 10 and 8. Any other unparsable piece throws. Null or blank text gives an
        /// empty list.
        /// </summary>
        private List<decimal> ParseSeriesValues(string text)
        {
            List<decimal> values = new List<decimal>();
            string[] parts = (text ?? "").Replace(',', '.').Split(new[] { ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                decimal value;
                if (!decimal.TryParse(part, NumberStyles.Number, CultureInfo.InvariantCulture, out value)) throw new Exception("Ungültiger Serienwert: " + part);
                values.Add(value);
            }
            return values;
        }

        /// <summary>
        /// Returns "Offene Wertung" for every input; neither argument is read.
        /// </summary>
        private string DetermineValueClass(MemberRecord member, DateTime competitionDate)
        {
            return "Offene Wertung";
        }

        /// <summary>
        /// Uses the participant's own value class, trimmed. A null participant or a blank class
        /// falls back to "Offene Wertung".
        /// </summary>
        private string GetEffectiveRankingClass(ParticipantResult participant)
        {
            if (participant == null) return "Offene Wertung";

            if (!String.IsNullOrWhiteSpace(participant.ValueClass))
                return participant.ValueClass.Trim();

            return "Offene Wertung";
        }

        
        
        /// <summary>
        /// Validates the entry fields and builds a new ParticipantResult in this order: a name,
        /// valid series values, at least one series, the total against the maximum, and a reason
        /// when correction is on. Any failure throws with a user message before the result is
        /// built. Identity, creation time and status carry over from the selected existing
        /// participant. BW0300Scoring.Validate runs last.
        /// </summary>
        private ParticipantResult ReadParticipantFields()
        {
            if (string.IsNullOrWhiteSpace(txtLastName.Text) && string.IsNullOrWhiteSpace(txtFirstName.Text)) throw new Exception("Bitte mindestens Vor- oder Nachname eingeben.");
            List<decimal> values = ReadSeriesValuesFromInputs();
            if (values.Count == 0) throw new Exception("Bitte mindestens einen Serienwert eingeben.");
            decimal calculatedTotal = values.Sum();
            bool useCorrection = chkUseCorrectedTotal != null && chkUseCorrectedTotal.Checked;
            decimal correctedValue = useCorrection ? numCorrectedTotal.Value : calculatedTotal;
            string correctionReason = useCorrection
                ? (txtTotalCorrectionReason.Text ?? "").Trim()
                : "";

            // Example: 6 series × 10 shots × 10 points give 600. A positive
            // OfficialMaximumResultSnapshot on the current record takes precedence.
            decimal stageMaximum = Math.Max(0, numSeriesCount.Value * numShotsPerSeries.Value * numMaxPerShot.Value);
            decimal officialMaximum = current != null && current.OfficialMaximumResultSnapshot > 0m
                ? current.OfficialMaximumResultSnapshot
                : stageMaximum;
            // Without correction, the calculated total is checked only when such a snapshot
            // exists. With correction, the corrected value must lie between 0 and officialMaximum,
            // whichever source that came from.
            if (!useCorrection && current != null && current.OfficialMaximumResultSnapshot > 0m && calculatedTotal > officialMaximum)
                throw new Exception("Das berechnete Gesamtergebnis überschreitet den offiziellen Maximalwert " + officialMaximum.ToString("0.##", CultureInfo.CurrentCulture) + ". Bitte Wertung prüfen oder eine begründete Gesamtkorrektur verwenden.");

            if (useCorrection)
            {
                if (correctedValue < 0m || correctedValue > officialMaximum)
                    throw new Exception("Die korrigierte Gesamtringzahl muss zwischen 0 und " + officialMaximum.ToString("0.##") + " liegen.");
                if (String.IsNullOrWhiteSpace(correctionReason))
                    throw new Exception("Bitte bei einer korrigierten Gesamtringzahl den Korrekturgrund angeben.");
            }

            // Looked up by selectedParticipantId. With no selection or no current record it is
            // null, and the result is treated as a new participant.
            ParticipantResult existing = string.IsNullOrWhiteSpace(selectedParticipantId) || current == null
                ? null
                : current.Participants.FirstOrDefault(x => x != null && x.Id == selectedParticipantId);

            DateTime stableCorrectionAudit = DateTime.MinValue;
            if (useCorrection)
            {
                // Keeps the original correction time when the same corrected value, calculated
                // total and reason are saved again, so re-saving does not move the stamp. Any
                // change stamps the current time. Without correction the stamp stays
                // DateTime.MinValue.
                stableCorrectionAudit = existing != null
                    && existing.HasTotalCorrection
                    && existing.CorrectedTotal == correctedValue
                    && existing.CalculatedTotalAtCorrection == calculatedTotal
                    && String.Equals((existing.TotalCorrectionReason ?? "").Trim(), correctionReason, StringComparison.Ordinal)
                    && existing.TotalCorrectedAt != DateTime.MinValue
                    ? existing.TotalCorrectedAt
                    : DateTime.Now;
            }

            // With no selected id, a new GUID in 32-digit hex form becomes the id. A blank value
            // class is stored as "Offene Wertung", and the correction fields are zero when
            // correction is off.
            ParticipantResult p = new ParticipantResult
            {
                Id = selectedParticipantId ?? Guid.NewGuid().ToString("N"),
                StartNumber = txtStartNumber.Text.Trim(),
                FirstName = txtFirstName.Text.Trim(),
                LastName = txtLastName.Text.Trim(),
                Club = cmbParticipantClub.Text.Trim(),
                BirthDate = participantBirthDate,
                Gender = participantGender,
                ValueClass = String.IsNullOrWhiteSpace(participantValueClass)
                    ? "Offene Wertung"
                    : participantValueClass,
                Execution = participantExecution,
                Sight = participantSight,
                Team = participantTeam,
                SeriesValues = values,
                BowDetails = BW0300CopyDetails(participantBowDetails),
                HasTotalCorrection = useCorrection,
                CorrectedTotal = useCorrection ? correctedValue : 0m,
                CalculatedTotalAtCorrection = useCorrection ? calculatedTotal : 0m,
                TotalCorrectionReason = correctionReason,
                TotalCorrectedAt = stableCorrectionAudit,
                TieDistanceMm = numTieDistance.Value,
                TieDistanceEntered = chkTieDistanceEntered.Checked,
                ManualPriority = (int)numManualPriority.Value,
                Note = txtParticipantNote.Text.Trim()
            };

            // The club is resolved by name. Without a match the organisation id is empty and the
            // federation comes from the current record, or is empty without one.
            OrganizationRecord org = W3DataTools.FindByName(data, p.Club);
            p.OrganizationIdSnapshot = org == null ? "" : org.Id;
            p.OrganizationNameSnapshot = p.Club;
            p.FederationSnapshot = org == null ? (current == null ? "" : current.Federation) : org.Federation;
            // A member is matched on trimmed first and last name, ignoring case, and the first
            // match wins. Among that member's memberships in the same organisation, by id or by
            // name, a primary one is preferred, since true sorts before false in descending order.
            MemberRecord member = data.Members.FirstOrDefault(x => x != null &&
                String.Equals((x.FirstName ?? "").Trim(), p.FirstName, StringComparison.OrdinalIgnoreCase) &&
                String.Equals((x.LastName ?? "").Trim(), p.LastName, StringComparison.OrdinalIgnoreCase));
            if (member != null)
            {
                p.MemberId = member.Id;
                MembershipRecord ms = data.Memberships.Where(x => x != null && x.MemberId == member.Id &&
                    (x.OrganizationId == p.OrganizationIdSnapshot ||
                     String.Equals(x.OrganizationName, p.OrganizationNameSnapshot, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(x => x.IsPrimary).FirstOrDefault();
                if (ms != null) p.MemberNumberSnapshot = ms.MemberNumber;
            }

            if (existing != null)
            {
                p.CreatedAt = existing.CreatedAt == DateTime.MinValue ? DateTime.Now : existing.CreatedAt;
                // Revision counts up from at least 1: an existing 0 or 1 becomes 2, and 5 becomes
                // 6. A member id or number not found above is taken from the existing entry.
                p.Revision = Math.Max(1, existing.Revision) + 1;
                p.SourceSystem = existing.SourceSystem;
                p.RecordStatus = existing.RecordStatus;
                p.IsDemo = existing.IsDemo;
                p.DemoGroupId = existing.DemoGroupId;
                if (String.IsNullOrWhiteSpace(p.MemberId)) p.MemberId = existing.MemberId;
                if (String.IsNullOrWhiteSpace(p.MemberNumberSnapshot)) p.MemberNumberSnapshot = existing.MemberNumberSnapshot;
            }
            p.ModifiedAt = DateTime.Now;
            // Runs on the finished object, snapshots included. Any exception it throws reaches the
            // caller, and no result is returned.
            BW0300Scoring.Validate(current, p);
            return p;
        }

    }
}
