/*
 * Builds several modal dialogs and tracks unsaved participant input for the main form. The e-mail
 * and output settings dialog loads stored settings, edits them through controls, and writes them
 * back only on Save. The help center looks up four external documents for the current document
 * language and shows each one as a card. Each card's buttons are enabled only when a file path was
 * found. Participant input counts as a draft when a pipe-joined fingerprint of the entry controls
 * and hidden participant fields differs from the snapshot taken after loading or marking clean.
 * Navigation helpers either scroll to a section or, in dashboard route host mode, record the
 * requested section and close the open modal forms.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Stored settings are changed only when Save runs apply. Back, or closing the window,
        /// discards every edit because nothing is copied out of the controls.
        /// </summary>
        private void ShowW2007CommunicationSettings()
        {
            W2007CommunicationSettings settings = W2007CommunicationStorage.Load(dataDirectory);
            using (Form form = new Form())
            {
                form.Text = "9.7 " + W2007Text.T("E-Mail- und Ausgabeeinstellungen");
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1000, 390);
                form.MinimumSize = new Size(860, 350);

                // There are four columns: label, control, label, control. FixedSize grow style
                // keeps the grid at exactly five rows: three data rows, one row that takes the
                // remaining height for the info text, and one button row.
                TableLayoutPanel panel = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    AutoScroll = true,
                    Padding = new Padding(16),
                    ColumnCount = 4,
                    RowCount = 5,
                    GrowStyle = TableLayoutPanelGrowStyle.FixedSize
                };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                for (int i = 0; i < 3; i++) panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));

                CheckBox enabled = new CheckBox { Checked = settings.Enabled, Dock = DockStyle.Fill, Text = "Bereich 8.0 aktiv" };
                ComboBox defaultMode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                defaultMode.Items.AddRange(new object[] { "E-Mail-Programm", "PDF" });
                // If the stored mode is neither of the two items, the list stays without a
                // selection, and Convert.ToString of the null SelectedItem then stores an empty
                // string on save.
                defaultMode.SelectedItem = settings.DefaultOutputMode;
                TextBox internalRecipients = new TextBox { Dock = DockStyle.Fill, Text = settings.InternalRecipients };
                // The stored value is clamped into 0..3650 first, because NumericUpDown rejects a
                // Value outside Minimum..Maximum. For example, a stored 5000 shows as 3650 and a
                // stored -2 shows as 0.
                NumericUpDown retention = new NumericUpDown { Dock = DockStyle.Left, Width = 140, Minimum = 0, Maximum = 3650, Value = Math.Min(3650, Math.Max(0, settings.RetentionDays)) };
                Label info = new Label
                {
                    Dock = DockStyle.Fill,
                    AutoSize = false,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    Text = "BW baut keine Internetverbindung auf und versendet nichts automatisch. E-Mail-Ausgaben werden als Entwurf an Ihr Standard-Mailprogramm übergeben; dort prüfen und senden Sie selbst."
                };

                AddW2007PairRow(panel, 0, "Funktionsschalter", enabled, "Standard-Ausgabe", defaultMode);
                AddW2007WideRow(panel, 1, "Interne Empfänger", internalRecipients);
                // The second pair has no setting, so an empty label fills its cell and keeps the
                // three data rows built the same way.
                AddW2007PairRow(panel, 2, "Aufbewahrung in Tagen (0 = unbegrenzt)", retention, "", new Label { Text = "" });
                panel.Controls.Add(info, 0, 3); panel.SetColumnSpan(info, 4);

                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                // Save is created without a handler; its Click is attached below, once apply
                // exists to capture the controls.
                Button ok = MakeButton(W2007Text.T("Speichern"), null, true);
                Button back = MakeButton("← " + W2007Text.T("Zurück"), delegate(object s, EventArgs e) { form.Close(); }, false);
                // Copies the control values into the loaded settings object. Recipients are
                // trimmed, and the decimal retention value is cast to int.
                Action apply = delegate {
                    settings.Enabled = enabled.Checked;
                    settings.DefaultOutputMode = Convert.ToString(defaultMode.SelectedItem);
                    settings.InternalRecipients = internalRecipients.Text.Trim();
                    settings.RetentionDays = (int)retention.Value;
                };
                // An exception from apply or Save shows an error box and leaves the dialog open
                // with the input intact. The form closes only after a successful save.
                ok.Click += delegate(object s, EventArgs e) { try { apply(); W2007CommunicationStorage.Save(dataDirectory, settings); W500Localization.ShowMessage("Einstellungen wurden gespeichert."); form.Close(); } catch (Exception ex) { W500Localization.ShowMessage(ex.Message, "Einstellungen", MessageBoxButtons.OK, MessageBoxIcon.Error); } };
                // The flow runs right to left, so Back, added first, sits at the far right and
                // Save sits to its left.
                buttons.Controls.Add(back); buttons.Controls.Add(ok);
                panel.Controls.Add(buttons, 0, 4); panel.SetColumnSpan(buttons, 4);
                form.Controls.Add(panel);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Document paths and page counts are resolved once when the dialog opens, so files
        /// installed while it is open do not appear until it is reopened.
        /// </summary>
        private void ShowHelpCenter()
        {
            using (Form form = new Form())
            {
                // The normalized language is also captured by the folder button's handler, so
                // folder and cards use the same language.
                string selectedLanguage = NormalizeDocumentLanguage(W500Localization.CurrentDocumentSuffix);
                int shortPages;
                int standardPages;
                int completePages;
                int flyerPages;
                // A document that is not found yields an empty path and 0 pages. That disables its
                // Open button and switches its description to the missing-document text.
                string shortPath = ExternalDocumentPath(selectedLanguage, "KURZ", out shortPages);
                string standardPath = ExternalDocumentPath(selectedLanguage, "STANDARD", out standardPages);
                string completePath = ExternalDocumentPath(selectedLanguage, "KOMPLETT", out completePages);
                string flyerPath = ExternalDocumentPath(selectedLanguage, "FLYER", out flyerPages);
                // This one flag drives both the revision part of the status line and whether the
                // document folder button is enabled.
                bool hasDocuments = W6328DocumentUpdater.HasInstalledDocumentSet;

                form.Text = W6400Text.T("HelpCenterForm");
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MinimizeBox = false;
                form.MaximizeBox = true;
                form.ClientSize = new Size(1080, 780);
                form.MinimumSize = new Size(920, 650);
                form.AutoScaleMode = AutoScaleMode.Dpi;

                TableLayoutPanel root = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 6,
                    Padding = new Padding(20),
                    AutoScroll = false
                };
                // The rows are an 82 px header, three manual cards at 23 % each, the flyer card at
                // 31 % (its right cell stacks two share buttons), and a 62 px button row.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 23));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 23));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 23));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 31));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));

                // The status line reads: title, then internal version, language, and either the
                // document revision or the no-documents text when no document set is installed.
                string documentStatus = W6400Text.T("HelpCenterTitle") + "\n" +
                    W6400Text.T("LabelInternalVersion") + ": BW-A02000  ·  " +
                    W6400Text.T("HelpDocumentLanguage") + ": " + W500Localization.CurrentLanguageName + "  ·  " +
                    (hasDocuments ? W6400Text.T("DocumentRevision") + ": " + W6328DocumentUpdater.DocumentRevisionText : W6400Text.T("HelpNoDocuments"));
                // The text is assembled from already translated parts, and the NO_LOCALIZE tag is
                // set on it, as on other such controls here, before W500Localization.Apply runs on
                // the whole form.
                Label title = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = documentStatus,
                    Font = new Font("Segoe UI", 14.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(11, 78, 162),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Tag = "NO_LOCALIZE"
                };
                SetW6400Help(title, "HelpCenterStatus");
                root.Controls.Add(title, 0, 0);

                // Only the flyer card passes allowShare as true, so only it gets WhatsApp and
                // e-mail buttons instead of the static label.
                root.Controls.Add(MakeDocumentCard("BW-11-02-00 Kurzhandbuch", DocumentDescription(shortPages, W6400Text.T("HelpShortManual")), shortPath, "BW-11-02-80 Öffnen", false), 0, 1);
                root.Controls.Add(MakeDocumentCard("BW-11-01-20 Standardhandbuch", DocumentDescription(standardPages, W6400Text.T("HelpStandardManual")), standardPath, "BW-11-01-80 Öffnen", false), 0, 2);
                root.Controls.Add(MakeDocumentCard("BW-11-03-00 Kompletthandbuch", DocumentDescription(completePages, W6400Text.T("HelpCompleteManual")), completePath, "BW-11-03-80 Öffnen", false), 0, 3);
                root.Controls.Add(MakeDocumentCard("BW-11-04-00 Aktueller BW-Flyer", DocumentDescription(flyerPages, W6400Text.T("HelpFlyer")), flyerPath, "BW-11-04-80 Öffnen", true), 0, 4);

                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
                Button folderButton = MakeHelpActionButton("BW-11-05-00 Dokumentordner öffnen");
                folderButton.Click += delegate(object sender, EventArgs e) { OpenExternalDocumentFolder(selectedLanguage); };
                folderButton.Enabled = hasDocuments;
                Button fieldHelpButton = MakeHelpActionButton("BW-11-06-00 Feldkennungen und Feldhilfe");
                fieldHelpButton.Click += delegate(object sender, EventArgs e) { ShowFieldHelpOverview(); };
                Button historyButton = MakeHelpActionButton("BW-11-07-00 Programm-Historie");
                historyButton.Click += delegate(object sender, EventArgs e) { ShowProgramHistory(); };
                Button glossaryButton = MakeHelpActionButton(W6400Text.T("OpenGlossary"));
                glossaryButton.Tag = "NO_LOCALIZE";
                glossaryButton.Click += delegate(object sender, EventArgs e) { ShowW6400Glossary(); };
                Button closeButton = MakeHelpActionButton("← Zurück");
                closeButton.Click += delegate(object sender, EventArgs e) { form.Close(); };
                // These widths override the 220 px default from MakeHelpActionButton so the five
                // buttons fit side by side before wrapping.
                folderButton.Width = 190;
                fieldHelpButton.Width = 200;
                historyButton.Width = 175;
                glossaryButton.Width = 205;
                closeButton.Width = 130;
                SetW6400Help(folderButton, "TipDocumentFolder");
                SetW6400Help(fieldHelpButton, "TipFieldHelp");
                SetW6400Help(historyButton, "TipProgramHistory");
                SetW6400Help(glossaryButton, "TipGlossary");
                buttons.Controls.Add(folderButton);
                buttons.Controls.Add(fieldHelpButton);
                buttons.Controls.Add(historyButton);
                buttons.Controls.Add(glossaryButton);
                buttons.Controls.Add(closeButton);
                root.Controls.Add(buttons, 0, 5);
                // The flow panel wraps its contents; the 62 px passed here matches the absolute
                // height of the button row.
                W5209ResponsiveLayout.BindWrappedFlowHeight(buttons, 62);

                form.Controls.Add(root);
                // Localization runs first, then the theme, and only then is the dialog shown, so
                // the user never sees untranslated or unthemed controls.
                W500Localization.Apply(form);
                W400ThemeManager.ApplyNow(form);
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Wraps the updater lookup. On failure it forces pages to 0 and returns an empty string,
        /// whatever the lookup left in its out values, so callers can test for a missing document
        /// with either value.
        /// </summary>
        private static string ExternalDocumentPath(string languageCode, string role, out int pages)
        {
            string path;
            if (W6328DocumentUpdater.TryGetDocumentPath(languageCode, role, out path, out pages))
            {
                return path;
            }

            pages = 0;
            return String.Empty;
        }

        /// <summary>
        /// A page count of 0 or less means the document is missing. Otherwise the count leads the
        /// text: 12 pages gives "12 " + the translated word for pages + " - " + the description.
        /// </summary>
        private static string DocumentDescription(int pages, string installedDescription)
        {
            if (pages <= 0)
            {
                return W6400Text.T("HelpDocumentMissing");
            }

            return pages + " " + W6400Text.T("Pages") + " - " + installedDescription;
        }

        /// <summary>
        /// Lays out a 2×2 card: heading top left, description bottom left, Open button top right,
        /// and share buttons or a static label bottom right. filePath is captured by every button
        /// handler, and an empty path disables all of them.
        /// </summary>
        private Control MakeDocumentCard(string titleText, string description, string filePath, string openText, bool allowShare)
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                CellBorderStyle = TableLayoutPanelCellBorderStyle.Single,
                Padding = new Padding(8),
                Margin = new Padding(0, 5, 0, 5)
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // The heading goes through ProgramText; the description is already translated by the
            // caller and so carries the NO_LOCALIZE tag.
            Label heading = new Label
            {
                Dock = DockStyle.Fill,
                Text = W500Localization.ProgramText(titleText),
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(16, 109, 89),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 8, 0)
            };
            Label text = new Label
            {
                Dock = DockStyle.Fill,
                Text = description,
                Font = new Font("Segoe UI", 9.3f),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8),
                Tag = "NO_LOCALIZE"
            };
            Button open = MakeHelpActionButton(openText);
            open.Dock = DockStyle.Fill;
            open.Click += delegate(object sender, EventArgs e) { OpenExternalDocument(filePath); };
            // The button stays disabled for a blank path, so its handler is never reached from the
            // UI without a file.
            open.Enabled = !String.IsNullOrWhiteSpace(filePath);
            open.AccessibleDescription = description;
            // fieldToolTip is the form's shared tooltip; the description serves both as tooltip
            // and as accessible text for screen readers.
            fieldToolTip.SetToolTip(open, description);
            panel.Controls.Add(heading, 0, 0);
            panel.Controls.Add(text, 0, 1);
            panel.Controls.Add(open, 1, 0);

            if (allowShare)
            {
                // A one-column, two-row grid stacks WhatsApp above e-mail inside the single
                // bottom-right cell.
                TableLayoutPanel shareLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
                Button whatsApp = MakeHelpActionButton("BW-11-04-81 WhatsApp");
                whatsApp.Dock = DockStyle.Fill;
                whatsApp.Click += delegate(object sender, EventArgs e) { ShareExternalFlyerViaWhatsApp(filePath); };
                Button email = MakeHelpActionButton("BW-11-04-82 E-Mail");
                email.Dock = DockStyle.Fill;
                email.Click += delegate(object sender, EventArgs e) { ShareExternalFlyerViaEmail(filePath); };
                // Both share buttons follow the same rule as Open: they are enabled only when a
                // flyer file was found.
                whatsApp.Enabled = !String.IsNullOrWhiteSpace(filePath);
                email.Enabled = !String.IsNullOrWhiteSpace(filePath);
                SetW6400Help(whatsApp, "TipManualShare");
                SetW6400Help(email, "TipManualShare");
                shareLayout.Controls.Add(whatsApp, 0, 0);
                shareLayout.Controls.Add(email, 0, 1);
                panel.Controls.Add(shareLayout, 1, 1);
            }
            else
            {
                // Cards without sharing show a static italic hint, carrying the same description
                // tooltip, in the bottom-right cell.
                Label ready = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = W500Localization.ProgramText("PDF im Dokumentordner"),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 9.0f, FontStyle.Italic)
                };
                ready.AccessibleDescription = description;
                fieldToolTip.SetToolTip(ready, description);
                panel.Controls.Add(ready, 1, 1);
            }
            return panel;
        }

        /// <summary>
        /// Default help-area button: 220×42 px with AutoSize off, so long labels are cut with an
        /// ellipsis instead of widening the button. Callers change Width or Dock afterwards.
        /// </summary>
        private Button MakeHelpActionButton(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = false,
                Width = 220,
                Height = 42,
                MinimumSize = new Size(0, 38),
                Padding = new Padding(6, 3, 6, 3),
                Margin = new Padding(4),
                AutoEllipsis = true,
                UseCompatibleTextRendering = true,
                UseVisualStyleBackColor = true
            };
        }

        /// <summary>
        /// Joins the trimmed text of every participant entry control and the hidden participant
        /// fields into one string, with '|' between fields. It returns an empty string only while
        /// the entry controls do not exist yet. For example, start number " 7 " becomes "7|" at the
        /// front of the string.
        /// </summary>
        private string W1805ParticipantFingerprint()
        {
            if (txtStartNumber == null) return String.Empty;
            StringBuilder sb = new StringBuilder();
            sb.Append((txtStartNumber.Text ?? "").Trim()).Append('|');
            sb.Append((txtFirstName.Text ?? "").Trim()).Append('|');
            sb.Append((txtLastName.Text ?? "").Trim()).Append('|');
            sb.Append((cmbParticipantClub.Text ?? "").Trim()).Append('|');
            // Series values are separated by ';', so the string changes when the number of inputs
            // changes as well as when a value changes. For example, "9" and "10" give "9;10;".
            foreach (TextBox box in seriesValueInputs)
            {
                sb.Append((box.Text ?? "").Trim()).Append(';');
            }
            sb.Append('|').Append(chkUseCorrectedTotal != null && chkUseCorrectedTotal.Checked);
            // Decimals are formatted with the invariant culture so the same value always produces
            // the same text.
            sb.Append('|').Append(numCorrectedTotal == null ? "" : numCorrectedTotal.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append('|').Append(txtTotalCorrectionReason == null ? "" : (txtTotalCorrectionReason.Text ?? "").Trim());
            sb.Append('|').Append(chkTieDistanceEntered != null && chkTieDistanceEntered.Checked);
            sb.Append('|').Append(numTieDistance == null ? "" : numTieDistance.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append('|').Append(numManualPriority == null ? "" : numManualPriority.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append('|').Append(txtParticipantNote == null ? "" : (txtParticipantNote.Text ?? "").Trim());
            // These fields have no visible control here but are part of the participant, so
            // changing them also counts as unsaved input.
            sb.Append('|').Append(participantBirthDate ?? "");
            sb.Append('|').Append(participantGender ?? "");
            sb.Append('|').Append(participantValueClass ?? "");
            sb.Append('|').Append(participantExecution ?? "");
            sb.Append('|').Append(participantSight ?? "");
            sb.Append('|').Append(participantTeam ?? "");
            // Including the selected id means that switching to another participant without
            // loading it also reads as a draft.
            sb.Append('|').Append(selectedParticipantId ?? "");
            sb.Append('|').Append(BW0300DetailsFingerprint());
            return sb.ToString();
        }

        /// <summary>
        /// Takes the current control state as the baseline; later edits are measured against this
        /// snapshot.
        /// </summary>
        private void W1805MarkParticipantDraftClean()
        {
            w1805ParticipantSnapshot = W1805ParticipantFingerprint();
        }

        /// <summary>
        /// A null snapshot is compared as an empty string. Once the controls exist, the fingerprint
        /// always contains separators, so it is never empty, and any state before the first
        /// snapshot counts as a draft.
        /// </summary>
        private bool W1805HasParticipantDraft()
        {
            return txtStartNumber != null && !String.Equals(w1805ParticipantSnapshot ?? String.Empty, W1805ParticipantFingerprint(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true when the caller may go on with nextAction. No prompt appears in read-only
        /// mode, while controls are being loaded, or when nothing is unsaved. Cancel is the default
        /// button.
        /// </summary>
        private bool W1805ConfirmParticipantDraft(string nextAction)
        {
            if (readOnlyMode || isLoadingControls || !W1805HasParticipantDraft()) return true;
            DialogResult result = W500Localization.ShowMessage(
                "In BW-03 stehen noch nicht übernommene Angaben.\n\n" +
                "Ja: Angaben jetzt speichern\n" +
                "Nein: Angaben verwerfen\n" +
                "Abbrechen: " + nextAction + " nicht ausführen",
                "BW-03 Eingaben noch nicht übernommen",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Exclamation,
                MessageBoxDefaultButton.Button3);
            if (result == DialogResult.Cancel) return false;
            // No restores the stored participant, or empty fields, and lets the action proceed.
            if (result == DialogResult.No) { W1805ReloadParticipantDraft(); return true; }
            // Yes adds a new participant when none is selected and updates the selected one
            // otherwise. The action proceeds only if no draft remains afterwards, so a save that
            // leaves the fields differing from the snapshot blocks it.
            if (String.IsNullOrWhiteSpace(selectedParticipantId)) AddParticipant(); else UpdateParticipant();
            return !W1805HasParticipantDraft();
        }

        /// <summary>
        /// Looks up the stored participant with the selected id. If there is no event, no list, or
        /// no match, the fields are cleared instead. Either way, the resulting state becomes the
        /// new clean snapshot.
        /// </summary>
        private void W1805ReloadParticipantDraft()
        {
            ParticipantResult saved = current == null || current.Participants == null ? null :
                current.Participants.FirstOrDefault(x => x != null && x.Id == selectedParticipantId);
            if (saved == null) ClearParticipantFields(); else W1805LoadParticipantToFields(saved);
            W1805MarkParticipantDraftClean();
        }

        /// <summary>
        /// Sets isLoadingControls while filling the controls, which makes
        /// W1805ConfirmParticipantDraft skip its prompt during loading. The previous flag value is
        /// restored in finally, so a nested load does not clear an outer one.
        /// </summary>
        private void W1805LoadParticipantToFields(ParticipantResult p)
        {
            if (p == null) return;
            bool oldLoading = isLoadingControls;
            isLoadingControls = true;
            try
            {
                selectedParticipantId = p.Id;
                txtStartNumber.Text = p.StartNumber;
                txtFirstName.Text = p.FirstName;
                txtLastName.Text = p.LastName;
                cmbParticipantClub.Text = p.Club;
                SetSeriesValueInputs(p.SeriesValues);
                chkUseCorrectedTotal.Checked = p.HasTotalCorrection;
                // Shows the corrected total when a correction is flagged and the calculated total
                // otherwise, clamped into the control's range. For example, a calculated 812 with
                // a maximum of 600 would show 600.
                numCorrectedTotal.Value = Clamp(p.HasTotalCorrection ? p.CorrectedTotal : p.CalculatedTotal, numCorrectedTotal.Minimum, numCorrectedTotal.Maximum);
                txtTotalCorrectionReason.Text = p.TotalCorrectionReason ?? "";
                UpdateTotalCorrectionUi();
                UpdateTotalDisplay();
                numTieDistance.Value = Clamp(p.TieDistanceMm, numTieDistance.Minimum, numTieDistance.Maximum);
                chkTieDistanceEntered.Checked = p.TieDistanceEntered;
                numManualPriority.Value = Clamp((decimal)p.ManualPriority, numManualPriority.Minimum, numManualPriority.Maximum);
                txtParticipantNote.Text = p.Note ?? "";
                participantBirthDate = p.BirthDate ?? "";
                participantGender = p.Gender ?? "";
                // A blank value class is shown as "Offene Wertung", so the fingerprint taken below
                // already contains that default.
                participantValueClass = String.IsNullOrWhiteSpace(p.ValueClass) ? "Offene Wertung" : p.ValueClass;
                participantExecution = p.Execution ?? "";
                participantSight = p.Sight ?? "";
                participantTeam = p.Team ?? "";
                participantBowDetails = BW0300CopyDetails(p.BowDetails);
            }
            finally { isLoadingControls = oldLoading; }
            // The snapshot is taken after the loading flag is restored and reflects exactly what
            // was just loaded.
            W1805MarkParticipantDraftClean();
        }

        private void W1805GoTo(Control control, string status)
        {
            // Does nothing when the target control or the main layout has not been built.
            if (control == null || mainLayout == null) return;
            // The dashboard's invisible route host shows no section: its dialogs close, and the
            // dashboard then shows the main workspace at this section (PrepareDashboardWorkspace).
            if (dashboardRouteHostMode && !Modal)
            {
                // The section and its status are stored as a pair for the dashboard. The open
                // modal forms are collected with ToList before closing them, because closing a
                // form changes Application.OpenForms while it is being enumerated.
                dashboardRequestedSection = Tuple.Create(control, status);
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(x => x != this && x.Modal).ToList()) open.Close();
                return;
            }
            // Outside route host mode, the target is scrolled into view, focused, and named in the
            // status bar.
            mainLayout.ScrollControlIntoView(control);
            control.Focus();
            UpdateStatus(status);
        }

        private void ShowW1805EntrySection()
        {
            // Each of these three wrappers sends W1805GoTo one group control together with its
            // status text.
            W1805GoTo(entryGroupControl, "3.1 Ergebniserfassung - BW-03");
        }

        private void ShowW1805ControlSection()
        {
            W1805GoTo(participantGroupControl, "3.2 Teilnehmer und Ergebnisse kontrollieren - BW-04");
        }

        private void ShowW1805RankingSection()
        {
            W1805GoTo(rankingGroupControl, "3.3 Vorläufige Rangliste - BW-05");
        }

        // Drei thematische Funktionsgruppen; Inhalte bleiben unverändert.
        private Button W1805HubButton(string text, EventHandler click, bool primary)
        {
            // Hub buttons fill their cell with at least 250×62 px and a bold font so that every
            // entry in a hub looks alike.
            Button button = MakeButton(text, click, primary);
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(8);
            button.MinimumSize = new Size(250, 62);
            button.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            return button;
        }

        private void ShowW1805NominationsHub()
        {
            // Each entry pairs a label with the handler that ShowW1805Hub attaches to its button.
            ShowW1805Hub("2.0 Mitglieder, Starts und Meldungen", new[] {
                Tuple.Create<string, EventHandler>("2.1 Mitglieder und gemeldete Starts", delegate { ShowMembersAndStarts(); }),
                Tuple.Create<string, EventHandler>("2.2 Digitaler BW-zu-BW-Starterlistenaustausch", delegate { ShowW1800StarterExchange(); }),
                Tuple.Create<string, EventHandler>("2.3 Excel-Meldevorlage erstellen", delegate { CreateExcelRegistrationTemplate(); }),
                Tuple.Create<string, EventHandler>("2.4 Excel-Meldung importieren", delegate { ImportExcelRegistration(); })
            });
        }

        private void ShowW1805AnalysisHub()
        {
            // The first three entries reuse the section navigation above; the case-book entry
            // takes its label from BW0300KrhText.
            ShowW1805Hub("3.0 Ergebnisse und Auswertungen", new[] {
                Tuple.Create<string, EventHandler>("3.1 Ergebniserfassung - BW-03", delegate { ShowW1805EntrySection(); }),
                Tuple.Create<string, EventHandler>("3.2 Teilnehmer und Ergebnisse kontrollieren - BW-04", delegate { ShowW1805ControlSection(); }),
                Tuple.Create<string, EventHandler>("3.3 Vorläufige Rangliste - BW-05", delegate { ShowW1805RankingSection(); }),
                Tuple.Create<string, EventHandler>("3.4 Leistungszentrum und Mitgliedervergleich", delegate { ShowW1800PerformanceCenter(); }),
                Tuple.Create<string, EventHandler>(BW0300KrhText.T("menu"), delegate { ShowBW0300KrhCasebook(); }),
                Tuple.Create<string, EventHandler>("Leistungsentwicklung", delegate { ShowW1101PersonalDevelopment(); }),
                Tuple.Create<string, EventHandler>("Wettkämpfe außerhalb", delegate { ShowW1101ExternalCompetitions(); })
            });
        }

        private void ShowW1805OutputHub()
        {
            // The output hub offers two entries: printing or PDF output of the ranking, and CSV
            // export.
            ShowW1805Hub("7.0 Druck, PDF und CSV", new[] {
                Tuple.Create<string, EventHandler>("7.1 Rangliste drucken oder als PDF ausgeben", delegate { PrintRanking(); }),
                Tuple.Create<string, EventHandler>("7.2 Daten als CSV exportieren", delegate { ExportCsv(); })
            });
        }
    }
}
