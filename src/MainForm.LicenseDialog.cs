/*
 * Holds the main window's dialogs for the document-update import, repair guidance, the legal
 * notice, licence status and activation, the pre-import safety backup, logo management and the
 * extension-module settings. They work through static helpers for localization, edition config,
 * the licence manager and settings storage, and share the form's dataDirectory, DataSubfolder,
 * licenseFile, licenseState and readOnlyMode fields. After every code entered, the licence dialog
 * re-evaluates the licence and pushes the new state to the main UI before it refreshes its own
 * status line. The safety backup writes a verified XML copy of the current data plus a checksum
 * sidecar, and it reports any failure as one IOException.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ZenneRia
{
    public partial class MainForm
    {
        /// <summary>
        /// Lets the user pick one update file and passes it to W6328DocumentUpdater.Import. On
        /// success it records a history event for the checked revision, then shows a single message
        /// box that combines the import result with any history-recording problem.
        /// </summary>
        private void ImportW6400DocumentUpdate(IWin32Window owner)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = W6400Text.T("SelectWdu");
                dialog.Filter = W6400Text.T("WduFilter");
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                // Cancelling the file picker leaves without importing or recording anything.
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return;
                }

                var result = W6328DocumentUpdater.Import(dialog.FileName);
                var message = result.Message;
                // Starts as true so that a failed import, which never tries to record an event, is
                // judged only by result.Success when the icon is chosen below.
                var recorded = true;
                if (result.Success)
                {
                    string eventError;
                    recorded = W6400OperationStore.RecordEvent(
                        dataDirectory,
                        W6400Text.T("EventDocumentUpdate"),
                        W6400Text.F("EventDocumentRevisionChecked", result.Revision),
                        out eventError);
                    // Whatever W6400HistoryWarning returns for the recording outcome is appended
                    // to the import message, so one box reports both.
                    message += W6400HistoryWarning(recorded, eventError);
                }

                W500Localization.ShowMessage(
                    owner,
                    message,
                    W6400Text.T("WduTitle"),
                    MessageBoxButtons.OK,
                    result.Success ? recorded ? MessageBoxIcon.Information : MessageBoxIcon.Warning : MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Static and stateless; it only shows the localized repair guide text as an information
        /// box.
        /// </summary>
        private static void ShowW6400RepairGuidance(IWin32Window owner)
        {
            W500Localization.ShowMessage(
                owner,
                W6400Text.T("RepairGuide"),
                W6400Text.T("RepairTitle"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private void ShowW1703LegalNotice()
        {
            const string edition = "10.00";
            string title;
            string body;
            // Greek and Russian are matched by their language code before the index-based arrays
            // below are used, so they are handled separately from that path.
            if (string.Equals(W500Localization.CurrentLanguage, "el", StringComparison.OrdinalIgnoreCase))
            {
                title = "Πνευματικά δικαιώματα, άδεια χρήσης και νομικές πληροφορίες";
                // The edition, licensee and address lines come from W1703EditionConfig at run
                // time; only the surrounding wording is fixed.
                body =
                    title + "\r\n\r\n" +
                    "© 2026 Fenridor - Software – δημιουργός και κάτοχος των δικαιωμάτων. Με την επιφύλαξη παντός δικαιώματος.\r\n\r\n" +
                    "Έκδοση: " + W1703EditionConfig.EditionText + "\r\n" +
                    "Κάτοχος άδειας: " + W1703EditionConfig.LegalLicenseeName + "\r\n" +
                    "Διεύθυνση: " + W1703EditionConfig.FixedAddress + "\r\n\r\n" +
                    "Το λογισμικό, ο πηγαίος κώδικάς του, οι κατάλογοι, τα εγχειρίδια, τα γραφικά και η τεκμηρίωση προστατεύονται από τη νομοθεσία περί πνευματικών δικαιωμάτων. " +
                    "Απαγορεύεται η μη εξουσιοδοτημένη τροποποίηση, αναπαραγωγή, διανομή, δημοσίευση ή εμπορική χρήση.\r\n\r\n" +
                    "Όλα τα δεδομένα υποβάλλονται σε επεξεργασία τοπικά. Ο χρήστης είναι υπεύθυνος για τη νομιμότητα των καταχωρίσεων, " +
                    "τη δημιουργία αντιγράφων ασφαλείας και την τήρηση των εκάστοτε ισχυόντων αθλητικών κανονισμών. " +
                    "Στον βαθμό που επιτρέπεται από τον νόμο, αποκλείεται η ευθύνη για σφάλματα χειρισμού, απώλεια δεδομένων, εσφαλμένες καταχωρίσεις ή αποφάσεις αθλητικού δικαίου.\r\n\r\n" +
                    "Οι εξατομικευμένες εκδόσεις δεν επιτρέπεται ποτέ να χρησιμοποιούνται ως γενική βάση ανάπτυξης.";
                ShowTextPreview(edition + " " + title, body);
                return;
            }
            if (string.Equals(W500Localization.CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase))
            {
                title = "Авторское право, лицензия и правовая информация";
                body =
                    title + "\r\n\r\n" +
                    "© 2026 Fenridor - Software — автор и правообладатель. Все права защищены.\r\n\r\n" +
                    "Версия: " + W1703EditionConfig.EditionText + "\r\n" +
                    "Лицензиат: " + W1703EditionConfig.LegalLicenseeName + "\r\n" +
                    "Адрес: " + W1703EditionConfig.FixedAddress + "\r\n\r\n" +
                    "Программа, её исходные тексты, каталоги, руководства, графика и документация защищены авторским правом. " +
                    "Несанкционированное изменение, копирование, распространение, публикация или коммерческое использование запрещены.\r\n\r\n" +
                    "Все данные обрабатываются локально. Пользователь отвечает за законность ввода, резервные копии и соблюдение действующих спортивных регламентов. " +
                    "В пределах, допускаемых законом, ответственность за ошибки управления, потерю данных, неверный ввод или спортивные решения исключается.\r\n\r\n" +
                    "Персонализированные выпуски нельзя использовать как общую основу разработки.";
                ShowTextPreview(edition + " " + title, body);
                return;
            }

            // Maps the localization index onto the six array entries. Zero or less gives 0, and
            // otherwise the index minus one is clamped into 0..5. For example, CurrentIndex 2
            // gives 1, CurrentIndex 1 also gives 0, and CurrentIndex 9 gives Math.Min(8, 5) = 5.
            // The clamp keeps every lookup below in bounds.
            var index = W500Localization.CurrentIndex <= 0 ? 0 : Math.Max(0, Math.Min(W500Localization.CurrentIndex - 1, 5));
            // Each of the following arrays must keep exactly six entries in the same language
            // order (German, English, Dutch, French, Spanish, Portuguese), because they are all
            // read with the single index above.
            var titles = new[]
            {
                "Urheberrecht, Lizenz und Rechtliches",
                "Copyright, licence and legal information",
                "Auteursrecht, licentie en juridische informatie",
                "Droits d’auteur, licence et informations juridiques",
                "Derechos de autor, licencia e información legal",
                "Direitos de autor, licença e informações legais"
            };
            var copyright = new[]
            {
                "Die Software, ihre Quelltexte, Kataloge, Handbücher, Grafiken und Dokumentationen sind urheberrechtlich geschützt. Unautorisierte Veränderung, Vervielfältigung, Weitergabe, Veröffentlichung oder kommerzielle Nutzung sind untersagt.",
                "The software, source code, catalogues, manuals, graphics and documentation are protected by copyright. Unauthorised modification, reproduction, distribution, publication or commercial use is prohibited.",
                "De software, broncode, catalogi, handleidingen, afbeeldingen en documentatie zijn auteursrechtelijk beschermd. Ongeoorloofde wijziging, reproductie, verspreiding, publicatie of commercieel gebruik is verboden.",
                "Le logiciel, les codes sources, catalogues, manuels, graphiques et documents sont protégés par le droit d’auteur. Toute modification, reproduction, diffusion, publication ou utilisation commerciale non autorisée est interdite.",
                "El software, el código fuente, los catálogos, los manuales, los gráficos y la documentación están protegidos por derechos de autor. Se prohíbe toda modificación, reproducción, distribución, publicación o uso comercial no autorizado.",
                "O software, o código-fonte, os catálogos, os manuais, os gráficos e a documentação estão protegidos por direitos de autor. É proibida qualquer alteração, reprodução, distribuição, publicação ou utilização comercial não autorizada."
            };
            var responsibility = new[]
            {
                "Alle Daten werden lokal verarbeitet. Der Anwender ist für rechtmäßige Eingaben, Datensicherungen und die Beachtung der jeweils aktuellen Sportordnungen verantwortlich. Eine Haftung für Bedienfehler, Datenverlust, fehlerhafte Eingaben oder sportrechtliche Entscheidungen ist – soweit gesetzlich zulässig – ausgeschlossen.",
                "All data are processed locally. The user is responsible for lawful data entry, backups and compliance with the current sporting rules. To the extent permitted by law, no liability is accepted for operating errors, data loss, incorrect entries or sporting decisions.",
                "Alle gegevens worden lokaal verwerkt. De gebruiker is verantwoordelijk voor rechtmatige invoer, back-ups en naleving van de actuele sportreglementen. Voor zover wettelijk toegestaan wordt geen aansprakelijkheid aanvaard voor bedieningsfouten, gegevensverlies, onjuiste invoer of sportrechtelijke beslissingen.",
                "Toutes les données sont traitées localement. L’utilisateur est responsable de la légalité des saisies, des sauvegardes et du respect des règlements sportifs en vigueur. Dans la mesure permise par la loi, aucune responsabilité n’est assumée pour les erreurs d’utilisation, les pertes de données, les saisies incorrectes ou les décisions sportives.",
                "Todos los datos se procesan localmente. El usuario es responsable de que las entradas sean legales, de las copias de seguridad y del cumplimiento de los reglamentos deportivos vigentes. En la medida permitida por la ley, no se asume responsabilidad por errores de manejo, pérdida de datos, entradas incorrectas o decisiones deportivas.",
                "Todos os dados são processados localmente. O utilizador é responsável pela legalidade das introduções, pelas cópias de segurança e pelo cumprimento dos regulamentos desportivos em vigor. Na medida permitida por lei, não é assumida responsabilidade por erros de utilização, perda de dados, introduções incorretas ou decisões desportivas."
            };
            var restriction = new[]
            {
                "Personalisierte Ausgaben dürfen niemals als allgemeine Entwicklungsgrundlage verwendet werden.",
                "Personalised editions must never be used as a general development basis.",
                "Gepersonaliseerde uitgaven mogen nooit als algemene ontwikkelingsbasis worden gebruikt.",
                "Les éditions personnalisées ne doivent jamais servir de base générale de développement.",
                "Las ediciones personalizadas nunca deben utilizarse como base general de desarrollo.",
                "As edições personalizadas nunca devem ser utilizadas como base geral de desenvolvimento."
            };
            var creator = new[]
            {
                "© 2026 Fenridor - Software – Urheber und Rechteinhaber. Alle Rechte vorbehalten.",
                "© 2026 Fenridor - Software – author and rights holder. All rights reserved.",
                "© 2026 Fenridor - Software – auteur en rechthebbende. Alle rechten voorbehouden.",
                "© 2026 Fenridor - Software – auteur et titulaire des droits. Tous droits réservés.",
                "© 2026 Fenridor - Software – autor y titular de los derechos. Todos los derechos reservados.",
                "© 2026 Fenridor - Software – autor e titular dos direitos. Todos os direitos reservados."
            };
            var editionLabel = new[] { "Ausgabe", "Edition", "Uitgave", "Édition", "Edición", "Edição" };
            var licensee = new[] { "Lizenznehmer", "Licensee", "Licentiehouder", "Titulaire de licence", "Titular de la licencia", "Titular da licença" };
            var address = new[] { "Adresse", "Address", "Adres", "Adresse", "Dirección", "Endereço" };

            title = titles[index];
            body =
                title + "\r\n\r\n" + creator[index] + "\r\n\r\n" +
                editionLabel[index] + ": " + W1703EditionConfig.EditionText + "\r\n" +
                licensee[index] + ": " + W1703EditionConfig.LegalLicenseeName + "\r\n" +
                address[index] + ": " + W1703EditionConfig.FixedAddress + "\r\n\r\n" +
                copyright[index] + "\r\n\r\n" +
                responsibility[index] + "\r\n\r\n" +
                restriction[index];

            ShowTextPreview(edition + " " + title, body);
        }

        /// <summary>
        /// Editions that are not time-limited only get a message saying they are permanently
        /// unlocked. Time-limited ones get a small modal form with a status line, a masked code
        /// box, an apply button and a close button.
        /// </summary>
        private void ShowW1703LicenseDialog()
        {
            if (!W1703EditionConfig.TimeLimited)
            {
                W500Localization.ShowMessage(
                    W500Localization.T("Diese Master-/Vollversion ist dauerhaft freigeschaltet."),
                    W500Localization.T("Lizenzstatus"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new Form())
            {
                dialog.Text = W500Localization.T("Laufzeit und Freischaltung");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new System.Drawing.Size(620, 260);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;

                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(16) };
                var info = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    Text = LicenseStatusText(),
                    Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold)
                };
                // UseSystemPasswordChar hides the typed activation code on screen.
                var code = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
                var applyButton = new Button
                {
                    Text = W500Localization.T("Freischaltcode anwenden"),
                    Dock = DockStyle.Fill,
                    Height = 42,
                    Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold)
                };
                var closeButton = new Button { Text = W500Localization.T("Schließen"), Dock = DockStyle.Fill, Height = 40 };
                // Each click sends the entered text to W1703LicenseManager.ApplyCode and turns its
                // string result into a message. FULL means a permanent unlock, EXT1 or EXT2 means
                // an extension, USED1 or USED2 means a code already spent, ORDER means the second
                // extension was tried before the first, and any other value is reported as an
                // invalid code.
                applyButton.Click += delegate
                {
                    var result = W1703LicenseManager.ApplyCode(licenseFile, code.Text);
                    if (result == "FULL")
                    {
                        W500Localization.ShowMessage(W500Localization.T("Die Vollversion wurde dauerhaft freigeschaltet."));
                    }
                    else if (result == "EXT1" || result == "EXT2")
                    {
                        W500Localization.ShowMessage(W500Localization.T("Die Laufzeit wurde um weitere 90 Tage verlängert."));
                    }
                    else if (result == "USED1" || result == "USED2")
                    {
                        W500Localization.ShowMessage(W500Localization.T("Dieser Verlängerungscode wurde bereits verwendet."), W500Localization.T("Code bereits verwendet"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else if (result == "ORDER")
                    {
                        W500Localization.ShowMessage(W500Localization.T("Zuerst muss der erste Verlängerungscode verwendet werden."), W500Localization.T("Reihenfolge beachten"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        W500Localization.ShowMessage(W500Localization.T("Der Freischaltcode ist ungültig."), W500Localization.T("Ungültiger Code"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    // These run after every attempt, whether it succeeded or not. EvaluateLicense
                    // comes first, then ApplyLicenseStateToUi, and only then is the status label
                    // rebuilt from licenseState and readOnlyMode, so the dialog text is read after
                    // both calls have run.
                    EvaluateLicense();
                    ApplyLicenseStateToUi();
                    info.Text = LicenseStatusText();
                    // The code box is emptied after each attempt, so the next try starts from a
                    // blank field.
                    code.Clear();
                };
                closeButton.Click += delegate { dialog.Close(); };

                layout.Controls.Add(info, 0, 0);
                layout.Controls.Add(code, 0, 1);
                layout.Controls.Add(applyButton, 0, 2);
                layout.Controls.Add(closeButton, 0, 3);
                dialog.Controls.Add(layout);
                // The dialog is disposed by the using block once ShowDialogPrepared returns.
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }

        /// <summary>
        /// Gives one of three status strings. If there is no licence state or the edition is not
        /// time-limited, it reports a permanent full version. Outside read-only mode it reports an
        /// active term with the days left, for example 12 gives "Laufzeit aktiv · 12 Tag(e)
        /// verbleibend" before translation. In read-only mode it reports an expired, read-only
        /// term.
        /// </summary>
        private string LicenseStatusText()
        {
            if (licenseState == null || !W1703EditionConfig.TimeLimited)
            {
                return W500Localization.T("Dauerhafte Vollversion");
            }
            if (!readOnlyMode)
            {
                return W500Localization.T("Laufzeit aktiv") + " · " + licenseState.DaysRemaining + " " + W500Localization.T("Tag(e) verbleibend");
            }
            return W500Localization.T("Laufzeit abgelaufen – Nur-Lesen");
        }

        /// <summary>
        /// Writes a full backup of the in-memory data into an "Import-Sicherungen" folder under
        /// dataDirectory and returns the backup's path. Any exception along the way comes out as an
        /// IOException that carries a German explanation and keeps the original as its inner
        /// exception.
        /// </summary>
        private string CreateW1703ImportSafetyBackup()
        {
            try
            {
                // Both directories are created first because CreateDirectory does nothing when
                // they already exist, and the backup save needs the folder to be there.
                Directory.CreateDirectory(dataDirectory);
                string backupRoot = Path.Combine(dataDirectory, "Import-Sicherungen");
                Directory.CreateDirectory(backupRoot);
                // The name holds a local timestamp down to milliseconds plus a 32-character GUID
                // in "N" form, so two backups made in the same millisecond still get different
                // files.
                string path = Path.Combine(
                    backupRoot,
                    "VOR-M-IMPORT-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N") + ".xml");
                // SaveVerifiedFullBackup writes the XML and returns the fingerprint, which is then
                // stored beside it.
                string fingerprint = W6100DataSafety.SaveVerifiedFullBackup(data, path);
                // The sidecar is named after the backup with ".sha256.txt" appended. It holds one
                // line of fingerprint, two spaces and the bare file name, the layout that
                // sha256sum-style checkers read.
                File.WriteAllText(
                    path + ".sha256.txt",
                    fingerprint + "  " + Path.GetFileName(path) + Environment.NewLine,
                    System.Text.Encoding.UTF8);
                return path;
            }
            catch (Exception exception)
            {
                throw new IOException(
                    "Die automatische Sicherung vor dem M-Import konnte nicht erstellt werden. " + exception.Message,
                    exception);
            }
        }

        /// <summary>
        /// Opens a two-entry hub titled with the "9.6" prefix; one entry leads to the left-logo
        /// dialog and the other to the right-logo dialog.
        /// </summary>
        private void ShowW1103LogoAdministration()
        {
            ShowW1805Hub(
                "9.6 " + W1102LeftLogo.T("ManageLogos"), new[] {
                Tuple.Create<string, EventHandler>(
                    W1102LeftLogo.T("ManageLeft"),
                    delegate { ShowW1103LeftLogoDialog(); }),
                Tuple.Create<string, EventHandler>(
                    W500Localization.T("Rechtes Logo verwalten"),
                    delegate { ShowW1703RightLogoDialog(); }) });
        }

        /// <summary>
        /// If the left logo is not editable it only shows the locked notice. Otherwise a
        /// Yes/No/Cancel prompt chooses between picking a new logo, removing the current one, or
        /// doing nothing.
        /// </summary>
        private void ShowW1103LeftLogoDialog()
        {
            if (!W1102LeftLogo.CanEdit)
            {
                W500Localization.ShowMessage(
                    W1102LeftLogo.T("Locked"),
                    W1102LeftLogo.T("ManageLeft"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var result = W500Localization.ShowMessage(
                W1102LeftLogo.T("ManagePrompt"),
                W1102LeftLogo.T("ManageLeft"),
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                // The saved notice appears only when Choose returns true, so a cancelled or failed
                // pick stays silent.
                if (W1102LeftLogo.Choose(this, DataSubfolder))
                {
                    W500Localization.ShowMessage(W1102LeftLogo.T("Saved"));
                }
            }
            else if (result == DialogResult.No && W1102LeftLogo.Remove(DataSubfolder))
            {
                W500Localization.ShowMessage(W1102LeftLogo.T("Removed"));
            }
        }

        /// <summary>
        /// Works like the left-logo dialog but is gated by RightLogoEditable. Its Yes/No/Cancel
        /// choice is to select a new right logo, remove it, or leave it unchanged.
        /// </summary>
        private void ShowW1703RightLogoDialog()
        {
            if (!W1703EditionConfig.RightLogoEditable)
            {
                W500Localization.ShowMessage(
                    W500Localization.T("Das rechte Logo ist in dieser Ausgabe fest hinterlegt."),
                    W500Localization.T("Logo"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var result = W500Localization.ShowMessage(
                W500Localization.T("Ja: neues rechtes Logo auswählen.\r\nNein: vorhandenes rechtes Logo entfernen.\r\nAbbrechen: nichts ändern."),
                W500Localization.T("Rechtes Logo verwalten"),
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                if (W1703RightLogo.Choose(this, DataSubfolder))
                {
                    // The message tells the user that the new right logo appears only after a
                    // restart.
                    W500Localization.ShowMessage(W500Localization.T("Das rechte Logo wurde gespeichert. Es wird nach dem Neustart angezeigt."));
                }
            }
            else if (result == DialogResult.No)
            {
                // Unlike the left logo, the return value of Remove is not checked here, so the
                // removal message is shown after every No.
                W1703RightLogo.Remove(DataSubfolder);
                W500Localization.ShowMessage(W500Localization.T("Das rechte Logo wurde entfernt. Die Position bleibt frei editierbar."));
            }
        }

        /// <summary>
        /// Reloads the settings through W1800Storage on every call and reads only the
        /// starter-exchange switch; nothing is cached in this method.
        /// </summary>
        private bool IsW1800StarterExchangeEnabled()
        {
            return W1800Storage.LoadSettings(dataDirectory).StarterExchangeEnabled;
        }

        /// <summary>
        /// Loads the extension settings once and shows them in a two-column, seven-row form. The
        /// settings object is changed and saved only in the save handler, so closing through the
        /// other button leaves the stored settings as they were.
        /// </summary>
        private void ShowW1800FeatureSettings()
        {
            var settings = W1800Storage.LoadSettings(dataDirectory);
            using (var dialog = new Form())
            {
                dialog.Text = "BW 2.0.0.0 - " + W500Localization.ProgramText("Erweiterungsmodule");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new System.Drawing.Size(620, 330);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;

                var layout = new TableLayoutPanel();
                layout.Dock = DockStyle.Fill;
                layout.Padding = new Padding(18);
                layout.ColumnCount = 2;
                layout.RowCount = 7;
                // Labels get 44 percent of the width and input fields 56 percent. Checkboxes, the
                // help text and the button row span both columns.
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56F));

                var enabled = new CheckBox { Text = W1800Text.T("Funktionsbereich aktiv"), Checked = settings.StarterExchangeEnabled, Dock = DockStyle.Fill, AutoSize = true };
                var import = new CheckBox { Text = W1800Text.T("Import aktiv"), Checked = settings.StarterExchangeImportEnabled, Dock = DockStyle.Fill, AutoSize = true };
                var export = new CheckBox { Text = W1800Text.T("Export aktiv"), Checked = settings.StarterExchangeExportEnabled, Dock = DockStyle.Fill, AutoSize = true };
                var clubId = new TextBox { Text = settings.LocalClubId, Dock = DockStyle.Fill };
                var email = new TextBox { Text = settings.ReplyToEmail, Dock = DockStyle.Fill };
                layout.Controls.Add(enabled, 0, 0);
                layout.SetColumnSpan(enabled, 2);
                layout.Controls.Add(import, 0, 1);
                layout.SetColumnSpan(import, 2);
                layout.Controls.Add(export, 0, 2);
                layout.SetColumnSpan(export, 2);
                layout.Controls.Add(new Label { Text = W1800Text.T("Lokale Vereinskennung"), TextAlign = System.Drawing.ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 3);
                layout.Controls.Add(clubId, 1, 3);
                layout.Controls.Add(new Label { Text = W1800Text.T("Antwort-E-Mail"), TextAlign = System.Drawing.ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 4);
                layout.Controls.Add(email, 1, 4);
                var helpLabel = new Label { Text = W1800Text.T("Austausch-Hinweis"), Dock = DockStyle.Fill, AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
                layout.Controls.Add(helpLabel, 0, 5);
                layout.SetColumnSpan(helpLabel, 2);

                // With right-to-left flow, the button added first (cancel) ends up at the far
                // right and save sits to its left.
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                var save = MakeButton(W1800Text.T("Einstellungen speichern"), null, true);
                var cancel = MakeButton(W1800Text.T("Schließen"), null, false);
                cancel.Click += delegate { dialog.Close(); };
                save.Click += delegate
                {
                    settings.StarterExchangeEnabled = enabled.Checked;
                    settings.StarterExchangeImportEnabled = import.Checked;
                    settings.StarterExchangeExportEnabled = export.Checked;
                    // A blank or whitespace-only club id is replaced with a new 32-character GUID
                    // in "N" form, so a club id is always stored; any other value is trimmed.
                    settings.LocalClubId = string.IsNullOrWhiteSpace(clubId.Text) ? Guid.NewGuid().ToString("N") : clubId.Text.Trim();
                    settings.ReplyToEmail = email.Text.Trim();
                    // Settings are saved before the confirmation box and before the dialog closes.
                    // The message says menus are fully updated only the next time the main form is
                    // opened.
                    W1800Storage.SaveSettings(dataDirectory, settings);
                    W500Localization.ShowMessage("Die Erweiterungseinstellungen wurden gespeichert. Menüs werden nach dem nächsten Öffnen der Hauptmaske vollständig aktualisiert.", "Einstellungen gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    dialog.Close();
                };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(save);
                layout.Controls.Add(buttons, 0, 6);
                layout.SetColumnSpan(buttons, 2);
                dialog.Controls.Add(layout);
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }
    }
}
