/*
 * Shows the club invitation and communication hub, along with a smaller sub-menu for exchanging
 * starter lists. The hub only opens when the communication settings loaded from the data directory
 * are enabled. It pairs a left-hand column of seven menu buttons, each opening another dialog,
 * with a grid summarising every stored invitation campaign. The grid is rebuilt from the in-memory
 * campaign list each time the dialog is shown or reactivated, so changes made in the sub-dialogs
 * appear once they close.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        private void ShowW2007InvitationCenter()
        {
            // The settings are reloaded from disk on every call. If they are disabled, the user
            // may open the settings, but the method returns either way, so the hub must be opened
            // again after enabling.
            if (!W2007CommunicationStorage.Load(dataDirectory).Enabled)
            {
                if (W500Localization.ShowMessage("Der Bereich 8.0 ist derzeit deaktiviert. Einstellungen jetzt öffnen?", "8.0", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) ShowW2007CommunicationSettings();
                return;
            }
            // The using block disposes the form and all its controls once the modal dialog
            // returns.
            using (Form form = new Form())
            {
                form.Text = "8.0 " + W2007Text.T("Einladungen und Vereinskommunikation") + " – " + W400Edition.VersionText;
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(1180, 760);
                form.MinimumSize = new Size(940, 620);
                // The grid has a 72 px header row, a stretching content row and a 62 px button
                // row. The menu takes 42% of the width and the campaign table 58%.
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(16) };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
                Label title = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 12F, FontStyle.Bold), Text = "8.0 " + W2007Text.T("Einladungen und Vereinskommunikation") + "\r\n" + W500Localization.ProgramText("Persönliche Einladungen, PDF, Übergabe an das Standard-Mailprogramm und Rückmeldungen."), Tag = "NO_LOCALIZE" };
                layout.Controls.Add(title, 0, 0); layout.SetColumnSpan(title, 2);
                TableLayoutPanel menu = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Margin = new Padding(0), Padding = new Padding(0) };
                menu.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // Each of the seven rows gets one seventh of the height (100 / 7 ≈ 14.285714), one
                // row per button below.
                for (int i = 0; i < 7; i++) menu.RowStyles.Add(new RowStyle(SizeType.Percent, 14.285714F));
                Button newInvitation = W2007Button("8.1–8.4 " + W2007Text.T("Neue Einladung erstellen"), true, delegate { ShowW2007InvitationWizard(); });
                Button directory = W2007Button("8.2 " + W2007Text.T("Vereinsverzeichnis und Kontaktdaten"), false, delegate { ShowClubDirectory(); });
                Button status = W2007Button("8.5 " + W2007Text.T("Versandstatus und Rückmeldungen"), false, delegate { ShowW2007CampaignOverview(false); });
                Button reminders = W2007Button("8.6 " + W2007Text.T("Erinnerungen und Fristen"), false, delegate { ShowW2007CampaignOverview(true); });
                Button exchange = W2007Button("8.7 " + W2007Text.T("BW-zu-BW-/Excel-Starterlistenaustausch"), false, delegate { ShowW2007ExchangeCenter(); });
                Button settings = W2007Button("9.7 " + W2007Text.T("E-Mail- und Ausgabeeinstellungen"), false, delegate { ShowW2007CommunicationSettings(); });
                Button retention = W2007Button("8.8 " + W500Localization.ProgramText("Aufbewahrung und alte Durchläufe"), false, delegate { CleanupW2007Retention(); });
                Button[] buttons = new[] { newInvitation, directory, status, reminders, exchange, settings, retention };
                // Width is reset from the fixed 430 set by W2007Button, so each docked button
                // takes the size of its menu cell rather than a fixed width.
                for (int i = 0; i < buttons.Length; i++) { buttons[i].AutoSize = false; buttons[i].Dock = DockStyle.Fill; buttons[i].Width = 0; menu.Controls.Add(buttons[i], 0, i); }
                DataGridView campaigns = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
                campaigns.BorderStyle = BorderStyle.None;
                campaigns.AccessibleDescription = "W_NO_UNIFORM_FRAME";
                campaigns.Columns.Add("Date", "Termin"); campaigns.Columns.Add("Competition", W2007Text.T("Wettkampf")); campaigns.Columns.Add("Clubs", W2007Text.T("Vereine")); campaigns.Columns.Add("Mode", W2007Text.T("Versandart")); campaigns.Columns.Add("State", W2007Text.T("Status"));
                // Campaigns are listed newest first by CreatedAt, and null entries are skipped.
                // The status text counts recipients by three exact DispatchStatus strings. For
                // example, 5 recipients with 2 opened drafts, 1 locally created and 0 failed show
                // "2 Entwurf / 1 lokal / 0 Fehler" beside a club count of 5. Recipients with any
                // other status appear in the club count but not in these three numbers.
                Action refresh = delegate { campaigns.Rows.Clear(); foreach (InvitationCampaignRecord campaign in data.InvitationCampaigns.Where(x => x != null).OrderByDescending(x => x.CreatedAt)) { string state = campaign.Recipients.Count(x => x.DispatchStatus == "E-Mail-Entwurf geöffnet").ToString() + " Entwurf / " + campaign.Recipients.Count(x => x.DispatchStatus == "Einladung erstellt").ToString() + " lokal / " + campaign.Recipients.Count(x => x.DispatchStatus == "Versand fehlgeschlagen").ToString() + " Fehler"; campaigns.Rows.Add(campaign.CompetitionDate.ToString("dd.MM.yyyy"), campaign.CompetitionName, campaign.Recipients.Count, campaign.OutputMode, state); } };
                // The button is built with no click handler, and the handler that closes the form
                // is attached afterwards.
                Button back = MakeButton("← " + W2007Text.T("Zurück"), null, false); back.Click += delegate { form.Close(); };
                // The right-to-left flow places the single Back button at the right edge of the
                // bottom row.
                FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft }; bottom.Controls.Add(back);
                // The grid is wrapped in an inset panel whose Padding is left, top, right, bottom.
                // This gives a larger gap above the table than on the other sides.
                W2309FixedInsetPanel tableHolder = new W2309FixedInsetPanel(new Padding(W2309LogicalMillimetres(1), W2309LogicalMillimetres(4), W2309LogicalMillimetres(1), W2309LogicalMillimetres(1)), true); tableHolder.AddContent(campaigns);
                layout.Controls.Add(menu, 0, 1); layout.Controls.Add(tableHolder, 1, 1); layout.Controls.Add(bottom, 0, 2); layout.SetColumnSpan(bottom, 2);
                form.Controls.Add(layout);
                // Refreshing on Activated as well as Shown rebuilds the table whenever focus
                // returns from a dialog opened from the menu.
                form.Shown += delegate { refresh(); }; form.Activated += delegate { refresh(); }; W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }

        /// <summary>
        /// Builds the large bold menu button used by both dialogs, with a fixed 430 × 64 size and a
        /// 6 px margin. The primary flag and click handler are passed straight to MakeButton.
        /// </summary>
        private Button W2007Button(string text, bool primary, EventHandler click)
        {
            Button b = MakeButton(text, click, primary); b.Width = 430; b.Height = 64; b.Margin = new Padding(6); b.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold); return b;
        }

        /// <summary>
        /// Modal sub-menu with two choices: the package-based starter exchange or Excel
        /// registrations. Each choice opens its own dialog while this one stays open underneath.
        /// </summary>
        private void ShowW2007ExchangeCenter()
        {
            using (Form form = new Form())
            {
                form.Text = "8.7 " + W2007Text.T("BW-zu-BW-/Excel-Starterlistenaustausch"); form.StartPosition = FormStartPosition.CenterParent; form.ClientSize = new Size(780, 360);
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(18) };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
                Label info = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "BW-zu-BW-Pakete bleiben mit UUID, Revision und SHA-256 geschützt. Excel steht als Ersatzweg bereit." };
                // As in the hub menu, the width is cleared so the fill-docked button takes the
                // full half-width cell.
                Button bw = W2007Button("8.7.1 BW-zu-BW-Pakete und Startermeldungen", true, delegate { ShowW1800StarterExchange(); }); bw.Dock = DockStyle.Fill; bw.Width = 0;
                Button excel = W2007Button("8.7.2 Excel-Meldungen", false, delegate { ShowExcelRegistrationHub(); }); excel.Dock = DockStyle.Fill; excel.Width = 0;
                Button back = MakeButton("← " + W2007Text.T("Zurück"), delegate { form.Close(); }, false); back.Dock = DockStyle.Fill;
                // Layout: the info label spans both columns at the top, the two choices sit side
                // by side in the middle, and Back spans the bottom row.
                layout.Controls.Add(info, 0, 0); layout.SetColumnSpan(info, 2); layout.Controls.Add(bw, 0, 1); layout.Controls.Add(excel, 1, 1); layout.Controls.Add(back, 0, 2); layout.SetColumnSpan(back, 2); form.Controls.Add(layout); W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }
    }
}
