using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// The activation assistant of the licence centre: it explains the steps to a full version,
    /// shows the installation id to send with the order and reads the personal .bwliz file the
    /// customer receives. The checks themselves are W6320Activation's.
    /// </summary>
    internal static class W2000ActivationUi
    {
        internal static string Title
        {
            get { return W500Localization.ProgramText("BW-Aktivierung"); }
        }

        /// <summary>
        /// Contact data from a licence for display: for a name (singleLine) the lines are joined
        /// with spaces, otherwise line breaks become Windows line breaks. Surrounding blanks go.
        /// </summary>
        internal static string ContactValue(bool singleLine, string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            string[] lines = value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++) lines[i] = lines[i].Trim();
            string joined = string.Join(singleLine ? " " : Environment.NewLine, Array.FindAll(lines, line => line.Length > 0));
            return joined.Trim();
        }

        /// <summary>
        /// Reads a .bwliz chosen by the user. The caller shows the result's message.
        /// </summary>
        internal static W6320ActivationImportResult ImportLicense(IWin32Window owner, string path)
        {
            return W6320Activation.ImportFile(path);
        }

        internal static void Show(Form owner)
        {
            W6320Activation.Refresh();
            using (Form dialog = new Form
            {
                Text = Title, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(760, 420), MinimumSize = new Size(640, 380),
                AutoScaleMode = AutoScaleMode.Dpi
            })
            {
                FlowLayoutPanel panel = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                    WrapContents = false, AutoScroll = true, Padding = new Padding(18)
                };
                Label status = new Label
                {
                    AutoSize = true, MaximumSize = new Size(700, 0),
                    Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                    Text = W1130ActivationGuide.LicenseCenterStatusText()
                };
                panel.Controls.Add(status);
                panel.Controls.Add(new Label
                {
                    AutoSize = true, MaximumSize = new Size(700, 0), Margin = new Padding(0, 12, 0, 12),
                    Text = W500Localization.ProgramText("So wird BW zur Vollversion: 1. Die Installationskennung unten kopieren. 2. Sie mit Verein und Ansprechpartner bei der Bestellung angeben. 3. Die erhaltene persönliche Freischaltdatei (.bwliz) hier einlesen. Die Daten der Demo bleiben dabei unverändert erhalten.")
                });
                TextBox id = new TextBox
                {
                    ReadOnly = true, Width = 600, Font = new Font("Consolas", 12F),
                    Text = W6320ProLicense.InstallationId
                };
                panel.Controls.Add(id);
                Button copy = new Button { Text = W500Localization.ProgramText("Kopieren"), AutoSize = true };
                copy.Click += delegate { if (!string.IsNullOrEmpty(id.Text)) Clipboard.SetText(id.Text); };
                panel.Controls.Add(copy);
                Button import = new Button
                {
                    Text = W500Localization.ProgramText("Freischaltdatei (.bwliz) einlesen"), AutoSize = true,
                    Margin = new Padding(3, 14, 3, 3),
                    Enabled = W1703InstalledRole.IsW1 && !W1101LicenseMove.IsDeactivated && !W1101RoleSetup.RoleChangePending
                };
                import.Click += delegate
                {
                    using (OpenFileDialog open = new OpenFileDialog { Filter = "BW (*.bwliz)|*.bwliz", CheckFileExists = true, Multiselect = false })
                    {
                        if (open.ShowDialog(dialog) != DialogResult.OK) return;
                        W6320ActivationImportResult result = ImportLicense(dialog, open.FileName);
                        W500Localization.ShowMessage(dialog, result.Message, Title, MessageBoxButtons.OK,
                            result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                        status.Text = W1130ActivationGuide.LicenseCenterStatusText();
                        if (result.Success) dialog.Close();
                    }
                };
                panel.Controls.Add(import);
                Button close = new Button { Text = W500Localization.ProgramText("Schließen"), AutoSize = true, DialogResult = DialogResult.Cancel };
                panel.Controls.Add(close);
                dialog.CancelButton = close;
                dialog.Controls.Add(panel);
                W400ThemeManager.ShowDialogPrepared(dialog, owner);
            }
        }
    }
}
