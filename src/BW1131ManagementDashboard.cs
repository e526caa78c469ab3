/*
 * Stores a two-way startup animation choice in a key=value settings file, offers a dialog and an
 * embeddable panel to change it, supplies localized dashboard labels, and plays a fixed-length bow
 * animation. The animation is decoded frame by frame from an embedded zip of PNG images, with an
 * optional embedded WAV cue. ReadVariant and WriteVariant are the only paths to the stored choice.
 * CreateSelectionPanel calls them, and ShowSelector hosts that panel in a modal dialog. A
 * BW1113BowSplash is constructed, then Start is called once, then Advance is polled to get
 * CurrentFrame until Finished, and finally the object is disposed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Media;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>User-selectable startup variant.</summary>
    internal static class BW1131StartupOptions
    {
        /// <summary>
        /// Matched after trimming and without regard to case, so " splashvariant =1" also counts.
        /// </summary>
        internal const string SettingKey = "SplashVariant";
        /// <summary>
        /// Computed again on every access. SplashText reads its Language entry from this same file.
        /// </summary>
        internal static string DefaultSettingsPath { get { return Path.Combine(W1703DataSeparation.DataRoot(W400Edition.DataSubfolder), "dashboard-w5201.ini"); } }
        /// <summary>
        /// The last matching line wins. Only an exact "1" after trimming yields 1, so "2", "yes" or
        /// an empty value all give 0, as do a missing file and any read error.
        /// </summary>
        internal static int ReadVariant(string path)
        {
            try
            {
                if (!File.Exists(path)) return 0;
                int variant = 0;
                foreach (string line in File.ReadAllLines(path))
                {
                    // Splits at the first '=' only, so a value may itself contain '='.
                    int p = line.IndexOf('=');
                    if (p >= 0 && line.Substring(0, p).Trim().Equals(SettingKey, StringComparison.OrdinalIgnoreCase))
                        variant = line.Substring(p + 1).Trim() == "1" ? 1 : 0;
                }
                return variant;
            }
            catch { return 0; }
        }
        /// <summary>
        /// Throws for any value other than 0 or 1. The caller must handle IO failures, because
        /// nothing here catches them.
        /// </summary>
        internal static void WriteVariant(string path, int variant)
        {
            if (variant != 0 && variant != 1) throw new ArgumentOutOfRangeException("variant");
            // The full path is resolved first so that a bare file name still yields a folder to
            // create.
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            System.Collections.Generic.List<string> kept = new System.Collections.Generic.List<string>();
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path))
                {
                    int p = line.IndexOf('=');
                    // Every existing SplashVariant line is dropped, duplicates included. All other
                    // lines keep their order, and a single new entry is appended at the end.
                    if (p < 0 || !line.Substring(0, p).Trim().Equals(SettingKey, StringComparison.OrdinalIgnoreCase))
                        kept.Add(line);
                }
            kept.Add(SettingKey + "=" + variant.ToString());
            // Unique sibling temp file, replaced into place once fully written.
            string temp = Path.Combine(folder, ".bw1131-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllLines(temp, kept.ToArray(), new UTF8Encoding(false));
                // File.Replace swaps the finished temp file over an existing settings file; Move
                // is used when none exists yet. After success the temp file is gone, so the
                // finally block deletes it only when a step failed.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Indexed as [key][language]. The keys are 0 title, 1 label for variant 0, 2 label for
        /// variant 1, 3 hint, and 4 save-failure message. The columns run German, Russian, English,
        /// Dutch, French, Spanish, Portuguese, Greek.
        /// </summary>
        private static readonly string[][] Labels = new string[][] {
            new string[]{"Vorspann","Заставка","Intro","Intro","Animation d’ouverture","Animación de inicio","Animação de abertura","Εισαγωγική κίνηση"},
            new string[]{"Bisheriger Bogen-Vorspann (Standard)","Прежняя заставка с луком (по умолчанию)","Existing bow intro (default)","Bestaande boogintro (standaard)","Animation actuelle avec arc (par défaut)","Animación anterior con arco (predeterminada)","Animação anterior com arco (padrão)","Προηγούμενη εισαγωγή με τόξο (προεπιλογή)"},
            new string[]{"Neuer Kombi-Vorspann","Новая комбинированная заставка","New combined intro","Nieuwe gecombineerde intro","Nouvelle animation combinée","Nueva animación combinada","Nova animação combinada","Νέα συνδυασμένη εισαγωγή"},
            new string[]{"Gilt ab dem nächsten Start. Die Auswahl bleibt für diesen Arbeitsplatz gespeichert.","Применяется при следующем запуске. Выбор сохраняется для этого рабочего места.","Applies from the next start. The selection is saved for this workstation.","Geldt vanaf de volgende start. De keuze wordt voor deze werkplek opgeslagen.","S’applique au prochain démarrage. Le choix est enregistré pour ce poste.","Se aplica en el próximo inicio. La selección se guarda para este puesto.","Aplica-se no próximo início. A seleção fica guardada para este posto.","Ισχύει από την επόμενη εκκίνηση. Η επιλογή αποθηκεύεται για αυτή τη θέση εργασίας."},
            new string[]{"Die Auswahl konnte nicht gespeichert werden. Die bisherige Einstellung bleibt gültig.","Не удалось сохранить выбор. Прежняя настройка остаётся в силе.","The selection could not be saved. The previous setting remains in effect.","De keuze kon niet worden opgeslagen. De vorige instelling blijft gelden.","Le choix n’a pas pu être enregistré. Le réglage précédent reste actif.","No se pudo guardar la selección. Se mantiene la configuración anterior.","Não foi possível guardar a seleção. Mantém-se a definição anterior.","Δεν ήταν δυνατή η αποθήκευση. Παραμένει η προηγούμενη ρύθμιση."}};
        /// <summary>
        /// The language index is clamped to 0..7, so -1 gives German and 9 gives Greek. The key is
        /// not clamped and must be 0..4.
        /// </summary>
        internal static string Text(int key) { return Labels[key][Math.Max(0, Math.Min(7, W500Localization.CurrentIndex))]; }
        /// <summary>
        /// Picks the language from the settings file instead of W500Localization. Only keys 0 and 1
        /// exist.
        /// </summary>
        internal static string SplashText(int key)
        {
            string[][] texts = new string[][] {
                new string[]{"Sportschießen & Bogensport","Спортивная стрельба и стрельба из лука","Shooting sports & archery","Schietsport & boogsport","Tir sportif et tir à l’arc","Tiro deportivo y tiro con arco","Tiro desportivo e tiro com arco","Αθλητική σκοποβολή και τοξοβολία"},
                new string[]{"Entwickelt von einem Sportschützen, für Sportschützen.","Разработано стрелком для стрелков.","Developed by a sport shooter, for sport shooters.","Ontwikkeld door een sportschutter, voor sportschutters.","Développé par un tireur sportif, pour les tireurs sportifs.","Desarrollado por un tirador deportivo, para tiradores deportivos.","Desenvolvido por um atirador desportivo, para atiradores desportivos.","Αναπτύχθηκε από έναν αθλητή σκοποβολής, για αθλητές σκοποβολής."}};
            int index = 0;
            try
            {
                string[] lines = File.ReadAllLines(DefaultSettingsPath);
                // Without a LanguageSchema=2 line, stored values 1..5 belong to an older numbering
                // and are shifted up by one. For example, Language=2 maps to index 3 (Dutch) in
                // that case but to 2 (English) when the schema line is present.
                bool extended = Array.Exists(lines, delegate(string line) { return line.Trim().Equals("LanguageSchema=2", StringComparison.OrdinalIgnoreCase); });
                foreach (string line in lines)
                {
                    int p = line.IndexOf('=');
                    if (p < 0 || !line.Substring(0, p).Trim().Equals("Language", StringComparison.OrdinalIgnoreCase)) continue;
                    int value;
                    if (int.TryParse(line.Substring(p + 1).Trim(), out value))
                    {
                        if (!extended && value >= 1 && value <= 5) value += 1;
                        // The last parsable Language line wins. A missing file or any read error
                        // is caught and leaves index 0 (German).
                        index = Math.Max(0, Math.Min(7, value));
                    }
                }
            }
            catch { }
            return texts[key][index];
        }
        internal static void ShowSelector(IWin32Window owner) { ShowSelector(owner, DefaultSettingsPath); }
        internal static void ShowSelector(IWin32Window owner, string settingsFile)
        {
            Form dialog = new Form();
            dialog.Text = Text(0); dialog.StartPosition = FormStartPosition.CenterParent; dialog.ClientSize = new Size(680, 240);
            dialog.MinimumSize = new Size(480, 260); dialog.AutoScaleMode = AutoScaleMode.Dpi; dialog.MinimizeBox = false; dialog.MaximizeBox = false;
            TableLayoutPanel root = new TableLayoutPanel(); root.Dock = DockStyle.Fill; root.Padding = new Padding(12); root.ColumnCount = 1; root.RowCount = 2;
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 55f));
            root.Tag = "NO_LOCALIZE;NO_NUMBER";
            root.Controls.Add(CreateSelectionPanel(settingsFile), 0, 0);
            FlowLayoutPanel commandBar = new FlowLayoutPanel(); commandBar.Dock = DockStyle.Fill; commandBar.FlowDirection = FlowDirection.RightToLeft;
            // Unlike the other texts, this label goes through W500Localization.T rather than the
            // Labels table.
            Button closeButton = new Button(); closeButton.Text = W500Localization.T("Schließen"); closeButton.AutoSize = true; closeButton.MinimumSize = new Size(135, 40);
            closeButton.DialogResult = DialogResult.OK; closeButton.Tag = "NO_LOCALIZE;NO_NUMBER"; commandBar.Controls.Add(closeButton);
            // Enter and Esc both close through the same button. Nothing is saved on closing,
            // because the panel already persists each change.
            root.Controls.Add(commandBar, 0, 1); dialog.Controls.Add(root); dialog.AcceptButton = closeButton; dialog.CancelButton = closeButton;
            // The dialog is disposed even if showing it throws.
            try { W400ThemeManager.ShowDialogPrepared(dialog, owner); }
            finally { if (dialog != null) dialog.Dispose(); }
        }
        internal static Control CreateSelectionPanel(string settingsFile)
        {
            TableLayoutPanel panel = new TableLayoutPanel(); panel.Dock = DockStyle.Fill; panel.ColumnCount = 1; panel.RowCount = 3; panel.Padding = new Padding(10, 3, 10, 3);
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); panel.Tag = "NO_LOCALIZE;NO_NUMBER";
            Label label = new Label(); label.Text = Text(0); label.Dock = DockStyle.Fill; label.TextAlign = ContentAlignment.MiddleLeft; label.Tag = "NO_LOCALIZE;NO_NUMBER";
            ComboBox choices = new ComboBox(); choices.Name = "BW1131SplashVariant"; choices.Dock = DockStyle.Fill; choices.DropDownStyle = ComboBoxStyle.DropDownList; choices.Tag = "NO_LOCALIZE;NO_NUMBER";
            // saved tracks the value last known to be on disk. ReadVariant returns only 0 or 1, so
            // the index is always valid. The handler is attached afterwards, so this first
            // assignment does not trigger a write.
            choices.Items.Add(Text(1)); choices.Items.Add(Text(2)); int saved = ReadVariant(settingsFile); choices.SelectedIndex = saved;
            Label hint = new Label(); hint.Text = Text(3); hint.Dock = DockStyle.Fill; hint.TextAlign = ContentAlignment.MiddleLeft; hint.Tag = "NO_LOCALIZE;NO_NUMBER";
            // Saved immediately; the selection reverts if it cannot be saved.
            bool reverting = false;
            // Example: saved is 0 and the user picks 1, but the write fails. The index is set back
            // to 0, which re-enters this handler. The reverting flag makes that nested call return
            // at once, and then the error message is shown.
            choices.SelectedIndexChanged += delegate
            {
                if (reverting || choices.SelectedIndex == saved) return;
                try { WriteVariant(settingsFile, choices.SelectedIndex); saved = choices.SelectedIndex; }
                catch { reverting = true; choices.SelectedIndex = saved; reverting = false; MessageBox.Show(panel.FindForm(), Text(4), Text(0), MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            panel.Controls.Add(label, 0, 0); panel.Controls.Add(choices, 0, 1); panel.Controls.Add(hint, 0, 2); return panel;
        }
    }
    /// <summary>Shared dashboard labels. BW-00-00-85-Lj.</summary>
    internal static class BW1131DashboardText
    {
        /// <summary>
        /// Ordered like the Labels columns.
        /// </summary>
        private static readonly string[] ExitWords = new string[] { "Beenden","Выход","Exit","Afsluiten","Quitter","Salir","Sair","Έξοδος" };
        /// <summary>
        /// Clamped to the array bounds in both directions.
        /// </summary>
        internal static string Exit { get { return ExitWords[Math.Max(0, Math.Min(W500Localization.CurrentIndex, ExitWords.Length - 1))]; } }
        /// <summary>
        /// A null status is treated as empty.
        /// </summary>
        internal static string NetworkHeader(bool server, string status)
        {
            string value = status ?? "";
            // Client form: the code line, then the status on one line. CR and LF are each replaced
            // by a space, so "a\r\nb" becomes "a  b".
            if (!server) return "BW-00-00-84" + Environment.NewLine + value.Replace("\r", " ").Replace("\n", " ");
            string[] lines = value.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            // Server form: the first status line plus the code, then the second status line. Any
            // further lines are dropped.
            return lines[0] + " · BW-00-00-84" + Environment.NewLine + (lines.Length > 1 ? lines[1] : "");
        }
    }
    /// <summary>One 3.8-s full-window sequence. BW-00-00-85-Lj.</summary>
    internal sealed class BW1113BowSplash : IDisposable
    {
        /// <summary>
        /// The sequence counts as finished once the clock reaches DurationMs.
        /// </summary>
        internal const int DurationMs = 3800; internal const int ReleaseMs = 650; internal const int ImpactMs = 1700;
        /// <summary>
        /// The frame index is elapsed ms × 60 / 1000, capped at FrameCount − 1, which is 228.
        /// </summary>
        private const int FramesPerSecond = 60, FrameCount = 229; private const string Prefix = "ZenneRia.BWStart.";
        private Stream framesStream; private ZipArchive frames; private Stream soundStream; private SoundPlayer sound;
        /// <summary>
        /// frameIndex starts at -1 so that the constructor's LoadFrame(0) is not skipped as a
        /// repeat.
        /// </summary>
        private Bitmap frame; private bool started, stopped, disposed; private int frameIndex = -1;
        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// If opening the archive throws, it is closed and CurrentFrame stays null. The sound is
        /// then never loaded, so a caller can test CurrentFrame to decide whether to run the
        /// sequence.
        /// </summary>
        internal BW1113BowSplash()
        {
            try
            {
                framesStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenneRia.BWStart.Frames.zip");
                // leaveOpen is true, so CloseFrames disposes the resource stream separately.
                if (framesStream != null) frames = new ZipArchive(framesStream, ZipArchiveMode.Read, true);
                // Prepare the first image, not merely the archive, before the modal animation starts.
                LoadFrame(0);
            }
            catch { CloseFrames(); }
            // A missing audible cue must not prevent the complete visual sequence.
            if (frame != null)
            {
                try
                {
                    soundStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenneRia.BWStart.Sequence.wav");
                    if (soundStream != null) { sound = new SoundPlayer(soundStream); sound.Load(); }
                }
                catch { CloseSound(); }
            }
        }
        internal Image CurrentFrame { get { return frame; } }
        /// <summary>
        /// Before Start the clock reads 0, so this stays false until Start or Stop.
        /// </summary>
        internal bool Finished { get { return stopped || clock.ElapsedMilliseconds >= DurationMs; } }
        internal void Start()
        {
            // Runs once only. A stopped or disposed splash cannot be restarted.
            if (started || stopped || disposed) return; started = true; clock.Start();
            // A failed Play releases the audio, while the visual sequence continues.
            if (sound != null) { try { sound.Play(); } catch { CloseSound(); } }
        }
        // Returns true only when the decoded animation frame changes.
        internal bool Advance()
        {
            if (!started || stopped || disposed) return false;
            if (Finished) { Stop(); return false; }
            // Long arithmetic: 1000 ms gives frame 60, and 2500 ms gives frame 150.
            int target = (int)Math.Min((long)(FrameCount - 1), clock.ElapsedMilliseconds * FramesPerSecond / 1000L);
            return LoadFrame(target);
        }
        private bool LoadFrame(int index)
        {
            // Returns false without work when there is no archive or the index is already shown.
            if (frames == null || frameIndex == index) return false;
            try
            {
                // Entry names are zero-padded to three digits, so index 7 reads "bow-007.png". A
                // missing entry or a decode error keeps the current frame and returns false.
                ZipArchiveEntry entry = frames.GetEntry("bow-" + index.ToString("000", CultureInfo.InvariantCulture) + ".png");
                if (entry == null) return false;
                // The decoded image is copied into a standalone Bitmap so it stays valid after the
                // zip entry stream is closed.
                Bitmap next; using (Stream s = entry.Open()) using (Image img = Image.FromStream(s)) { next = new Bitmap(img); }
                // The new frame is published before the old one is disposed.
                Bitmap old = frame; frame = next; frameIndex = index; if (old != null) old.Dispose(); return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Repeated calls do nothing. Because the clock is stopped, Finished stays true through the
        /// stopped flag.
        /// </summary>
        internal void Stop()
        {
            if (stopped) return; stopped = true; clock.Stop();
            if (sound != null) { try { sound.Stop(); } catch { } }
        }
        private void CloseSound()
        {
            if (sound != null) { try { sound.Stop(); } catch { } sound.Dispose(); sound = null; }
            if (soundStream != null) { soundStream.Dispose(); soundStream = null; }
        }
        private void CloseFrames()
        {
            if (frames != null) { frames.Dispose(); frames = null; }
            if (framesStream != null) { framesStream.Dispose(); framesStream = null; }
        }
        /// <summary>
        /// disposed is set last, so the Stop call made here still runs. After disposal, Start and
        /// Advance do nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return; Stop(); CloseSound(); CloseFrames();
            if (frame != null) { frame.Dispose(); frame = null; }
            disposed = true;
        }
    }
}
