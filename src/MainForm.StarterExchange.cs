/*
 * Shows a hub dialog for exchanging starter lists, and creates and reads invitation packages. The
 * hub loads the feature settings once and checks them before each export or import button runs.
 * After each action it reloads the audit grid from the exchange store on disk. Creating an
 * invitation runs in this order: pick a competition, edit the invitation, compute the next
 * revision, save the package file, record it and an audit entry in the store, then open a mail
 * draft. Importing reads several package files into one loaded store and saves that store once at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds the hub dialog. Every action button writes to disk through its own method, and
        /// the grid reads the results back through refreshAudit.
        /// </summary>
        private void ShowW1800StarterExchange() {
      // Loaded once here and captured by the click handlers. It changes only when the features
      // button reassigns it.
      W1800FeatureSettings featureSettings=W1800Storage.LoadSettings(dataDirectory);
      // When the whole exchange is switched off, a message is shown and no window is built.
      if(!featureSettings.StarterExchangeEnabled){W500Localization.ShowMessage("Der digitale Starterlisten-Austausch ist intern deaktiviert. Unter Verwaltung - Erweiterungsmodule kann er wieder aktiviert werden.","Funktionsbereich deaktiviert",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
      using(Form form=new Form()){form.Text=W1800Text.T("Digitaler Starterlisten-Austausch")+" - MILELOR 2.0.0.0";form.StartPosition=FormStartPosition.CenterParent;form.AutoScaleMode=AutoScaleMode.Dpi;form.AutoScroll=false;W5209ResponsiveLayout.SuppressOuterFormScroll(form);form.Size=new Size(1040,700);form.MinimumSize=new Size(860,600);
      // Two columns split 34/66 between the button column and the audit grid. Rows are a fixed
      // 78-pixel intro, a middle row that takes the remaining height, and a fixed 62-pixel footer.
      TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Padding=new Padding(14)};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,34F));root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,66F));root.RowStyles.Add(new RowStyle(SizeType.Absolute,78F));root.RowStyles.Add(new RowStyle(SizeType.Percent,100F));root.RowStyles.Add(new RowStyle(SizeType.Absolute,62F));
      Label intro=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Text="Der MILELOR-zu-MILELOR-Austausch ist technisch vom bestehenden Excel- und BM-SMX-Import getrennt. Einladung, Meldung, Revision, Abmeldung, Vorschau, Sicherung und Rollback werden separat verarbeitet."};root.Controls.Add(intro,0,0);root.SetColumnSpan(intro,2);
      // Six rows at 100/6 ≈ 16.67 percent each, one for each action button, so the buttons share
      // the height evenly.
      TableLayoutPanel buttons=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Margin=new Padding(0),Padding=new Padding(0)};buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));for(int i=0;i<6;i++){buttons.RowStyles.Add(new RowStyle(SizeType.Percent,100F/6F));}
      Button exportInvitation=MakeButton(W1800Text.T("Einladungspaket erstellen"),null,true);
      Button importInvitation=MakeButton(W1800Text.T("Einladungspaket einlesen"),null,false);
      Button exportSubmission=MakeButton(W1800Text.T("Schützen melden"),null,false);
      Button importSubmission=MakeButton(W1800Text.T("Starterliste einlesen"),null,false);
      Button catalogImport=MakeButton(W1800Text.T("Katalogergänzung prüfen"),null,false);
      Button features=MakeButton(W1800Text.T("Erweiterungsmodule / Funktionsschalter"),null,false);
      Button[] actionButtons=new[]{exportInvitation,importInvitation,exportSubmission,importSubmission,catalogImport,features};
      // AutoSize is off, Width is 0 and Dock is Fill, so each button takes the size of its cell
      // instead of the width of its text.
      for(int i=0;i<actionButtons.Length;i++){actionButtons[i].AutoSize=false;actionButtons[i].Dock=DockStyle.Fill;actionButtons[i].Width=0;buttons.Controls.Add(actionButtons[i],0,i);}
      DataGridView audit=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect,ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize};audit.BorderStyle=BorderStyle.None;audit.ColumnHeadersDefaultCellStyle.WrapMode=DataGridViewTriState.True;audit.AccessibleDescription="W_NO_UNIFORM_FRAME";audit.Columns.Add("Time",W1800Text.T("Zeit"));audit.Columns.Add("Action",W1800Text.T("Vorgang"));
      audit.Columns.Add("Competition",W1800Text.T("Wettkampfkennung"));audit.Columns.Add("Club",W1800Text.T("Verein"));audit.Columns.Add("Revision",W1800Text.T("Revision"));audit.Columns.Add("Result", W1800Text.T("Austauschergebnis"));
      // Fill weights are relative and sum to 700. The Result column gets 210/700 = 30 percent of
      // the grid width, and Revision gets 68/700 ≈ 10 percent.
      audit.Columns["Time"].FillWeight=92F;audit.Columns["Action"].FillWeight=118F;audit.Columns["Competition"].FillWeight=112F;audit.Columns["Club"].FillWeight=100F;audit.Columns["Revision"].FillWeight=68F;audit.Columns["Result"].FillWeight=210F;
      // Clears the grid and re-reads the store from disk on every call, showing only the newest
      // 250 records. The Result cell joins four counts as new / updated / removed / skipped. For
      // example, an accepted fresh invitation import shows "1 / 0 / 0 / 0".
      Action refreshAudit=()=>{audit.Rows.Clear();foreach(W1800ExchangeAuditRecord record in W1800Storage.LoadExchangeStore(dataDirectory).Audit.OrderByDescending(x=>x.Timestamp).Take(250))audit.Rows.Add(record.Timestamp.ToString("dd.MM.yyyy HH:mm"),record.Action,record.CompetitionId,record.ClubName,record.Revision,record.NewRecords+" / "+record.UpdatedRecords+" / "+record.RemovedRecords+" / "+record.SkippedRecords);};
      // The lambda captures the variable, not its value. A flag changed through the features
      // button therefore applies to the next click without reopening the hub.
      exportInvitation.Click+=(s,e)=>{if(!featureSettings.StarterExchangeExportEnabled){W500Localization.ShowMessage("Der Export ist intern deaktiviert.");return;}ShowW2007InvitationWizard();refreshAudit();};
      importInvitation.Click+=(s,e)=>{if(!featureSettings.StarterExchangeImportEnabled){W500Localization.ShowMessage("Der Import ist intern deaktiviert.");return;}ImportW1800InvitationPackages();refreshAudit();};
      exportSubmission.Click+=(s,e)=>{if(!featureSettings.StarterExchangeExportEnabled){W500Localization.ShowMessage("Der Export ist intern deaktiviert.");return;}CreateW1800SubmissionPackage();refreshAudit();};
      importSubmission.Click+=(s,e)=>{if(!featureSettings.StarterExchangeImportEnabled){W500Localization.ShowMessage("Der Import ist intern deaktiviert.");return;}ImportW1800SubmissionPackages();refreshAudit();};
      // Unlike the four exchange buttons, this action checks no settings flag.
      catalogImport.Click+=(s,e)=>{ImportW1800CatalogContribution();refreshAudit();};
      // Reloads the settings after the settings dialog so the export and import checks see the new
      // flags. The audit grid is not refreshed here.
      features.Click+=(s,e)=>{ShowW1800FeatureSettings();featureSettings=W1800Storage.LoadSettings(dataDirectory);};
      Button close=MakeButton("← "+W1800Text.T("Zurück"),null,false);close.Click+=(s,e)=>form.Close();FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};actions.Controls.Add(close);
      // The first fill of the grid waits for Shown, so the store is read once the window is
      // visible.
      root.Controls.Add(buttons,0,1);root.Controls.Add(audit,1,1);root.Controls.Add(actions,0,2);root.SetColumnSpan(actions,2);form.Controls.Add(root);form.Shown+=(s,e)=>refreshAudit();W400ThemeManager.ShowDialogPrepared(form,this);}
    }

    /// <summary>
    /// Returns the competition the user confirms, or null when no competition exists or the dialog
    /// is cancelled.
    /// </summary>
    private CompetitionRecord SelectW1800Competition(string title) {
      // Null entries are dropped, and the list is sorted newest date first.
      List<CompetitionRecord> items=data.Competitions.Where(x=>x!=null).OrderByDescending(x=>x.Date).ToList();
      // The open competition is put at the top if no listed competition has its Id, so it can
      // always be chosen.
      if(current!=null&&!items.Any(x=>x.Id==current.Id))items.Insert(0,current);
      if(items.Count==0){W500Localization.ShowMessage("Es ist kein Wettkampf vorhanden.");return null;}
      using(Form form=new Form()){form.Text=title;form.StartPosition=FormStartPosition.CenterParent;form.ClientSize=new Size(680,160);form.FormBorderStyle=FormBorderStyle.FixedDialog;form.MaximizeBox=false;form.MinimizeBox=false;
      // The first entry is preselected, so OK always returns a competition. Each entry is shown
      // through CompetitionRecord.ToString.
      ComboBox combo=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Top,Height=32};foreach(CompetitionRecord item in items)combo.Items.Add(item);combo.SelectedIndex=0;
      FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=54,FlowDirection=FlowDirection.RightToLeft};Button ok=MakeButton(W1800Text.T("Übernehmen"),null,true),cancel=MakeButton(W1800Text.T("Abbrechen"),null,false);ok.DialogResult=DialogResult.OK;cancel.DialogResult=DialogResult.Cancel;buttons.Controls.Add(cancel);buttons.Controls.Add(ok);
      form.Controls.Add(combo);form.Controls.Add(buttons);form.AcceptButton=ok;form.CancelButton=cancel;return W400ThemeManager.ShowDialogPrepared(form,this)==DialogResult.OK?combo.SelectedItem as CompetitionRecord:null;}}

    /// <summary>
    /// The out values are set to defaults before the dialog opens, so every return path has them
    /// assigned. They keep what was entered even when the method returns false.
    /// </summary>
    private bool EditW1800Invitation(CompetitionRecord competition,out string guestClub,out DateTime deadline,out string email,out List<string> disciplines,out List<string> classes,out List<string> starts){
      // The default deadline is 21 days from today, and the reply address comes from the stored
      // settings.
      guestClub="";deadline=DateTime.Today.AddDays(21);email=W1800Storage.LoadSettings(dataDirectory).ReplyToEmail;disciplines=new List<string>();classes=new List<string>();starts=new List<string>();
      using(Form form=new Form()){form.Text=W1800Text.T("Einladungspaket erstellen");form.StartPosition=FormStartPosition.CenterParent;form.ClientSize=new Size(760,520);form.FormBorderStyle=FormBorderStyle.FixedDialog;form.MaximizeBox=false;form.MinimizeBox=false;
      TableLayoutPanel grid=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(16),ColumnCount=2,RowCount=8};grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,190));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
      TextBox guest=new TextBox{Dock=DockStyle.Fill};DateTimePicker due=new DateTimePicker{Dock=DockStyle.Left,Width=160,Value=deadline,Format=DateTimePickerFormat.Short};TextBox mail=new TextBox{Dock=DockStyle.Fill,Text=email};
      // Prefilled as "code - name" only when the competition has a discipline code; otherwise the
      // box starts empty.
      TextBox disciplinesBox=new TextBox{Dock=DockStyle.Fill,Multiline=true,ScrollBars=ScrollBars.Vertical,Text=string.IsNullOrWhiteSpace(competition.DisciplineCode)?"":competition.DisciplineCode+" - "+competition.DisciplineName};
      // Offers the distinct, non-blank value classes of the participants. If there are none, the
      // single line "Offen" is shown so the field is not empty.
      TextBox classesBox=new TextBox{Dock=DockStyle.Fill,Multiline=true,ScrollBars=ScrollBars.Vertical,Text=string.Join(Environment.NewLine,competition.Participants.Select(x=>x.ValueClass).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().DefaultIfEmpty("Offen").ToArray())};
      TextBox startsBox=new TextBox{Dock=DockStyle.Fill,Multiline=true,ScrollBars=ScrollBars.Vertical,Text="Start 1\r\nStart 2\r\nStart 3"};
      grid.Controls.Add(new Label{Text=W1800Text.T("Wettkampf"),TextAlign=ContentAlignment.MiddleRight,Dock=DockStyle.Fill},0,0);grid.Controls.Add(new Label{Text=competition.ToString(),TextAlign=ContentAlignment.MiddleLeft,Dock=DockStyle.Fill},1,0);
      grid.Controls.Add(new Label{Text=W1800Text.T("Gastverein"),TextAlign=ContentAlignment.MiddleRight,Dock=DockStyle.Fill},0,1);grid.Controls.Add(guest,1,1);
      grid.Controls.Add(new Label{Text=W1800Text.T("Meldefrist"),TextAlign=ContentAlignment.MiddleRight,Dock=DockStyle.Fill},0,2);grid.Controls.Add(due,1,2);
      grid.Controls.Add(new Label{Text=W1800Text.T("Antwort-E-Mail"),TextAlign=ContentAlignment.MiddleRight,Dock=DockStyle.Fill},0,3);grid.Controls.Add(mail,1,3);
      grid.Controls.Add(new Label{Text=W1800Text.T("Disziplinen (eine je Zeile)"),TextAlign=ContentAlignment.MiddleRight,Dock=DockStyle.Fill},0,4);grid.Controls.Add(disciplinesBox,1,4);
      grid.Controls.Add(new Label{Text=W1800Text.T("Klassen (eine je Zeile)"),TextAlign=ContentAlignment.MiddleRight,Dock=DockStyle.Fill},0,5);grid.Controls.Add(classesBox,1,5);
      grid.Controls.Add(new Label{Text=W1800Text.T("Starts (einer je Zeile)"),TextAlign=ContentAlignment.MiddleRight,Dock=DockStyle.Fill},0,6);grid.Controls.Add(startsBox,1,6);
      FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};Button ok=MakeButton(W1800Text.T("Paket erstellen"),null,true),cancel=MakeButton(W1800Text.T("Abbrechen"),null,false);ok.DialogResult=DialogResult.OK;cancel.DialogResult=DialogResult.Cancel;buttons.Controls.Add(cancel);buttons.Controls.Add(ok);grid.Controls.Add(buttons,0,7);grid.SetColumnSpan(buttons,2);
      // Each list is built from the lines of its box: trimmed, blanks dropped, and duplicates
      // removed ignoring case under the current culture. For example, "Start 1" and " start 1 "
      // become one entry, and the first spelling is kept.
      form.Controls.Add(grid);form.AcceptButton=ok;form.CancelButton=cancel;if(W400ThemeManager.ShowDialogPrepared(form,this)!=DialogResult.OK)return false;guestClub=guest.Text.Trim();deadline=due.Value.Date;email=mail.Text.Trim();disciplines=disciplinesBox.Lines.Select(x=>x.Trim()).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();classes=classesBox.Lines.Select(x=>x.Trim()).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();starts=startsBox.Lines.Select(x=>x.Trim()).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
      // Only the guest club and the three lists are required. The e-mail address and the deadline
      // are not checked.
      if(string.IsNullOrWhiteSpace(guestClub)||disciplines.Count==0||classes.Count==0||starts.Count==0){W500Localization.ShowMessage("Gastverein, Disziplinen, Klassen und Starts müssen angegeben werden.");return false;}return true;}}

    /// <summary>
    /// Runs competition selection, then the invitation editor, then the save dialog. Leaving any of
    /// them stops the process before the store is written.
    /// </summary>
    private void CreateW1800InvitationPackage() {
      CompetitionRecord competition=SelectW1800Competition(W1800Text.T("Einladungspaket erstellen"));if(competition==null)return;string guestClub;DateTime deadline;string email;List<string> disciplines,classes,starts;
      // The revision counts up for each competition and guest club pair, matching the club name
      // without regard to case. If R1 and R2 are stored, the new package is R3; with none stored,
      // it starts at 1.
      if(!EditW1800Invitation(competition,out guestClub,out deadline,out email,out disciplines,out classes,out starts))return;W1800FeatureSettings settings=W1800Storage.LoadSettings(dataDirectory);W1800ExchangeStoreData store=W1800Storage.LoadExchangeStore(dataDirectory);int revision=store.Invitations.Where(x=>x!=null&&x.CompetitionId==competition.Id&&string.Equals(x.GuestClubName,guestClub,StringComparison.CurrentCultureIgnoreCase)).Select(x=>x.Revision).DefaultIfEmpty(0).Max()+1;
      // The host club Id comes from the local settings, while the host club name comes from the
      // competition. The guest club Id is left empty.
      W1800StarterPackage package=new W1800StarterPackage{PackageType="Invitation",CompetitionId=competition.Id,CompetitionName=competition.Name,CompetitionDate=competition.Date,Deadline=deadline,HostClubId=settings.LocalClubId,HostClubName=competition.HostClub,GuestClubId="",GuestClubName=guestClub,ReplyToEmail=email,Revision=revision,AllowedDisciplines=disciplines,AllowedClasses=classes,AllowedStarts=starts};
      // The package file is written before the store is changed. An existing entry with the same
      // PackageId is replaced rather than duplicated. The mail draft is attached only after the
      // store has been saved.
      using(SaveFileDialog dialog=new SaveFileDialog()){dialog.Filter="MILELOR-Starteraustausch (*.wsx)|*.wsx";dialog.FileName="MILELOR-Einladung-"+SanitizeW1800FileName(competition.Name)+"-R"+revision+".wsx";if(dialog.ShowDialog(this)!=DialogResult.OK)return;W1800Storage.SaveStarterPackage(dialog.FileName,package);store.Invitations.RemoveAll(x=>x!=null&&x.PackageId==package.PackageId);store.Invitations.Add(package);store.Audit.Add(new W1800ExchangeAuditRecord{Action="Einladung erstellt",PackageId=package.PackageId,CompetitionId=package.CompetitionId,ClubName=guestClub,Revision=revision,SourceFile=dialog.FileName,Details="Meldefrist "+deadline.ToString("dd.MM.yyyy")});W1800Storage.SaveExchangeStore(dataDirectory,store);bool draftOpened=W1800Mail.OpenDraft(email,"Startermeldung - "+competition.Name,"Anbei das Einladungspaket für "+competition.Name+".\r\nMeldefrist: "+deadline.ToString("dd.MM.yyyy"),dialog.FileName);
      // When no draft could be opened, the saved file is selected in Explorer instead. Any failure
      // to start Explorer is ignored.
      if(!draftOpened){try{Process.Start("explorer.exe","/select,\""+dialog.FileName+"\"");}catch{}}
      W500Localization.ShowMessage("Das Einladungspaket wurde erstellt und geprüft.\n\n"+dialog.FileName+(draftOpened?"\n\nDas Standard-Mailprogramm wurde mit Anlage geöffnet.":"\n\nDas Standard-Mailprogramm konnte nicht automatisch geöffnet werden; die Datei wurde im Explorer markiert."),"Einladung erstellt",MessageBoxButtons.OK,MessageBoxIcon.Information);}}

    /// <summary>
    /// Lets the user pick several package files and merges them into a single loaded store.
    /// </summary>
    private void ImportW1800InvitationPackages() {
      // The counters feed only the final summary message.
      using(OpenFileDialog dialog=new OpenFileDialog()){dialog.Filter="MILELOR-Starteraustausch (*.wsx)|*.wsx";dialog.Multiselect=true;dialog.Title=W1800Text.T("Einladungspaket einlesen");if(dialog.ShowDialog(this)!=DialogResult.OK)return;W1800ExchangeStoreData store=W1800Storage.LoadExchangeStore(dataDirectory);int added=0,updated=0,failed=0;
        // Each file is handled in its own try block, so one bad file does not stop the rest.
        // Packages are matched to stored ones by PackageId. A package whose revision is not higher
        // than the stored one is counted as failed without an audit entry. For example, if R2 is
        // stored, a file with R2 is skipped, while a file with R3 replaces it and counts as
        // updated. A load error or the wrong package type adds a rejected audit entry with the
        // exception message.
        foreach(string file in dialog.FileNames){try{W1800StarterPackage package=W1800Storage.LoadStarterPackage(file);if(package.PackageType!="Invitation")throw new InvalidDataException("Die Datei ist keine Einladung.");W1800StarterPackage existing=store.Invitations.FirstOrDefault(x=>x!=null&&x.PackageId==package.PackageId);if(existing!=null&&existing.Revision>=package.Revision){failed++;continue;}if(existing!=null){store.Invitations.Remove(existing);updated++;}else added++;store.Invitations.Add(package);store.Audit.Add(new W1800ExchangeAuditRecord{Action="Einladung eingelesen",PackageId=package.PackageId,CompetitionId=package.CompetitionId,ClubName=package.HostClubName,Revision=package.Revision,NewRecords=existing==null?1:0,UpdatedRecords=existing!=null?1:0,SourceFile=file,Details="SHA-256 geprüft"});}catch(Exception ex){failed++;store.Audit.Add(new W1800ExchangeAuditRecord{Action="Einladung abgelehnt",SourceFile=file,SkippedRecords=1,Details=ex.Message});}}
        // The store is saved once, after every file has been processed, and then the summary with
        // the three counts is shown.
        W1800Storage.SaveExchangeStore(dataDirectory,store);W500Localization.ShowMessage("Einladungsimport abgeschlossen.\nNeu: "+added+"\nAktualisiert: "+updated+"\nÜbersprungen/abgelehnt: "+failed,"Einladungen eingelesen",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
  }
}
