/*
 * Builds and shows a modal three-tab dialog for preparing competition invitations. The first tab
 * holds the competition and text fields, the second a filterable club list with checkboxes, and
 * the third the output options. Choosing a competition refills the content fields and reapplies
 * the selected template, whose {Wettkampf} and {Veranstalter} placeholders are replaced from that
 * competition. Templates come from a communication store loaded once per dialog; saving or
 * deleting a user template changes that same in-memory object, writes it back and updates the
 * combo box. Preview and create both gather every control into a campaign; create asks for
 * confirmation, executes it and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Security.Cryptography;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns early in read-only mode or when no competition exists, so the competition combo
        /// box below always has at least one item when SelectedIndex is set to 0.
        /// </summary>
        private void ShowW2007InvitationWizard()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            W31ClubDirectoryTools.EnsureDefaults(data);
            // Null entries are dropped and the newest date comes first, so index 0, the initial
            // selection, is the most recent stored competition.
            var competitions = data.Competitions.Where(x => x != null).OrderByDescending(x => x.Date).ToList();
            // The competition currently open is put first when no stored competition has its Id;
            // matching is by Id only, so when a stored record with that Id exists, the stored
            // record is listed instead of current.
            if (current != null && !competitions.Any(x => x.Id == current.Id)) competitions.Insert(0, current);
            if (competitions.Count == 0) { W500Localization.ShowMessage("Bitte zuerst einen Wettkampf anlegen und speichern."); return; }
            // Loaded once per dialog; the save and delete template handlers below mutate and
            // re-save this same instance, so the store and the combo box stay in step only while
            // this dialog is open.
            var communication = W2007CommunicationStorage.Load(dataDirectory);

            using (var form = new Form())
            {
                form.Text = "8.1 " + W2007Text.T("Neue Einladung erstellen") + " – BW-2.0.0.0"; form.StartPosition = FormStartPosition.CenterParent; form.Size = new Size(1280, 850); form.MinimumSize = new Size(1040, 700);
                var tabs = new TabControl { Dock = DockStyle.Fill };
                var contentPage = new TabPage(W2007Text.T("Wettkampf und Inhalt"));
                var clubsPage = new TabPage(W2007Text.T("Vereine auswählen"));
                var sendPage = new TabPage(W2007Text.T("Vorschau und Ausgabe"));
                tabs.TabPages.Add(contentPage); tabs.TabPages.Add(clubsPage); tabs.TabPages.Add(sendPage);

                // Thirteen fixed rows: rows 0 to 9 are 40 px single-line fields, row 10 the
                // invitation text (100 px), row 11 the mail body (120 px) and row 12 the template
                // toolbar (52 px). With FixedSize, adding a control outside these cells throws
                // instead of growing the table.
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(14), ColumnCount = 4, RowCount = 13, GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
                // Columns alternate caption and control: caption 150 px, control 50 %, second
                // caption 155 px, second control 50 %; wide rows let their control span columns 1
                // to 3.
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                for (int r = 0; r < 10; r++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

                var competitionBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (var c in competitions) competitionBox.Items.Add(c);
                // Cannot fail on an empty list, because the method already returned when no
                // competition was found.
                competitionBox.SelectedIndex = 0;
                var date = new DateTimePicker { Dock = DockStyle.Left, Width = 170, Format = DateTimePickerFormat.Short };
                var start = new TextBox { Dock = DockStyle.Fill };
                // Starts unchecked so no deadline is assumed until the user ticks it;
                // loadCompetition resets it to unchecked on every competition change.
                var deadline = new DateTimePicker { Dock = DockStyle.Left, Width = 200, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
                var venue = new TextBox { Dock = DockStyle.Fill };
                var address = new TextBox { Dock = DockStyle.Fill };
                var disciplines = new TextBox { Dock = DockStyle.Fill };
                var fee = new TextBox { Dock = DockStyle.Fill };
                var payment = new TextBox { Dock = DockStyle.Fill };
                var contact = new TextBox { Dock = DockStyle.Fill };
                var reply = new TextBox { Dock = DockStyle.Fill };
                var notes = new TextBox { Dock = DockStyle.Fill };
                var subject = new TextBox { Dock = DockStyle.Fill }; var invitationText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical }; var mailBody = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
                var templateBox = new ComboBox { Width = 270, DropDownStyle = ComboBoxStyle.DropDownList };
                // Items are whatever LocalizeBuiltIn returns for each template; the handlers below
                // read SelectedItem back with an as-cast to the template record type, and
                // ApplyW2007Template does nothing when that cast gives null.
                foreach (var t in communication.Templates) templateBox.Items.Add(W2007Text.LocalizeBuiltIn(t));
                // An empty template list leaves nothing selected, which turns template application
                // into a no-op.
                if (templateBox.Items.Count > 0) templateBox.SelectedIndex = 0;
                var templateButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                var applyTemplateButton = MakeButton("Vorlage anwenden", null, false); var saveTemplateButton = MakeButton("Als eigene Vorlage speichern", null, false); var deleteTemplateButton = MakeButton("Eigene Vorlage löschen", null, false);
                templateButtons.Controls.Add(templateBox); templateButtons.Controls.Add(applyTemplateButton); templateButtons.Controls.Add(saveTemplateButton); templateButtons.Controls.Add(deleteTemplateButton);
                AddW2007WideRow(layout, 0, W2007Text.T("Wettkampf"), competitionBox);
                AddW2007PairRow(layout,1,"Datum",date,W2007Text.T("Beginn"),start);
                AddW2007PairRow(layout,2,W2007Text.T("Meldeschluss"),deadline,W2007Text.T("Startgeld"),fee);
                AddW2007WideRow(layout,3,W2007Text.T("Austragungsort"),venue);
                AddW2007WideRow(layout,4,W2007Text.T(""),address);
                AddW2007WideRow(layout,5,W2007Text.T("Disziplinen"),disciplines);
                AddW2007WideRow(layout,6,"Zahlungsangaben",payment);
                AddW2007PairRow(layout,7,W2007Text.T("Ansprechpartner"),contact,W2007Text.T("Antwort-E-Mail"),reply);
                AddW2007WideRow(layout,8,W2007Text.T("Zusätzliche Hinweise"),notes);
                AddW2007WideRow(layout,9,W2007Text.T("Betreff"),subject);
                AddW2007WideRow(layout,10,W2007Text.T("Einladungstext"),invitationText);
                AddW2007WideRow(layout,11,W2007Text.T("E-Mail-Text"),mailBody);
                AddW2007WideRow(layout,12,"Vorlage",templateButtons);
                W5209ResponsiveLayout.BindWrappedFlowHeight(templateButtons,52);
                contentPage.Controls.Add(layout);
                // Resets every content field from the selected competition. A missing date
                // (DateTime.MinValue) becomes today, the deadline is set to that date but left
                // unchecked, and fields the competition record does not carry are cleared.
                // Disciplines becomes code and name joined with a space, or empty when both are
                // blank; code "1.10" with name "Luftgewehr" gives "1.10 Luftgewehr". The reply
                // address is re-read from settings each time, and the selected template is
                // reapplied, so edited subject and texts are overwritten on every competition
                // change.
                Action loadCompetition = () => { var c=competitionBox.SelectedItem as CompetitionRecord; if (c==null) return; date.Value=c.Date==DateTime.MinValue?DateTime.Today:c.Date; deadline.Value=date.Value.Date; deadline.Checked=false; start.Text=""; venue.Text=c.Location??""; address.Text=""; fee.Text=""; payment.Text=""; disciplines.Text=string.Join(Environment.NewLine,new[]{(c.DisciplineCode+" "+c.DisciplineName).Trim()}.Where(x=>!string.IsNullOrWhiteSpace(x))); contact.Text=c.Director??""; reply.Text=W1800Storage.LoadSettings(dataDirectory).ReplyToEmail; ApplyW2007Template(templateBox.SelectedItem as W2007InvitationTemplateRecord,c,subject,invitationText,mailBody); };
                // SelectedIndex was set before this handler was attached, so nothing has been
                // filled yet; the explicit call performs the initial fill.
                competitionBox.SelectedIndexChanged += (a,b)=>loadCompetition(); loadCompetition();
                // Reapplies the selected template on demand to the currently selected competition,
                // overwriting subject, invitation text and mail body.
                applyTemplateButton.Click += (a,b)=>ApplyW2007Template(templateBox.SelectedItem as W2007InvitationTemplateRecord,competitionBox.SelectedItem as CompetitionRecord,subject,invitationText,mailBody);
                // A blank or cancelled name prompt returns an empty string and aborts. Saving
                // under the name of an existing user template (case-insensitive, current culture)
                // replaces it in the store, while built-in templates with that name are never
                // removed. The new record is appended to the combo box and selected.
                saveTemplateButton.Click += (a,b)=>{string name=PromptW2007TemplateName(form); if(string.IsNullOrWhiteSpace(name)) return; var t=new W2007InvitationTemplateRecord{Name=name.Trim(),Subject=subject.Text,InvitationText=invitationText.Text,MailBody=mailBody.Text,BuiltIn=false}; communication.Templates.RemoveAll(x=>x!=null && !x.BuiltIn && string.Equals(x.Name,t.Name,StringComparison.CurrentCultureIgnoreCase)); communication.Templates.Add(t); W2007CommunicationStorage.Save(dataDirectory,communication); templateBox.Items.Add(t); templateBox.SelectedItem=t;};
                // Only user templates can be deleted. Removal from the store matches by Id, the
                // combo box item is removed by reference, and the selection then falls back to the
                // first remaining entry.
                deleteTemplateButton.Click += (a,b)=>{var t=templateBox.SelectedItem as W2007InvitationTemplateRecord; if(t==null || t.BuiltIn){W500Localization.ShowMessage("Nur selbst gespeicherte Vorlagen können gelöscht werden.");return;} communication.Templates.RemoveAll(x=>x!=null && x.Id==t.Id); W2007CommunicationStorage.Save(dataDirectory,communication); templateBox.Items.Remove(t); if(templateBox.Items.Count>0) templateBox.SelectedIndex=0;};

                var clubLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
                clubLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); clubLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); clubLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                var search = new TextBox { Width = 520 }; W2007ControlExtensions.PlaceholderTextCompat(search, "Verein, Ort, Verband oder E-Mail suchen");
                // Lists each distinct non-blank federation of active clubs once, compared
                // case-insensitively and sorted. The first item is the all-federations entry,
                // which applyClubFilter recognises by its literal text.
                var clubFederation = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList }; clubFederation.Items.Add("Alle Verbände"); foreach (var federation in data.ClubDirectory.Where(x => x != null && x.Active).Select(x => x.Federation).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x)) clubFederation.Items.Add(federation); clubFederation.SelectedIndex = 0;
                var filter = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false }; filter.Controls.Add(search); filter.Controls.Add(new Label { Text = "Verband", AutoSize = true, Margin = new Padding(18, 8, 4, 0) }); filter.Controls.Add(clubFederation);
                // The Selected checkbox column is read by the bulk buttons below; each row's Tag
                // carries its club record, set in LoadW2007ClubGrid.
                var clubGrid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
                clubGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name="Selected", HeaderText=W2007Text.T("Auswahl"), FillWeight=35 });
                clubGrid.Columns.Add("Club",W2007Text.T("Verein"));clubGrid.Columns.Add("City","Ort");clubGrid.Columns.Add("Email","E-Mail");clubGrid.Columns.Add("Contact",W2007Text.T("Kontakt"));clubGrid.Columns.Add("Preferred",W2007Text.T("Versandart"));
                LoadW2007ClubGrid(clubGrid);
                // Hides rows instead of rebuilding them, so checkbox choices survive filtering.
                // Both the search text and the club's combined name, city, federation and e-mail
                // pass through SearchKey before the substring test, and a blank search matches
                // every row. Rows without a club Tag keep their visibility.
                Action applyClubFilter = () => { string filterText=W31ClubDirectoryTools.SearchKey(search.Text); string federation=Convert.ToString(clubFederation.SelectedItem); foreach(DataGridViewRow row in clubGrid.Rows){ var c=row.Tag as ClubDirectoryRecord; if(c==null) continue; bool byText=string.IsNullOrWhiteSpace(filterText)||W31ClubDirectoryTools.SearchKey(c.Name+" "+c.City+" "+c.Federation+" "+W2007ClubEmail(c)).Contains(filterText); bool byFederation=federation=="Alle Verbände"||string.Equals(c.Federation,federation,StringComparison.CurrentCultureIgnoreCase); row.Visible=byText&&byFederation; } };
                search.TextChanged += (a,b)=>applyClubFilter.Invoke();
                clubFederation.SelectedIndexChanged += (a,b)=>applyClubFilter.Invoke();
                // "Select all visible" ticks only rows the current filter shows, while "clear
                // selection" unticks every row, hidden ones too. Editing the club directory
                // reloads the grid, which resets every tick to false, and then reapplies the
                // current filter.
                var clubActions = new FlowLayoutPanel { Dock = DockStyle.Fill }; var all = MakeButton("Alle sichtbaren auswählen", (a,b)=>{foreach(DataGridViewRow row in clubGrid.Rows){if(row.Visible)row.Cells["Selected"].Value=true;}}, false); var none = MakeButton("Auswahl aufheben", (a,b)=>{foreach(DataGridViewRow row in clubGrid.Rows)row.Cells["Selected"].Value=false;}, false); var edit=MakeButton("Vereine bearbeiten/anlegen",(a,b)=>{ShowClubDirectory();LoadW2007ClubGrid(clubGrid);applyClubFilter.Invoke();}, false); clubActions.Controls.Add(all); clubActions.Controls.Add(none); clubActions.Controls.Add(edit);
                clubLayout.Controls.Add(filter,0,0);clubLayout.Controls.Add(clubGrid,0,1);clubLayout.Controls.Add(clubActions,0,2); W5209ResponsiveLayout.BindWrappedFlowHeight(filter,48);W5209ResponsiveLayout.BindWrappedFlowHeight(clubActions,52);clubsPage.Controls.Add(clubLayout);

                var sendLayout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount=2, RowCount=7 };
                // Six 58 px rows followed by one filling row; rows 0, 1 and 3 are used, and row 3
                // lets the info label span both columns.
                sendLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,290));sendLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); for(int r=0;r<6;r++) sendLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,58)); sendLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
                // Index 0 is the mail-program route and index 1 is PDF only; the stored default
                // selects index 1 only when it equals "PDF" exactly.
                var mode = new ComboBox { Dock=DockStyle.Fill, DropDownStyle=ComboBoxStyle.DropDownList }; mode.Items.Add(W2007Text.T("Über mein normales E-Mail-Programm")); mode.Items.Add(W2007Text.T("Nur PDF-Einladungen erstellen")); mode.SelectedIndex=communication.DefaultOutputMode=="PDF"?1:0;
                var exportCsv = new CheckBox { Dock=DockStyle.Fill, Text=W2007Text.T("Zusätzlich BW-zu-BW-Pakete erstellen"), Checked=true };
                var info = new Label { Dock=DockStyle.Fill, AutoSize=false, TextAlign=ContentAlignment.TopLeft, Text="BW stellt Einladungen ausschließlich lokal bereit. Beim normalen E-Mailprogramm öffnet BW je Verein einen Entwurf; erst Sie lösen dort den Versand aus. Empfängeradressen anderer Vereine bleiben unsichtbar."};
                AddW2007Row(sendLayout,0,W2007Text.T("Versandart"),mode);
                sendLayout.Controls.Add(exportCsv,1,1);
                sendLayout.Controls.Add(info,0,3); sendLayout.SetColumnSpan(info,2);
                sendPage.Controls.Add(sendLayout);

                // With RightToLeft flow the first added button, back, sits at the right edge,
                // followed by create and then preview.
                var bottom = new FlowLayoutPanel { Dock=DockStyle.Bottom, Height=64, FlowDirection=FlowDirection.RightToLeft, Padding=new Padding(8) };
                var back=MakeButton("← "+W2007Text.T("Zurück"),(a,b)=>form.Close(),false); var preview=MakeButton(W2007Text.T("Vorschau anzeigen"),null,false); var create=MakeButton(W2007Text.T("Einladungen jetzt erstellen"),null,true);
                // A null campaign from BuildW2007Campaign aborts without a message here; the
                // dialog stays open in every case.
                preview.Click+=(a,b)=>{var campaign=BuildW2007Campaign(competitionBox,date,start,deadline,venue,address,disciplines,fee,payment,contact,reply,notes,subject,invitationText,mailBody,mode,exportCsv,clubGrid); if(campaign==null)return; ShowTextPreview(W2007Text.T("Vorschau anzeigen"),W2007CampaignPreview(campaign));};
                // The confirmation lists the campaign preview and defaults to No (Button2), so
                // pressing Enter does not start the run; only Yes executes the campaign and closes
                // the dialog.
                create.Click+=(a,b)=>{var campaign=BuildW2007Campaign(competitionBox,date,start,deadline,venue,address,disciplines,fee,payment,contact,reply,notes,subject,invitationText,mailBody,mode,exportCsv,clubGrid); if(campaign==null)return; DialogResult ok=W500Localization.ShowMessage(W2007CampaignPreview(campaign)+"\r\n\r\nJetzt genau für diese Vereine erstellen?","8.4 Vorschau und Freigabe",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2); if(ok!=DialogResult.Yes)return; ExecuteW2007Campaign(campaign); form.Close();};
                // The bottom panel is added after tabs, so it is docked first and the filling
                // TabControl takes the space that remains above it.
                bottom.Controls.Add(back);bottom.Controls.Add(create);bottom.Controls.Add(preview);form.Controls.Add(tabs);form.Controls.Add(bottom); W5209ResponsiveLayout.BindWrappedFlowHeight(bottom,64); W400ThemeManager.ShowDialogPrepared(form,this);
            }
        }
        /// <summary>
        /// Caption label in column 0 and control in column 1, with a 7 px top and bottom margin.
        /// </summary>
        private void AddW2007Row(TableLayoutPanel table,int row,string caption,Control control)
        {
            table.Controls.Add(new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Text=caption},0,row);
            control.Margin=new Padding(3,7,3,7); table.Controls.Add(control,1,row);
        }
        /// <summary>
        /// The control spans columns 1 to 3, covering both control columns and the second caption
        /// column; AutoEllipsis shortens captions wider than the 150 px caption column.
        /// </summary>
        private void AddW2007WideRow(TableLayoutPanel table,int row,string caption,Control control)
        {
            table.Controls.Add(new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Text=caption,AutoEllipsis=true},0,row);control.Margin=new Padding(3,7,3,7);table.Controls.Add(control,1,row);table.SetColumnSpan(control,3);
        }
        /// <summary>
        /// Puts two caption and control pairs into one row, in columns 0 to 1 and 2 to 3.
        /// </summary>
        private void AddW2007PairRow(TableLayoutPanel table,int row,string leftCaption,Control leftControl,string rightCaption,Control rightControl)
        {
            table.Controls.Add(new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Text=leftCaption,AutoEllipsis=true},0,row);leftControl.Margin=new Padding(3,7,3,7);table.Controls.Add(leftControl,1,row);
            table.Controls.Add(new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Text=rightCaption,AutoEllipsis=true},2,row);rightControl.Margin=new Padding(3,7,3,7);table.Controls.Add(rightControl,3,row);
        }
        /// <summary>
        /// Rebuilds all rows from active directory clubs sorted by name, which discards previous
        /// ticks. The e-mail column shows the address, a no-address note, or the address prefixed
        /// as invalid. Rows without a valid address, blank ones included, are drawn dark red. Each
        /// row's Tag holds its club record, which the filter reads.
        /// </summary>
        private void LoadW2007ClubGrid(DataGridView clubGrid)
        {
            if(clubGrid==null)return;clubGrid.Rows.Clear();foreach(var c in data.ClubDirectory.Where(x=>x!=null&&x.Active).OrderBy(x=>x.Name)){var email=W2007ClubEmail(c);string status=string.IsNullOrWhiteSpace(email)?W2007Text.T("Keine E-Mail-Adresse"):W2007IsValidEmail(email)?email:"UNGÜLTIG: "+email;int i=clubGrid.Rows.Add(false,c.Name,c.City,status,c.ContactName,c.PreferredDispatch);clubGrid.Rows[i].Tag=c;if(!W2007IsValidEmail(email))clubGrid.Rows[i].DefaultCellStyle.ForeColor=Color.DarkRed;}
        }
        /// <summary>
        /// Placeholders are replaced literally and case-sensitively, and null template texts or
        /// competition fields become empty strings; subject "Einladung {Wettkampf}" with
        /// competition name "Kreismeisterschaft" gives "Einladung Kreismeisterschaft". Nothing
        /// changes when either the template or the competition is null.
        /// </summary>
        private void ApplyW2007Template(W2007InvitationTemplateRecord template,CompetitionRecord competition,TextBox subject,TextBox invitationText,TextBox mailBody)
        {
            if(template==null||competition==null)return;subject.Text=(template.Subject??"").Replace("{Wettkampf}",competition.Name??"").Replace("{Veranstalter}",competition.HostClub??"");invitationText.Text=(template.InvitationText??"").Replace("{Wettkampf}",competition.Name??"").Replace("{Veranstalter}",competition.HostClub??"");mailBody.Text=(template.MailBody??"").Replace("{Wettkampf}",competition.Name??"").Replace("{Veranstalter}",competition.HostClub??"");
        }
        /// <summary>
        /// Returns the trimmed name on OK and an empty string on cancel or close, which the caller
        /// treats as abort.
        /// </summary>
        private string PromptW2007TemplateName(IWin32Window owner)
        {
            using(Form form=new Form()){form.Text="Eigene Vorlage speichern";form.StartPosition=FormStartPosition.CenterParent;form.ClientSize=new Size(520,150);form.FormBorderStyle=FormBorderStyle.FixedDialog;form.MaximizeBox=false;form.MinimizeBox=false;
                // AcceptButton and CancelButton map Enter and Esc to the OK and Cancel dialog
                // results that the check below reads.
                TextBox box=new TextBox{Dock=DockStyle.Top,Margin=new Padding(14)};Panel panel=new Panel{Dock=DockStyle.Top,Height=65,Padding=new Padding(14)};panel.Controls.Add(box);FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,FlowDirection=FlowDirection.RightToLeft};Button ok=MakeButton("Speichern",null,true);Button cancel=MakeButton("Abbrechen",null,false);ok.DialogResult=DialogResult.OK;cancel.DialogResult=DialogResult.Cancel;buttons.Controls.Add(cancel);buttons.Controls.Add(ok);form.Controls.Add(panel);form.Controls.Add(buttons);form.AcceptButton=ok;form.CancelButton=cancel;
                if(W400ThemeManager.ShowDialogPrepared(form,owner)==DialogResult.OK)return box.Text.Trim();
            }
            return "";
        }
    }
}
