/*
 * Handles the main form's work with outside files and its startup. Club logos are looked up in the
 * club directory and drawn scaled into a rectangle. Flyer PDFs are opened, handed to WhatsApp
 * through the clipboard, or attached to an e-mail draft, with messages in the language named by
 * the flyer's parent folder. DPI helpers turn millimetres into pixels. Forwarding properties read
 * the edition settings. The constructor migrates, loads and seeds the data, builds the UI and
 * picks the first competition, and the dashboard methods prepare, save and release a reused
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Linq;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        private void ShowClubDirectory()
        {
            // The dialog and its save callback share this local reference, so the callback always
            // saves the AppData the dialog was opened with, even if the data field is replaced
            // while the dialog is open.
            AppData editorData = data;
            using (W31ClubDirectoryForm dialog = new W31ClubDirectoryForm(
                editorData,
                delegate { SaveDataEditorState(editorData); },
                readOnlyMode))
            {
                W400ThemeManager.ShowDialogPrepared(dialog, this);
            }
        }

        private System.Drawing.Image GetClubDirectoryLogo(string clubName)
        {
            // With no data or no directory list, match stays null and is passed on as null. Only
            // active records count, and names compare without regard to case. A null club name is
            // treated as empty, so it matches a record whose name is null or empty.
            ClubDirectoryRecord match = data == null || data.ClubDirectory == null
                ? null
                : data.ClubDirectory.FirstOrDefault(delegate(ClubDirectoryRecord candidate)
            {
                return candidate != null &&
                    candidate.Active &&
                    string.Equals(candidate.Name ?? "", clubName ?? "",
                        StringComparison.OrdinalIgnoreCase);
            });
            return W31ClubDirectoryTools.ImageFromRecord(match);
        }

        private void DrawClubDirectoryLogo(
            System.Drawing.Graphics graphics,
            System.Drawing.Image image,
            System.Drawing.RectangleF bounds)
        {
            // A null graphics or image, or an empty or negative rectangle, draws nothing rather
            // than dividing by zero or drawing off the bounds.
            if (graphics == null || image == null || bounds.Width <= 0f || bounds.Height <= 0f)
                return;
            // The smaller of the two ratios fits the whole image inside bounds and keeps its
            // aspect ratio. Example: bounds 100×50 and a 200×200 image give scale min(0.5, 0.25) =
            // 0.25, so the image is drawn at 50×50.
            float scale = Math.Min(bounds.Width / image.Width, bounds.Height / image.Height);
            float width = image.Width * scale;
            float height = image.Height * scale;
            // The leftover space is split evenly on both sides to centre the image. In the example
            // above, the x offset is (100 − 50) / 2 = 25 and the y offset is 0.
            System.Drawing.RectangleF target = new System.Drawing.RectangleF(
                bounds.Left + (bounds.Width - width) / 2f,
                bounds.Top + (bounds.Height - height) / 2f,
                width,
                height);
            graphics.DrawImage(image, target);
        }

        private static string NormalizeDocumentLanguage(string code)
        {
            // Null becomes "DE", and the rest is trimmed and upper-cased, so " en " is compared as
            // "EN". The result is always a spelling taken from DocumentLanguageCodes, or the "DE"
            // fallback.
            string normalized = (code ?? "DE").Trim().ToUpperInvariant();
            foreach (string supported in DocumentLanguageCodes)
            {
                if (string.Equals(supported, normalized, StringComparison.Ordinal))
                    return supported;
            }
            // Codes not in the list fall back to German. This includes an empty string, because
            // trimming leaves it empty and it matches nothing.
            return "DE";
        }

        private static string DocumentLanguageName(string code)
        {
            // The code is normalized first, so an unknown or null code shows as "Deutsch", like
            // "DE" itself.
            switch (NormalizeDocumentLanguage(code))
            {
                case "RU": return "Русский";
                case "EN": return "English";
                case "NL": return "Nederlands";
                case "FR": return "Français";
                case "ES": return "Español";
                case "PT": return "Português";
                case "EL": return "Ελληνικά";
                default: return "Deutsch";
            }
        }

        private static string ExternalDocumentVisibleFileName(string path, string languageCode)
        {
            // Returns the bare file name of path. The fallback name is used only when
            // Path.GetFileName returns null, which happens for a null path.
            return Path.GetFileName(path) ?? "BW-Dokument.pdf";
        }

        private static string ExternalDocumentLanguageFromPath(string path)
        {
            // The language comes from the name of the folder that holds the file. For example, a
            // flyer at …\EN\flyer.pdf yields "EN". Any other folder name yields "DE".
            return NormalizeDocumentLanguage(Path.GetFileName(Path.GetDirectoryName(path)));
        }

        private void OpenExternalDocument(string path)
        {
            // The language is worked out before the existence check, so that even the "not found"
            // message uses the flyer's own language.
            string languageCode = ExternalDocumentLanguageFromPath(path);
            if (!System.IO.File.Exists(path))
            {
                W500Localization.ShowMessage(
                    W500Localization.ProgramTextForLanguage(
                        "Das externe Dokument wurde nicht gefunden.", languageCode) +
                    "\n\n" + path,
                    W500Localization.ProgramTextForLanguage("Dokument", languageCode),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // UseShellExecute makes Windows open the file with the program registered for its
                // type, rather than starting the file as an executable.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(
                    W500Localization.ProgramTextForLanguage(
                        "Das externe Dokument konnte nicht geöffnet werden.", languageCode) +
                    "\n\n" + ex.Message,
                    W500Localization.ProgramTextForLanguage("Dokument", languageCode),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void ShareExternalFlyerViaWhatsApp(string path)
        {
            string languageCode = ExternalDocumentLanguageFromPath(path);
            if (!System.IO.File.Exists(path))
            {
                W500Localization.ShowMessage(
                    W500Localization.ProgramTextForLanguage(
                        "Der externe Flyer wurde nicht gefunden.", languageCode) +
                    "\n\n" + path,
                    "WhatsApp",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Kind 0 is the short one-line description, which is placed next to the file as text.
            string shareText = DocumentShareText(languageCode, 0);
            try
            {
                DataObject payload = new DataObject();
                // The file drop and the Unicode text go into one DataObject, so a single paste in
                // the target chat can supply both the attachment and the caption.
                payload.SetData(DataFormats.FileDrop, true, new string[] { path });
                payload.SetData(DataFormats.UnicodeText, true, shareText);
                // Passing true keeps the data on the clipboard after this application exits, so
                // the user can paste later.
                Clipboard.SetDataObject(payload, true);
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(
                    W500Localization.ProgramTextForLanguage(
                        "Der Flyer konnte nicht in die Zwischenablage gelegt werden.", languageCode) +
                    "\n\n" + ex.Message,
                    "WhatsApp",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // Opens an Explorer window with the flyer selected. Its failure is ignored because the
            // clipboard already holds everything needed, and the instructions below still apply.
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); }
            catch { }
            W500Localization.ShowMessage(
                W500Localization.ProgramTextForLanguage(
                    "Der Flyer und der Begleittext liegen in der Windows-Zwischenablage. BW stellt dabei selbst keine Internetverbindung her.\n\n" +
                    "1. WhatsApp außerhalb von BW öffnen.\n" +
                    "2. Gewünschten Chat auswählen.\n" +
                    "3. Strg+V drücken und den Versand bestätigen.",
                    languageCode),
                W500Localization.ProgramTextForLanguage("1. Per WhatsApp senden", languageCode),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private void ShareExternalFlyerViaEmail(string path)
        {
            string languageCode = ExternalDocumentLanguageFromPath(path);
            if (!System.IO.File.Exists(path))
            {
                W500Localization.ShowMessage(
                    W500Localization.ProgramTextForLanguage(
                        "Der externe Flyer wurde nicht gefunden.", languageCode) +
                    "\n\n" + path,
                    "E-Mail",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Drafts go to a "Versand-Entwuerfe" folder under the edition's data root. The
                // path is passed through the storage-policy check, and the path that check returns
                // is the one used.
                string draftRoot = W1703DataSeparation.ValidateLocalCStoragePolicy(
                    Path.Combine(W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder), "Versand-Entwuerfe"),
                    "lokale Flyer-Versandentwürfe");
                System.IO.Directory.CreateDirectory(draftRoot);
                // The .eml name carries the local time down to the second, so drafts made at
                // different times do not overwrite one another.
                string draftFile = W1703DataSeparation.ValidateLocalCStoragePolicy(
                    Path.Combine(draftRoot, "BW-Flyer-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".eml"),
                    "lokaler Flyer-E-Mail-Entwurf");
                // Kind 1 is the subject line and kind 2 the letter body, both in the flyer's
                // language.
                string subject = DocumentShareText(languageCode, 1);
                string introduction = DocumentShareText(languageCode, 2);
                string attachmentName = ExternalDocumentVisibleFileName(path, languageCode);
                // The same draft writer serves the starter exchange and the invitations.
                W1800Mail.WriteDraft(draftFile, "", subject, introduction, new string[] { path }, new string[] { attachmentName });
                // Opening the .eml file through the shell hands it to the default mail program as
                // a new draft.
                Process.Start(new ProcessStartInfo(draftFile) { UseShellExecute = true });
                W500Localization.ShowMessage(
                    W500Localization.ProgramTextForLanguage(
                        "Das Standard-E-Mail-Programm wurde mit einem neuen Entwurf und dem Flyer als PDF-Anlage geöffnet.",
                        languageCode),
                    W500Localization.ProgramTextForLanguage("2. Per E-Mail senden", languageCode),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure in the draft path leads here. The flyer is put on the clipboard, and
                // a mailto link with only an escaped subject is opened. The original error is
                // added to the message so the cause is not lost.
                try
                {
                    DataObject payload = new DataObject();
                    payload.SetData(DataFormats.FileDrop, true, new string[] { path });
                    Clipboard.SetDataObject(payload, true);
                    // EscapeDataString percent-encodes spaces, dashes and non-ASCII letters in the
                    // subject, so the mailto URI stays valid in every language.
                    Process.Start(new ProcessStartInfo("mailto:?subject=" + Uri.EscapeDataString(DocumentShareText(languageCode, 1))) { UseShellExecute = true });
                    W500Localization.ShowMessage(
                        W500Localization.ProgramTextForLanguage(
                            "Der E-Mail-Entwurf wurde ohne automatische Anlage geöffnet. Der Flyer liegt als Datei in der Zwischenablage und kann mit Strg+V eingefügt werden.",
                            languageCode) + "\n\n" + ex.Message,
                        W500Localization.ProgramTextForLanguage("2. Per E-Mail senden", languageCode),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                catch (Exception fallbackEx)
                {
                    // Reached only when the fallback itself fails as well, for example when
                    // neither the clipboard nor the mailto handler can be used.
                    W500Localization.ShowMessage(
                        W500Localization.ProgramTextForLanguage(
                            "Der E-Mail-Entwurf konnte nicht geöffnet werden.", languageCode) +
                        "\n\n" + fallbackEx.Message,
                        W500Localization.ProgramTextForLanguage("2. Per E-Mail senden", languageCode),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
        }

        private static string DocumentShareText(string languageCode, int kind)
        {
            // The column is the position of the normalized code in DocumentLanguageCodes, so the
            // eight entries in each row below must follow that array's order. A code missing from
            // the array, which can only be the "DE" fallback, takes column 0.
            int index = Array.IndexOf(DocumentLanguageCodes, NormalizeDocumentLanguage(languageCode));
            if (index < 0)
                index = 0;
            // Rows are the kinds: 0 is the short description, 1 the subject and 2 the letter body.
            // Each row has one entry per supported language.
            string[][] values = new string[][]
            {
                new string[] {
                    "BW - Bogen- und Armbrust-Wettkampfmanager: aktueller Flyer ohne Preisliste.",
                    "BW — менеджер соревнований по стрельбе из лука и арбалета: актуальный флаер без прайс-листа.",
                    "BW - Archery and Crossbow Competition Manager: current flyer without a price list.",
                    "BW - Boog- en kruisboogwedstrijdmanager: actuele flyer zonder prijslijst.",
                    "BW - Gestionnaire de compétitions de tir à l’arc et à l’arbalète : dépliant actuel sans liste de prix.",
                    "BW - Gestor de competiciones de tiro con arco y ballesta: folleto actual sin lista de precios.",
                    "BW - Gestor de competições de tiro com arco e besta: folheto atual sem tabela de preços.",
                    "BW - Διαχειριστής αγώνων τοξοβολίας και βαλλίστρας: τρέχον φυλλάδιο χωρίς τιμοκατάλογο."
                },
                new string[] {
                    "BW - Bogen- und Armbrust-Wettkampfmanager - aktueller Flyer",
                    "BW — менеджер соревнований по стрельбе из лука и арбалета — актуальный флаер",
                    "BW - Archery and Crossbow Competition Manager - current flyer",
                    "BW - Boog- en kruisboogwedstrijdmanager - actuele flyer",
                    "BW - Gestionnaire de compétitions de tir à l’arc et à l’arbalète - dépliant actuel",
                    "BW - Gestor de competiciones de tiro con arco y ballesta - folleto actual",
                    "BW - Gestor de competições de tiro com arco e besta - folheto atual",
                    "BW - Διαχειριστής αγώνων τοξοβολίας και βαλλίστρας - τρέχον φυλλάδιο"
                },
                new string[] {
                    "Guten Tag,\r\n\r\nim Anhang befindet sich der aktuelle Flyer ohne Preisliste zu BW - Bogen- und Armbrust-Wettkampfmanager. BW-2.0.0.0 ist ein 45-Tage-Demo. Die ergänzende Android-Trainings-App BM ist ebenfalls als 45-Tage-Demo verfügbar.\r\n\r\nViele Grüße",
                    "Здравствуйте!\r\n\r\nВо вложении находится актуальный флаер без прайс-листа о BW — менеджере соревнований по стрельбе из лука и арбалета. BW-2.0.0.0 — 45-дневная демоверсия. Дополнительное приложение для тренировок BM на Android также доступно в виде 45-дневной демоверсии.\r\n\r\nС уважением",
                    "Hello,\r\n\r\nAttached is the current flyer without a price list for BW - Archery and Crossbow Competition Manager. BW-2.0.0.0 is a 45-day demo. The companion Android training app BM is also available as a 45-day demo.\r\n\r\nKind regards",
                    "Goedendag,\r\n\r\nbijgevoegd vindt u de actuele flyer zonder prijslijst voor BW - Boog- en kruisboogwedstrijdmanager. BW-2.0.0.0 is een demo van 45 dagen. De aanvullende Android-trainingsapp BM is ook beschikbaar als demo van 45 dagen.\r\n\r\nMet vriendelijke groet",
                    "Bonjour,\r\n\r\nveuillez trouver ci-joint le dépliant actuel sans liste de prix pour BW - Gestionnaire de compétitions de tir à l’arc et à l’arbalète. BW-2.0.0.0 est une démo de 45 jours. L’application d’entraînement complémentaire BM pour Android est également disponible en démo de 45 jours.\r\n\r\nCordialement",
                    "Buenos días,\r\n\r\nse adjunta el folleto actual sin lista de precios de BW - Gestor de competiciones de tiro con arco y ballesta. BW-2.0.0.0 es una demo de 45 días. La aplicación de entrenamiento complementaria BM para Android también está disponible como demo de 45 días.\r\n\r\nUn saludo",
                    "Bom dia,\r\n\r\nsegue em anexo o folheto atual sem tabela de preços do BW - Gestor de competições de tiro com arco e besta. O BW-2.0.0.0 é uma demonstração de 45 dias. A aplicação de treino complementar BM para Android também está disponível como demonstração de 45 dias.\r\n\r\nCom os melhores cumprimentos",
                    "Γεια σας,\r\n\r\nΣτο συνημμένο θα βρείτε το τρέχον φυλλάδιο χωρίς τιμοκατάλογο για το BW - Διαχειριστή αγώνων τοξοβολίας και βαλλίστρας. Το BW-2.0.0.0 είναι δοκιμαστική έκδοση 45 ημερών. Η συμπληρωματική εφαρμογή προπόνησης BM για Android είναι επίσης διαθέσιμη ως δοκιμαστική έκδοση 45 ημερών.\r\n\r\nΜε φιλικούς χαιρετισμούς"
                }
            };
            // Kind is clamped into 0…2, so −1 gives the description and 5 gives the letter body,
            // instead of throwing.
            return values[Math.Max(0, Math.Min(kind, values.Length - 1))][index];
        }

        private void OpenExternalDocumentFolder(string languageCode)
        {
            try
            {
                // The language is normalized before it is passed to the updater, so an unknown
                // code opens the German folder.
                string folder = W6328DocumentUpdater.OpenDocumentFolderPath(NormalizeDocumentLanguage(languageCode));
                if (!System.IO.Directory.Exists(folder))
                    throw new DirectoryNotFoundException(folder);
                Process.Start("explorer.exe", "\"" + folder + "\"");
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(
                    W500Localization.ProgramText("Der Dokumentordner konnte nicht geöffnet werden.") +
                    "\n\n" + ex.Message,
                    "Dokumentordner öffnen",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Looks for a usable DPI in order: the control itself, then its form, then any open,
        /// undisposed form with a handle, then the screen's device context. A value only counts
        /// when it is above zero.
        /// </summary>
        internal static int W2309DeviceDpi(System.Windows.Forms.Control control)
        {
            if (control != null)
            {
                // A DPI is read only once a handle exists, because before that the control is not
                // yet tied to a monitor.
                if (control.IsHandleCreated && control.DeviceDpiOrZero() > 0)
                    return control.DeviceDpiOrZero();
                Form owner = control as Form ?? control.FindForm();
                if (owner != null && owner.IsHandleCreated && owner.DeviceDpiOrZero() > 0)
                    return owner.DeviceDpiOrZero();
            }
            foreach (Form form in Application.OpenForms)
            {
                if (form != null && !form.IsDisposed && form.IsHandleCreated && form.DeviceDpiOrZero() > 0)
                    return form.DeviceDpiOrZero();
            }
            try
            {
                using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                    return Math.Max(96, (int)Math.Round(graphics.DpiX, MidpointRounding.AwayFromZero));
            }
            catch
            {
                // If the screen context cannot be created, 96 is used as the standard Windows DPI.
                return 96;
            }
        }

        internal static int W2309LogicalMillimetres(Control control, double millimetres)
        {
            int dpi = W2309DeviceDpi(control);
            // One inch is 25.4 mm, so pixels = mm × dpi / 25.4, rounded half away from zero and
            // never negative. Example: 10 mm gives 960 / 25.4 ≈ 37.8 → 38 at 96 dpi, and 1440 /
            // 25.4 ≈ 56.7 → 57 at 144 dpi.
            return Math.Max(0, (int)Math.Round(millimetres * dpi / 25.4,
                MidpointRounding.AwayFromZero));
        }

        internal static int W2309LogicalMillimetres(double millimetres)
        {
            // The same conversion at a fixed 96 dpi, for callers with no control. Example: 5 mm
            // gives 480 / 25.4 ≈ 18.9 → 19.
            return Math.Max(0, (int)Math.Round(millimetres * 96.0 / 25.4,
                MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// These properties only forward the edition settings, so every edition-dependent choice in
        /// the form reads from one place.
        /// </summary>
        private static bool HasTimeLimit { get { return W1703EditionConfig.TimeLimited; } }
        private static bool CertificateCreatorEnabled { get { return W1703EditionConfig.CertificateCreatorEnabled; } }
        private static bool CertificateLeftLogoEditable { get { return W1703EditionConfig.CertificateLeftLogoEditable; } }
        private static bool CertificateRightLogoEditable { get { return W1703EditionConfig.CertificateRightLogoEditable; } }
        private static string PersonalizedUser { get { return W1703EditionConfig.DashboardPersonalizedUser; } }
        private static string EditionText { get { return W1703EditionConfig.EditionText; } }
        private static string LeftLogoFile { get { return W1703EditionConfig.LeftLogoFile; } }
        private static string RightLogoFile { get { return W1703EditionConfig.DefaultRightLogoFile; } }
        private static string RightLogoTooltip { get { return W1703EditionConfig.RightLogoTooltip; } }
        private static string LicenseClub { get { return W1703EditionConfig.FixedName; } }
        private static string DataSubfolder { get { return W1703EditionConfig.DataSubfolder; } }
        private static string LegacyDataSubfolder { get { return W1703EditionConfig.LegacyDataSubfolder; } }
        private static bool HostClubEditable { get { return W1703EditionConfig.HostClubEditable; } }
        private static string FixedHostClub { get { return W1703EditionConfig.FixedHostClub; } }
        private static bool DirectorEditable { get { return W1703EditionConfig.DirectorEditable; } }
        private static string FixedDirector { get { return W1703EditionConfig.FixedDirector; } }
        private static string SoftwareClubId { get { return W1703EditionConfig.SoftwareOrganizationId; } }
        private bool readOnlyMode
        {
            // Read-only holds if any of three sources says so: the license flag, a deactivated
            // license move, or a client-role edition whose client writes are not allowed. The
            // setter changes only the license flag, so setting false does not clear the other two.
            get { return licenseReadOnlyMode || W1101LicenseMove.IsDeactivated || (W1703EditionConfig.RequiresClientRole && !W6100MultiUser.ClientWritesAllowed); }
            set { licenseReadOnlyMode = value; }
        }

        public MainForm() : this(false)
        {
        }

        private string dataLoadFailure = "";
        private string catalogLoadFailure = "";
        private string selectedCompetitionIdForDelete = "";
        private readonly ToolTip fieldToolTip = new ToolTip();
        private readonly List<TextBox> seriesValueInputs = new List<TextBox>();
        private string participantBirthDate = "";
        private string participantGender = "";
        /// <summary>
        /// A new participant starts in the open scoring class until another class is picked.
        /// </summary>
        private string participantValueClass = "Offene Wertung";
        private string participantExecution = "";
        private string participantSight = "";
        private string participantTeam = "";
        private string currentStatusText = CopyrightText;
        private readonly List<Control> editControls = new List<Control>();
        private readonly Dictionary<Control, bool> w1101PausedControls = new Dictionary<Control, bool>();
        private System.DateTime w1101LastLicenseEvaluation = System.DateTime.MinValue;
        private readonly Dictionary<string, DisciplineProfile> disciplines =
            new Dictionary<string, DisciplineProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These start at −1, a value no real count can have, so they never equal the first real
        /// layout.
        /// </summary>
        private int lastSeriesColumnCount = -1;
        private int lastSeriesInputCount = -1;
        private string lastSeriesLabelSignature = "";
        /// <summary>
        /// Field initializers run before the constructor body, so this path is already set when the
        /// constructor checks and migrates the data files.
        /// </summary>
        private readonly string sharedDataFile = W1703DataSeparation.SharedFile(W1703EditionConfig.DataSubfolder);
        private string w1805ParticipantSnapshot = "";

        internal MainForm(bool dashboardRouteHostMode)
        {
            this.dashboardRouteHostMode = dashboardRouteHostMode;
            // The active profile identifiers are validated before any data path is built from
            // them.
            W1703DataSeparation.ValidateActiveProfileIdentifiers();
            // Während Datenstand, Konfiguration und Benutzeroberfläche gemeinsam
            // aufgebaut werden, dürfen Eingabeereignisse keine Sicherung auslösen.
            dirtyTrackingEnabled = false;
            string productRoot = W1703DataSeparation.ProductRoot;
            string migrationError = "";
            // A failed migration is recorded rather than thrown. The form still opens, but in the
            // write-blocked branch further down.
            try { MigrateW343DataToW400(productRoot, LegacyDataSubfolder, DataSubfolder); }
            catch (Exception ex) { migrationError = ex.Message; }

            dataDirectory = W1703DataSeparation.DataRoot(DataSubfolder);
            dataFile = W1703DataSeparation.WCompetitionFile(DataSubfolder);
            // This is worked out before MigrateLegacy, so it reflects whether the separated files
            // existed before the migration could create them.
            bool needsSeparatedSeed = !File.Exists(dataFile) || !File.Exists(sharedDataFile);
            W1703DataSeparation.MigrateLegacy(Path.Combine(dataDirectory, "wettkaempfe.xml"), dataFile, sharedDataFile);
            W6100MultiUser.Initialize(dataFile, sharedDataFile);
            if (needsSeparatedSeed)
                W6100MultiUser.ReloadServerDataFromDiskAfterMigration();
            licenseFile = Path.Combine(dataDirectory, "lizenz-w1703.dat");

            Directory.CreateDirectory(dataDirectory);
            // Localization is set up before the catalogs and data are loaded, so any messages they
            // show can already be translated.
            W500Localization.Initialize(dataDirectory, W500Localization.CurrentIndex);
            BuildDisciplineProfiles();
            if (string.IsNullOrWhiteSpace(migrationError))
            {
                LoadData();
            }
            else
            {
                // After a failed migration, the form works on an empty, normalized AppData and
                // blocks writing, so the untouched old data cannot be overwritten by an empty
                // state.
                dataWriteBlocked = true;
                dataLoadFailure = migrationError;
                data = new AppData();
                NormalizeLoadedData(data);
                W500Localization.ShowMessage(
                    "Die einmalige Kopie des bisherigen BW-Datenstandes in den neuen stabilen BW-Datenordner ist fehlgeschlagen.\r\n\r\n" +
                    "Der alte Datenordner wurde nicht verändert. Der neue Datenstand bleibt schreibgesperrt.\r\n\r\n" +
                    migrationError,
                    "Datenübernahme abgebrochen",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            EvaluateLicense();
            InitializeW6400Operations();
            // Layout is suspended while all the controls are built. ResumeLayout(false) runs even
            // if building throws, and leaves the layout pass to later steps.
            this.SuspendLayout();
            try
            {
                InitializeForm();
            }
            finally
            {
                this.ResumeLayout(false);
            }

            // The catalog load failure is shown only once the form is visible, so the message has
            // a displayed owner window.
            this.Shown += delegate
            {
                ShowCatalogLoadFailureIfAny();
            };
            W500Localization.LanguageChanged += HandleLanguageChanged;
            // The handler is removed on close, so a closed form is no longer called when the
            // language changes.
            FormClosed += delegate { W500Localization.LanguageChanged -= HandleLanguageChanged; };
            W400ThemeManager.StartWatcher();
            if (!dashboardRouteHostMode)
                RefreshHistory();
            // In read-only mode no new competition can be created, so the newest saved one (by
            // Date) is shown instead. Otherwise a fresh competition is started.
            if (readOnlyMode && data.Competitions.Count > 0)
            {
                current = data.Competitions.OrderByDescending(x => x.Date).First();
                LoadCurrentToControls();
            }
            else
            {
                NewCompetition(false);
            }
            ApplyLicenseStateToUi();
            StartW6100Synchronization();
            // The flag is cleared after setup, so loading and filling the controls do not leave
            // the form with pending changes.
            hasUnsavedChanges = false;
            UpdateStatus(CopyrightText);
            if (!dashboardRouteHostMode)
                PrepareForFirstDisplay();
        }

        private void BuildDisciplineProfiles()
        {
            // The dictionary is cleared first, so catalog entries removed since the last build do
            // not survive.
            disciplines.Clear();
            // Alle Einträge stammen ausschließlich aus den externen Katalogdateien.
            LoadExternalDisciplineCatalogs();
        }

        internal void EnableDashboardReuse()
        {
            // Marks this instance as one the dashboard keeps and reuses, rather than a one-off
            // window.
            dashboardReusableInstance = true;
        }

        /// <summary>
        /// Run by the dashboard each time it has shown this host as the main workspace: lays out
        /// BW-01 … BW-05 once, lists the saved competitions, and goes to the section that a route
        /// asked for (3.1 … 3.3).
        /// </summary>
        internal void PrepareDashboardWorkspace()
        {
            PrepareForFirstDisplay();
            RefreshHistory();
            Tuple<Control, string> section = dashboardRequestedSection;
            // The request is cleared before navigating, so each routed section is visited once.
            // Later calls without a new request only refresh the layout and history.
            dashboardRequestedSection = null;
            if (section != null) W1805GoTo(section.Item1, section.Item2);
        }

        internal bool DashboardWorkspaceRequested
        {
            // True while a section request is waiting to be handled by PrepareDashboardWorkspace.
            get { return dashboardRequestedSection != null; }
        }

        /// <summary>
        /// Schließt noch nicht explizit gespeicherte Bearbeitungen dieses
        /// Wettkampfs in seinen bestehenden Historieneintrag. Ein im
        /// Schützenformular offen eingegebener Datensatz wird dabei als
        /// Entwurf dieses Wettkampfs gesichert.
        /// </summary>
        internal bool TryPrepareDashboardShutdown(out string failureMessage)
        {
            failureMessage = "";
            // A disposed or read-only form has nothing it may save, so shutdown is allowed to go
            // ahead.
            if (this.IsDisposed || this.Disposing || readOnlyMode)
                return true;

            bool hasDraft = W1805HasParticipantDraft();
            if (!hasDraft && !hasUnsavedChanges)
                return true;

            try
            {
                // Changes without a current competition have nowhere to go, so this is reported as
                // a failure rather than ignored.
                if (current == null)
                    throw new InvalidOperationException(
                        "Der geänderte Wettkampf ist nicht mehr verfügbar und kann deshalb nicht sicher gespeichert werden.");
                if (hasDraft)
                    PersistParticipantDraftForDashboardShutdown();
                // The flag is read again after the draft has been saved, so a change made while
                // saving the draft is also written.
                if (hasUnsavedChanges)
                    PersistCurrentSilently(true);
                // Both conditions are checked again after saving. If either the draft or unsaved
                // changes remain, the save silently missed something, and this becomes a failure
                // message instead of a lost edit.
                if (W1805HasParticipantDraft() || hasUnsavedChanges)
                    throw new InvalidOperationException(
                        "Die offenen Eingaben konnten nicht vollständig als Entwurf gespeichert werden.");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception becomes a false result with its message, so the dashboard can
                // decide whether to stop the shutdown.
                failureMessage = ex.Message;
                return false;
            }
        }

        internal void ReleaseDashboardReusableInstance()
        {
            dashboardReusableInstance = false;
            // The sync timer is stopped and disposed, so it cannot fire on a disposed form.
            if (w6100SyncTimer != null)
            {
                w6100SyncTimer.Stop();
                w6100SyncTimer.Dispose();
                w6100SyncTimer = null;
            }
            // The lock on the selected participant is released, so other users can edit that
            // participant.
            if (current != null && !string.IsNullOrWhiteSpace(selectedParticipantId))
                W6100MultiUser.ReleaseParticipantLock(current.Id, selectedParticipantId);
            W500Localization.LanguageChanged -= HandleLanguageChanged;
            // The reuse flag is cleared first, then the form is disposed.
            base.Dispose();
        }

        private void AddProfile(DisciplineProfile profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            // Each profile is validated before it is stored. A later profile with the same key
            // replaces the earlier one.
            BW0300ValidateProfile(profile);
            disciplines[BuildDisciplineKey(profile.Federation, profile.WeaponType, profile.Code)] = profile;
        }

        private static string BuildDisciplineKey(string federation, string weaponType, string code)
        {
            // Each part is trimmed and brought to Unicode form C, so the same text typed with
            // composed or decomposed accents gives the same key.
            string cleanFederation = (federation ?? "").Trim().Normalize(NormalizationForm.FormC);
            string cleanWeaponType = (weaponType ?? "").Trim().Normalize(NormalizationForm.FormC);
            string cleanCode = (code ?? "").Trim().Normalize(NormalizationForm.FormC);
            // A part that is empty, or that contains the "|" separator, would make keys ambiguous,
            // so it is rejected as invalid catalog data.
            if (cleanFederation.Length == 0 || cleanWeaponType.Length == 0 || cleanCode.Length == 0 ||
                cleanFederation.Contains("|") || cleanWeaponType.Contains("|") || cleanCode.Contains("|"))
                throw new InvalidDataException("Ungültiger Katalogschlüssel.");
            // Example: federation "A", weapon "B" and code "C" give "A|B|C". The dictionary
            // compares keys without regard to case, so "a|b|c" is the same key.
            return cleanFederation + "|" + cleanWeaponType + "|" + cleanCode;
        }
    }
}
