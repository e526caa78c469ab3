/*
 * Stores certificate logo choices, draws a certificate page onto a Graphics surface, and runs full
 * backup and restore of the application data. The logo picker imports a chosen image through
 * W1810LogoTransparency and writes the returned path into a text box, and
 * PersistCertificateLogoSelection copies a text box path into the left or right logo setting.
 * DrawCertificatePage places the border, logos, header and body at fixed offsets from the page
 * bounds, using FormatCertificatePlacement for the place line and DrawImageFit for the logos.
 * RestoreData takes an exclusive maintenance lock, writes an emergency snapshot of the stored
 * data, saves the restored data, and only after all of that succeeds replaces the form's in-memory
 * state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Writes the trimmed text of imagePath into the left or right certificate logo setting and
        /// saves, but only when the value differs from the stored one. Empty text is accepted and
        /// clears the logo; a non-empty path that does not exist on disk returns early and leaves
        /// the stored value untouched. Nothing is written in read-only mode.
        /// </summary>
        private void PersistCertificateLogoSelection(TextBox imagePath, bool leftLogo)
        {
            if (imagePath == null || readOnlyMode)
            {
                return;
            }

            string selectedPath = imagePath.Text.Trim();
            if (selectedPath.Length > 0 && !File.Exists(selectedPath))
            {
                return;
            }

            // Settings can be null here, so defaults are created first to give the assignment
            // below a target.
            if (data.Settings == null)
            {
                data.Settings = StandSettings.CreateDefaults();
            }

            string current = leftLogo ? data.Settings.CertificateLeftLogoPath : data.Settings.CertificateRightLogoPath;
            if (current == null)
            {
                current = "";
            }
            // The comparison is case-insensitive and uses the trimmed stored value, so "Logo.png"
            // against a stored " logo.png" counts as unchanged and SaveData is skipped.
            if (string.Equals(current.Trim(), selectedPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (leftLogo)
            {
                data.Settings.CertificateLeftLogoPath = selectedPath;
            }
            else
            {
                data.Settings.CertificateRightLogoPath = selectedPath;
            }
            SaveData();
        }


        /// <summary>
        /// Builds a two-column row: the path box fills the percent column and the button sits in a
        /// fixed 128-pixel column. When not editable the button reads "Fest hinterlegt" and is
        /// disabled. For the two listed control numbers a W10ButtonLiftTableLayoutPanel is used
        /// instead, and the path box is passed to its KeepAtOriginalVerticalPosition.
        /// </summary>
        private Control BuildImagePicker(TextBox pathBox, Form owner, bool editable, string controlNumber)
        {
            bool liftTableButtons = string.Equals(controlNumber, "BW-10-01-45", StringComparison.Ordinal)
                || string.Equals(controlNumber, "BW-10-01-47", StringComparison.Ordinal);
            TableLayoutPanel panel = liftTableButtons ? new W10ButtonLiftTableLayoutPanel(5d) : new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 2;
            panel.RowCount = 1;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
            panel.Controls.Add(pathBox, 0, 0);
            Button button = MakeButton(editable ? "Auswählen" : "Fest hinterlegt", null, false);
            SetCertificateNumber(button, controlNumber);
            button.Enabled = editable;
            panel.Controls.Add(button, 1, 0);
            if (liftTableButtons)
            {
                ((W10ButtonLiftTableLayoutPanel)panel).KeepAtOriginalVerticalPosition(pathBox);
            }

            // The handler captures pathBox, owner and editable, and checks editable again so it
            // does nothing for a fixed logo.
            button.Click += delegate
            {
                if (!editable)
                {
                    return;
                }
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Filter = "Grafikdateien (*.jpg;*.jpeg;*.png;*.gif)|*.jpg;*.jpeg;*.png;*.gif";
                    if (dialog.ShowDialog(owner) == DialogResult.OK)
                    {
                        try
                        {
                            // The text box receives the path returned by CreateProcessedCopy,
                            // which is placed under the Logos folder in dataDirectory, rather than
                            // the path of the file the user picked.
                            pathBox.Text = W1810LogoTransparency.CreateProcessedCopy(
                                dialog.FileName,
                                Path.Combine(dataDirectory, "Logos"),
                                DataSubfolder,
                                "Urkundenlogo");
                        }
                        catch (Exception ex)
                        {
                            // Any failure during import leaves the text box unchanged and shows
                            // the exception message.
                            W500Localization.ShowMessage("Das Logo konnte nicht importiert werden.\r\n\r\n" + ex.Message, "Logoimport fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            };
            return panel;
        }


        /// <summary>
        /// Every position is a pixel offset from bounds.Top or bounds.Bottom. Nothing scales with
        /// page height; only the logo size and the text widths follow bounds.Width.
        /// </summary>
        private void DrawCertificatePage(Graphics graphics, Rectangle bounds, string documentType, string recipient, string club, string clubLocation, string participantClub, string competition, string discipline, string result, string place, string location, string date, string leftPath, string rightPath, string signer, string body, string valueClass)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen border = new Pen(Color.Black, 3))
            {
                // The 3-pixel border is inset 8 pixels on each side, which is why 16 is taken off
                // width and height.
                graphics.DrawRectangle(border, bounds.Left + 8, bounds.Top + 8, bounds.Width - 16, bounds.Height - 16);
            }
            // Logos are square, at most 150 pixels and otherwise a fifth of the page width; an
            // 800-pixel page gives 150 and a 600-pixel page gives 120. The right box mirrors the
            // left with the same 35-pixel margin.
            int logoSize = Math.Min(150, bounds.Width / 5);
            Rectangle leftBox = new Rectangle(bounds.Left + 35, bounds.Top + 35, logoSize, logoSize);
            Rectangle rightBox = new Rectangle(bounds.Right - 35 - logoSize, bounds.Top + 35, logoSize, logoSize);
            DrawImageFit(graphics, leftPath, leftBox);
            DrawImageFit(graphics, rightPath, rightBox);

            using (Font clubFont = new Font("Times New Roman", 26, FontStyle.Bold))
            using (Font locationFont = new Font("Times New Roman", 17, FontStyle.Bold))
            using (Font textFont = new Font("Times New Roman", 13, FontStyle.Regular))
            using (Font typeFont = new Font("Times New Roman", 30, FontStyle.Bold))
            using (Font nameFont = new Font("Times New Roman", 25, FontStyle.Bold | FontStyle.Italic))
            using (Font placeFont = new Font("Times New Roman", 18, FontStyle.Bold))
            {
                // The header spans the gap between the logos with 15 pixels of padding on each
                // side. With bounds at x 0, width 800 and logo 150: leftBox.Right is 185,
                // rightBox.Left is 615, so the box starts at 200 and is 615 - 185 - 30 = 400 wide.
                RectangleF headerBox = new Rectangle(leftBox.Right + 15, bounds.Top + 38, rightBox.Left - leftBox.Right - 30, 68);
                RectangleF clubLocationBox = new Rectangle(leftBox.Right + 15, bounds.Top + 106, rightBox.Left - leftBox.Right - 30, 38);
                StringFormat format = new StringFormat();
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                // A blank club name is replaced by the placeholder "Vereinsdaten" so the header is
                // never empty.
                graphics.DrawString(string.IsNullOrWhiteSpace(club) ? "Vereinsdaten" : club, clubFont, Brushes.Black, headerBox, format);
                if (!string.IsNullOrWhiteSpace(clubLocation))
                {
                    graphics.DrawString(clubLocation, locationFont, Brushes.Black, clubLocationBox, format);
                }
                // Only horizontal centering is set here, so the document type and the name start
                // at the top of their boxes.
                StringFormat centered = new StringFormat();
                centered.Alignment = StringAlignment.Center;
                graphics.DrawString(documentType, typeFont, Brushes.Black, new Rectangle(bounds.Left + 60, bounds.Top + 225, bounds.Width - 120, 65), centered);
                graphics.DrawString(recipient, nameFont, Brushes.Black, new Rectangle(bounds.Left + 70, bounds.Top + 325, bounds.Width - 140, 60), centered);
                string placementText = FormatCertificatePlacement(place);
                // Each detail line is added only when its value is non-blank and carries a German
                // label and a trailing newline; the result line has none. With body "X",
                // competition "Cup" and the rest blank, this gives "X\n\nWettkampf: Cup\n", and
                // the Trim below turns it into "X\n\nWettkampf: Cup".
                string body2 = body + "\n\n" + (string.IsNullOrWhiteSpace(competition) ? "" : "Wettkampf: " + competition + "\n") + (string.IsNullOrWhiteSpace(participantClub) ? "" : "Verein: " + participantClub + "\n") + (string.IsNullOrWhiteSpace(discipline) ? "" : "Disziplin: " + discipline + "\n") + (string.IsNullOrWhiteSpace(valueClass) ? "" : "Wertungsklasse: " + valueClass + "\n") + (string.IsNullOrWhiteSpace(result) ? "" : "Ergebnis: " + result);
                // The body box is 245 pixels tall, and the StringFormat does not set NoClip, so
                // text that runs past the box is cut off at its edge.
                graphics.DrawString(body2.Trim(), textFont, Brushes.Black, new Rectangle(bounds.Left + 100, bounds.Top + 420, bounds.Width - 200, 245), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near });
                if (!string.IsNullOrWhiteSpace(placementText))
                {
                    graphics.DrawString(placementText, placeFont, Brushes.Black, new Rectangle(bounds.Left + 100, bounds.Top + 675, bounds.Width - 200, 44), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                }
                // Trimming spaces and commas removes the joining ", " when one part is blank:
                // location "Stadt" with an empty date gives "Stadt, " and then "Stadt". If both
                // are blank, nothing visible is drawn.
                graphics.DrawString((location + ", " + date).Trim(' ', ','), textFont, Brushes.Black, new PointF(bounds.Left + 110, bounds.Bottom - 150));
                // The signature line shares the baseline of the location and date text, starts 310
                // pixels from the right edge and is 220 pixels wide. The signer's name is centered
                // 6 pixels below it.
                if (!string.IsNullOrWhiteSpace(signer))
                {
                    int signatureLeft = bounds.Right - 310;
                    int signatureY = bounds.Bottom - 150;
                    graphics.DrawLine(Pens.Black, signatureLeft, signatureY, signatureLeft + 220, signatureY);
                    graphics.DrawString(signer, textFont, Brushes.Black, new Rectangle(signatureLeft, signatureY + 6, 220, 50), new StringFormat { Alignment = StringAlignment.Center });
                }
            }
        }

        /// <summary>
        /// Takes the first run of digits anywhere in the value as the place. It counts only if it
        /// parses as a positive int, so "0" or a value too large for int is treated as text. The
        /// style comes from settings and falls back to "Platz: 1" without them. "Erster Platz" uses
        /// words, "1. Platz" uses digits with a dot, and any other style gives "Platz: n". For
        /// example, "3" becomes "Dritter Platz", "3. Platz" or "Platz: 3", and "Platz 0" becomes
        /// "Platz: 0".
        /// </summary>
        private string FormatCertificatePlacement(string value)
        {
            string trimmed = (value ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return "";
            }
            Match match = Regex.Match(trimmed, @"\d+");
            int number = 0;
            bool isNumber = match.Success && int.TryParse(match.Value, out number) && number > 0;
            string style = data != null && data.Settings != null ? data.Settings.CertificatePlacementStyle : "Platz: 1";
            if (style == "Erster Platz")
            {
                if (isNumber)
                {
                    return GermanOrdinalPlacement(number);
                }
                // Text without a number gets " Platz" appended unless it already contains "Platz"
                // in any case, so "Sonderpreis" becomes "Sonderpreis Platz".
                if (trimmed.IndexOf("Platz", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return trimmed + " Platz";
                }
                return trimmed;
            }
            if (style == "1. Platz")
            {
                if (isNumber)
                {
                    return number.ToString(CultureInfo.InvariantCulture) + ". Platz";
                }
                if (trimmed.IndexOf("Platz", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return trimmed + " Platz";
                }
                return trimmed;
            }
            if (!isNumber)
            {
                // This strips an existing label so that "Platzierung: Sieger" becomes "Platz:
                // Sieger" and not a doubled prefix. "Platzierung" must come before "Platz" in the
                // alternation; otherwise "Platz" would match first and leave "ierung: Sieger".
                string cleaned = Regex.Replace(trimmed, @"^(Platzierung|Platz)\s*:?\s*", "", RegexOptions.IgnoreCase).Trim();
                return "Platz: " + cleaned;
            }
            return "Platz: " + number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Index 0 is an empty slot so that the array index equals the place, and words exist for
        /// places 1 to 20. Anything outside that range falls back to digits, so 21 becomes "21.
        /// Platz".
        /// </summary>
        private string GermanOrdinalPlacement(int place)
        {
            string[] words = new string[] { "", "Erster Platz", "Zweiter Platz", "Dritter Platz", "Vierter Platz", "Fünfter Platz", "Sechster Platz", "Siebter Platz", "Achter Platz", "Neunter Platz", "Zehnter Platz", "Elfter Platz", "Zwölfter Platz", "Dreizehnter Platz", "Vierzehnter Platz", "Fünfzehnter Platz", "Sechzehnter Platz", "Siebzehnter Platz", "Achtzehnter Platz", "Neunzehnter Platz", "Zwanzigster Platz" };
            if (place > 0 && place < words.Length)
            {
                return words[place];
            }
            return place.ToString(CultureInfo.InvariantCulture) + ". Platz";
        }

        /// <summary>
        /// Scales the image uniformly to fit inside box and centers it. A 300×150 image in a 150
        /// box gives ratio min(0.5, 1) = 0.5, size 150×75, x offset 0 and y offset (150 - 75) / 2 =
        /// 37. Math.Max keeps each side at least 1 pixel. A missing path draws nothing.
        /// </summary>
        private void DrawImageFit(Graphics graphics, string path, Rectangle box)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }
            try
            {
                // Image.FromFile keeps the file open until the image is disposed, so the using
                // block releases it right after drawing.
                using (Image image = Image.FromFile(path))
                {
                    float ratio = Math.Min((float)box.Width / image.Width, (float)box.Height / image.Height);
                    int width = Math.Max(1, (int)Math.Round(image.Width * ratio));
                    int height = Math.Max(1, (int)Math.Round(image.Height * ratio));
                    int x = box.Left + (box.Width - width) / 2;
                    int y = box.Top + (box.Height - height) / 2;
                    // The quality settings are changed only between Save and Restore, so they do
                    // not carry over to the text the caller draws afterwards.
                    GraphicsState state = graphics.Save();
                    try
                    {
                        graphics.CompositingMode = CompositingMode.SourceOver;
                        graphics.CompositingQuality = CompositingQuality.HighQuality;
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        graphics.DrawImage(image, new Rectangle(x, y, width, height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
                    }
                    finally
                    {
                        graphics.Restore(state);
                    }
                }
            }
            catch
            {
                // Ein unlesbares Logo darf das Ausdrucken der Urkunde nicht verhindern.
            }
        }

        #region Sicherung

        /// <summary>
        /// Saves pending changes first unless read-only, then stops if no data file exists on disk
        /// yet. The backup itself is written from the in-memory data by SaveVerifiedFullBackup,
        /// which returns the SHA-256 digest shown at the end. The suggested file name carries the
        /// current time to the minute.
        /// </summary>
        private void BackupData()
        {
            if (!readOnlyMode)
            {
                SaveData();
            }

            if (!File.Exists(dataFile))
            {
                W500Localization.ShowMessage("Noch keine Datenbank vorhanden.");
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = W500Localization.ProgramText("6.3.1 Sicherungsziel frei wählen – lokal, USB, Netzlaufwerk oder NAS");
                dialog.Filter = W500Localization.ProgramText("Bogensport-Manager-Sicherung (*.xml)|*.xml");
                dialog.FileName = "BW-Backup-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".xml";
                dialog.RestoreDirectory = true;
                dialog.OverwritePrompt = true;
                dialog.CheckPathExists = true;

                // The last used backup folder is preselected only if it still exists.
                if (!string.IsNullOrWhiteSpace(data.Settings.BackupFolder) && Directory.Exists(data.Settings.BackupFolder))
                {
                    dialog.InitialDirectory = data.Settings.BackupFolder;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    string verifiedDigest = W6100DataSafety.SaveVerifiedFullBackup(data, dialog.FileName);
                    // The chosen folder is remembered for the next dialog; GetDirectoryName
                    // returns null for a root path, which becomes "". In read-only mode the new
                    // folder is kept only in memory.
                    data.Settings.BackupFolder = Path.GetDirectoryName(dialog.FileName) ?? "";
                    if (!readOnlyMode)
                    {
                        SaveData();
                    }
                    string operationError;
                    // A failed history entry does not undo the backup; it only adds the text from
                    // W6400HistoryWarning to the confirmation message.
                    bool operationSaved = W6400OperationStore.RecordBackup(dataDirectory, false, dialog.FileName, out operationError);
                    W500Localization.ShowMessage("Sicherung wurde erstellt und geprüft.\r\n\r\n" + dialog.FileName
                        + "\r\n\r\nSHA-256: "
                        + verifiedDigest + W6400HistoryWarning(operationSaved, operationError));
                }
            }
        }

        /// <summary>
        /// Restore is refused in read-only mode and on client workstations. The chosen file is
        /// parsed by TryLoadAppData before any prompt, so an unreadable backup never reaches the
        /// confirmations. Both confirmations default to No (Button2), and only after both are
        /// accepted does exclusive maintenance begin.
        /// </summary>
        private void RestoreData()
        {
            if (readOnlyMode)
            {
                ShowExpiredNotice();
                return;
            }
            if (W6100MultiUser.ClientModeSelected)
            {
                W500Localization.ShowMessage("Dieser Ergebnis-Arbeitsplatz darf vorhandene Ergebnisse erfassen, kontrollieren und ausgeben. Der gewählte Bereich bleibt dem Server-Arbeitsplatz vorbehalten.", "Server-Aufgabe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = W500Localization.ProgramText("6.4.1 Sicherung auswählen – Einlesen erfolgt immer in den festen BW-Datenordner");
                dialog.Filter = W500Localization.ProgramText("Bogensport-Manager-Sicherung (*.xml)|*.xml");
                dialog.RestoreDirectory = true;
                dialog.CheckFileExists = true;
                dialog.CheckPathExists = true;

                if (!string.IsNullOrWhiteSpace(data.Settings.BackupFolder) && Directory.Exists(data.Settings.BackupFolder))
                {
                    dialog.InitialDirectory = data.Settings.BackupFolder;
                }

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                AppData restored;
                string restoreError;
                if (!TryLoadAppData(dialog.FileName, out restored, out restoreError))
                {
                    W500Localization.ShowMessage("Die ausgewählte Sicherung ist nicht lesbar und wurde nicht übernommen.\n\n" + restoreError,
                        "Ungültige Sicherung", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (W500Localization.ShowMessage(
                    "Die Sicherung wurde erfolgreich geprüft.\n\nDer aktuelle vollständige Datenstand im fest vorgegebenen Datenordner\n" +
                    dataDirectory + "\n" +
                    "wird ersetzt. Vorher wird automatisch eine Notfallsicherung beider Datenteile erstellt. Fortfahren?",
                    "Sicherung einlesen",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }

                if (W500Localization.ShowMessage(
                    "Willst du die vorhandenen Daten wirklich vollständig durch diese Sicherung ersetzen?\n\nAlle derzeitigen Wettkämpfe, Teilnehmer, Ergebnisse, Schützen, Mitgliedschaften, Organisationen, Disziplinen und Einstellungen werden auf den Stand der Sicherungsdatei zurückgesetzt.\n\nDer vorherige Stand ist danach nur noch über die automatisch erzeugte Notfallsicherung wiederherstellbar.",
                    "Vorhandenen Datenbestand wirklich ersetzen?",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }

                string maintenanceError;
                if (!W6100MultiUser.TryBeginExclusiveMaintenance("Vollsicherung einlesen", out maintenanceError))
                {
                    W500Localization.ShowMessage(maintenanceError, "Wiederherstellung gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Snapshot of the form state so that a failure anywhere in the maintenance block
                // can put every field back as it was.
                string emergencySnapshotName = "";
                AppData originalData = data;
                CompetitionRecord originalCurrent = current;
                string originalSelectedParticipantId = selectedParticipantId;
                long originalLoadedGeneration = w6100LoadedGeneration;
                bool originalDataWriteBlocked = dataWriteBlocked;
                string originalDataLoadFailure = dataLoadFailure;
                bool originalHasUnsavedChanges = hasUnsavedChanges;
                AppData savedRestoredData;
                bool maintenanceCompleted = false;
                try
                {
                    long authoritativeGeneration;
                    // The emergency snapshot is taken from freshly loaded stored data, not from
                    // the in-memory data, and the generation read here is passed on to
                    // SaveAuthoritativeData.
                    AppData authoritativeData = W6100MultiUser.LoadAuthoritativeData(out authoritativeGeneration);
                    NormalizeLoadedData(authoritativeData);
                    emergencySnapshotName = W6100DataSafety.CreateVerifiedMergedSnapshot(
                        authoritativeData,
                        Path.Combine(dataDirectory, "Datenrettung"),
                        "NOTFALL-VOR-WIEDERHERSTELLUNG");
                    NormalizeLoadedData(restored);
                    // The backup folder in the restored settings is set to the folder of the
                    // selected file, just as BackupData does.
                    restored.Settings.BackupFolder = Path.GetDirectoryName(dialog.FileName) ?? "";
                    savedRestoredData = W6100MultiUser.SaveAuthoritativeData(restored, authoritativeGeneration);
                    // maintenanceCompleted is set only after CompleteExclusiveMaintenance returns,
                    // so the finally block cancels maintenance on every other exit, including the
                    // early return in the catch.
                    W6100MultiUser.CompleteExclusiveMaintenance(savedRestoredData);
                    maintenanceCompleted = true;
                }
                catch (Exception ex)
                {
                    data = originalData;
                    current = originalCurrent;
                    selectedParticipantId = originalSelectedParticipantId;
                    w6100LoadedGeneration = originalLoadedGeneration;
                    dataWriteBlocked = originalDataWriteBlocked;
                    dataLoadFailure = originalDataLoadFailure;
                    hasUnsavedChanges = originalHasUnsavedChanges;
                    W500Localization.ShowMessage("Die Wiederherstellung wurde abgebrochen. Die ausgewählte Datei wurde nicht als gültiger Arbeitsstand übernommen.\n\n"
                        + ex.Message,
                        "Wiederherstellung fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                finally
                {
                    if (!maintenanceCompleted)
                    {
                        W6100MultiUser.CancelExclusiveMaintenance();
                    }
                }

                // This is reached only on success. The form switches to the data returned by
                // SaveAuthoritativeData, releases the lock on the previously selected participant,
                // clears the selection, and takes its generation from KnownGeneration.
                data = savedRestoredData;
                NormalizeLoadedData(data);
                if (originalCurrent != null && !string.IsNullOrWhiteSpace(originalSelectedParticipantId))
                {
                    W6100MultiUser.ReleaseParticipantLock(originalCurrent.Id, originalSelectedParticipantId);
                }
                current = null;
                selectedParticipantId = null;
                w6100LoadedGeneration = W6100MultiUser.KnownGeneration;
                dataWriteBlocked = false;
                dataLoadFailure = "";
                hasUnsavedChanges = false;
                // Clients skip the automatic snapshot, so only a non-client records one after a
                // restore.
                if (!W6100MultiUser.IsClient)
                {
                    CreateAutomaticSnapshot();
                }
                RefreshClubCombos();
                RefreshHistory();
                NewCompetition(false);
                // An empty snapshot name is reported as "nicht erforderlich".
                W500Localization.ShowMessage("Die Sicherung wurde eingelesen.\n\nNotfallsicherung der vorherigen Datenbank:\n" + (string.IsNullOrWhiteSpace(emergencySnapshotName) ? "nicht erforderlich" : emergencySnapshotName),
                    "Wiederherstellung abgeschlossen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        #endregion
    }
}
