/*
 * A maximized window places two independent result-entry panels side by side in a split container
 * and keeps the splitter at the middle. Both panels read and change the same AppData and persist
 * through the same save callback. Each panel builds one input per series from the chosen
 * competition's scoring settings, checks the entry, appends a participant, calls save and rolls
 * its own changes back if save throws. Each panel also remembers only its own last saved entry, so
 * undo at one stand never touches the other. After the form is shown, the border style of every
 * text box, spinner and combo box is set once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ZenneRia
{
    // W330 Zweifachansicht für zwei parallele Erfassungsstände.
    internal class W3DualStandForm : Form
    {
        /// <summary>
        /// Shared by reference with both panels, so a result saved at one stand is visible to the
        /// other's duplicate checks.
        /// </summary>
        private readonly AppData data;
        /// <summary>
        /// Handed unchanged to both panels, which call it after every add or remove.
        /// </summary>
        private readonly Action saveAction;
        private StandEntryPanel left;
        private StandEntryPanel right;
        private SplitContainer split;
        /// <summary>
        /// Re-entry guard: assigning SplitterDistance inside BalanceDualStandPanels can lead back
        /// into the same method, and this flag makes that inner call return at once.
        /// </summary>
        private bool balancingSplit;
        public W3DualStandForm(AppData appData, Action save)
        {
            data=appData;
            saveAction=save;
            Text = "BW-09-04-00 Zweifachansicht für zwei parallele Erfassungsstände";
            StartPosition=FormStartPosition.CenterParent;
            WindowState=FormWindowState.Maximized;
            MinimumSize=new Size(900,560);
            AutoScaleMode=AutoScaleMode.Dpi;
            // The notice only informs; the form is still built after it is closed.
            if(data.Competitions==null||data.Competitions.Count==0)
                W500Localization.ShowMessage("Für die Zweifachansicht muss zuerst mindestens ein Wettkampf gespeichert werden.","Kein Wettkampf",MessageBoxButtons.OK,MessageBoxIcon.Information);
            TableLayoutPanel p=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};
            // The top row is fixed at 58 px for the back button; the second row takes all
            // remaining height for the two stands.
            p.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
            p.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            // Right-to-left flow puts the single back button at the right edge of the top bar.
            FlowLayoutPanel top=new FlowLayoutPanel{
                Dock=DockStyle.Fill,
                FlowDirection=FlowDirection.RightToLeft,
                WrapContents=false,
                Padding=new Padding(8,6,12,4)
            };
            Button back=new Button{Text="← Zurück",Width=180,Height=44,Font=new Font("Segoe UI",9.5f,FontStyle.Bold)};
            back.Click+=(a,b)=>Close();
            top.Controls.Add(back);
            p.Controls.Add(top,0,0);
            // Ein verschiebbarer Splitter erlaubt es, den belegten Bereich auch
            // auf exakt gleiche Spaltenbreiten zu ziehen.
            split=new SplitContainer();
            split.Dock=DockStyle.Fill;
            split.Margin=new Padding(0);
            split.Orientation=Orientation.Vertical;
            split.FixedPanel=FixedPanel.None;
            split.IsSplitterFixed=false;
            split.SplitterWidth=8;
            // The two panels differ only in their title; data and save callback are the same
            // objects.
            left=new StandEntryPanel("Stand 1",data,saveAction);
            right=new StandEntryPanel("Stand 2",data,saveAction);
            split.Panel1.Controls.Add(left);
            split.Panel2.Controls.Add(right);
            p.Controls.Add(split,0,1);
            Controls.Add(p);
            // Rebalancing on every resize keeps the two halves equal when the window changes size.
            split.SizeChanged+=(sender,e)=>BalanceDualStandPanels();
            // BeginInvoke queues the work on the message loop, so it runs after the Shown event
            // has returned instead of inside it.
            Shown+=(sender,e)=>BeginInvoke((MethodInvoker)delegate{
                BalanceDualStandPanels();
                NormalizeDualStandFrames(this);
            });
        }
        private void BalanceDualStandPanels()
        {
            // Returns without work while already balancing, before the splitter exists, after
            // disposal, or when the client width is no more than the splitter width plus 40 px.
            if(balancingSplit||split==null||split.IsDisposed||split.ClientSize.Width<=split.SplitterWidth+40)return;
            try{
                balancingSplit=true;
                // Example: a client width of 1208 with the 8 px splitter gives 1200 usable pixels,
                // and with the default minimum panel sizes of 25 the target is 1200/2 = 600.
                int available=split.ClientSize.Width-split.SplitterWidth;
                int min1=Math.Max(0,split.Panel1MinSize);
                // Largest splitter distance that still leaves Panel2 its minimum width.
                int max2=available-Math.Max(0,split.Panel2MinSize);
                // If both minimum widths cannot fit, the splitter is left where it is.
                if(max2<min1)return;
                int distance=Math.Max(min1,Math.Min(max2,available/2));
                // A difference of 1 px is tolerated, so an odd width does not cause a reassignment
                // every time.
                if(Math.Abs(split.SplitterDistance-distance)>1)split.SplitterDistance=distance;
            }finally{balancingSplit=false;}
        }
        /// <summary>
        /// Recursively visits the control and all of its descendants, giving text boxes and
        /// spinners a single-line border and combo boxes the standard flat style, and invalidating
        /// each one so it repaints.
        /// </summary>
        private static void NormalizeDualStandFrames(Control root)
        {
            if(root==null||root.IsDisposed)return;
            TextBoxBase text=root as TextBoxBase;
            if(text!=null){text.BorderStyle=BorderStyle.FixedSingle;text.Invalidate();}
            NumericUpDown spin=root as NumericUpDown;
            if(spin!=null){spin.BorderStyle=BorderStyle.FixedSingle;spin.Invalidate();}
            ComboBox combo=root as ComboBox;
            if(combo!=null){combo.FlatStyle=FlatStyle.Standard;combo.Invalidate();}
            foreach(Control child in root.Controls)NormalizeDualStandFrames(child);
        }

        /// <summary>
        /// One stand's complete entry column: competition choice, shooter fields, series inputs,
        /// status line and the save, clear and undo buttons.
        /// </summary>
        private class StandEntryPanel : UserControl
        {
            private readonly string standName;
            private readonly AppData data;
            private readonly Action saveAction;
            private ComboBox competitionBox;
            private TextBox startNumber,firstName,lastName;
            private ComboBox club;
            private FlowLayoutPanel seriesPanel;
            private Label status;
            /// <summary>
            /// Rebuilt by RebuildSeries; entry i holds the value of series i+1 and has the same
            /// order as the boxes in seriesPanel.
            /// </summary>
            private List<NumericUpDown> seriesInputs=new List<NumericUpDown>();
            // Zustand gehört dem Stand, nicht der gemeinsamen Maske. Eine
            // Korrektur kann dadurch ausschließlich den jeweils zuletzt an
            // diesem Stand gespeicherten Schützen zurücksetzen.
            private string lastCompetitionId="";
            /// <summary>
            /// An empty id means this stand has nothing to undo.
            /// </summary>
            private string lastParticipantId="";
            public StandEntryPanel(string name,AppData appData,Action save)
            {
                standName=name;
                data=appData;
                saveAction=save;
                Dock=DockStyle.Fill;
                Padding=new Padding(10);
                AutoScroll=true;
                // Build must run first, because RefreshCompetitions fills competitionBox and club
                // and, by selecting a competition, triggers RebuildSeries, which uses seriesPanel
                // and status.
                Build();
                RefreshCompetitions();
            }
            private void Build()
            {
                TableLayoutPanel p=new TableLayoutPanel();
                p.Dock=DockStyle.Top;
                p.Height=566;
                p.MinimumSize=new Size(390,566);
                p.Padding=new Padding(2);
                p.ColumnCount=2;
                p.RowCount=10;
                // With FixedSize, every control must go into one of the declared ten rows and two
                // columns.
                p.GrowStyle=TableLayoutPanelGrowStyle.FixedSize;
                p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));
                p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
                // Row heights: a 52 px title, five 46 px field rows, three 50 px rows shared by
                // the series panel, and a 104 px row for status and buttons.
                p.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
                for(int i=1;i<=5;i++)p.RowStyles.Add(new RowStyle(SizeType.Absolute,46));
                p.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
                p.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
                p.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
                p.RowStyles.Add(new RowStyle(SizeType.Absolute,104));
                Label title=new Label();
                title.Text=standName;
                title.Dock=DockStyle.Fill;
                title.Font=new Font("Segoe UI",18,FontStyle.Bold);
                title.TextAlign=ContentAlignment.MiddleLeft;
                title.BackColor=Color.FromArgb(15,23,42);
                title.ForeColor=Color.White;
                title.Padding=new Padding(12,0,0,0);
                p.Controls.Add(title,0,0);
                p.SetColumnSpan(title,2);
                competitionBox=new ComboBox();
                competitionBox.Dock=DockStyle.Fill;
                competitionBox.Margin=new Padding(6,7,8,7);
                competitionBox.DropDownStyle=ComboBoxStyle.DropDownList;
                // Changing the competition rebuilds the series inputs, so any values already typed
                // are discarded.
                competitionBox.SelectedIndexChanged+=(a,b)=>RebuildSeries();
                startNumber=TextBox();
                firstName=TextBox();
                lastName=TextBox();
                club=new ComboBox();
                club.Dock=DockStyle.Fill;
                // DropDown rather than DropDownList, so a club name that is not in the list can
                // still be typed.
                club.DropDownStyle=ComboBoxStyle.DropDown;
                club.Margin=new Padding(6,7,8,7);
                AddRow(p,1,"Wettkampf",competitionBox);
                AddRow(p,2,"Startnummer",startNumber);
                AddRow(p,3,"Vorname",firstName);
                AddRow(p,4,"Nachname",lastName);
                AddRow(p,5,"Organisation",club);
                Label seriesHeader=new Label();
                seriesHeader.Text=W500Localization.T("Serienwerte");
                seriesHeader.Dock=DockStyle.Fill;
                seriesHeader.TextAlign=ContentAlignment.MiddleLeft;
                seriesHeader.Margin=new Padding(3,5,3,5);
                seriesHeader.Font=new Font("Segoe UI",9,FontStyle.Bold);
                seriesPanel=new FlowLayoutPanel();
                seriesPanel.Dock=DockStyle.Fill;
                seriesPanel.AutoScroll=true;
                seriesPanel.WrapContents=true;
                seriesPanel.Padding=new Padding(4);
                seriesPanel.Margin=new Padding(4,3,6,3);
                p.Controls.Add(seriesHeader,0,6);
                p.Controls.Add(seriesPanel,1,6);
                // The series panel spans rows 6 to 8 (150 px) and scrolls when the series boxes do
                // not fit.
                p.SetRowSpan(seriesPanel,3);
                TableLayoutPanel statusRow=new TableLayoutPanel();
                statusRow.Dock=DockStyle.Fill;
                statusRow.ColumnCount=1;
                statusRow.RowCount=2;
                statusRow.Margin=new Padding(0);
                statusRow.Padding=new Padding(0,2,0,0);
                statusRow.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
                statusRow.RowStyles.Add(new RowStyle(SizeType.Percent,100));
                status=new Label();
                status.Dock=DockStyle.Fill;
                status.TextAlign=ContentAlignment.MiddleLeft;
                status.ForeColor=Color.FromArgb(30,64,175);
                status.Padding=new Padding(5,0,5,0);
                status.AutoEllipsis=true;
                statusRow.Controls.Add(status,0,0);
                TableLayoutPanel actions=new TableLayoutPanel();
                actions.Dock=DockStyle.Fill;
                actions.ColumnCount=3;
                actions.RowCount=1;
                actions.Margin=new Padding(0);
                actions.Padding=new Padding(0,4,0,2);
                // Three equal columns, so the three action buttons share the width evenly.
                for(int i=0;i<3;i++)actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333f));
                Button save=new Button();save.Text=W500Localization.T("Ergebnis speichern");save.Dock=DockStyle.Fill;save.AutoSize=false;save.AutoEllipsis=true;save.Margin=new Padding(3);save.Font=new Font("Segoe UI",8.5f,FontStyle.Bold);save.Click+=(a,b)=>SaveResult();
                Button clear=new Button();clear.Text=W500Localization.T("Felder leeren");clear.Dock=DockStyle.Fill;clear.AutoSize=false;clear.AutoEllipsis=true;clear.Margin=new Padding(3);clear.Font=new Font("Segoe UI",8.5f);clear.Click+=(a,b)=>ClearFields();
                Button undo=new Button();undo.Text=W500Localization.T("Letzte Eingabe rückgängig");undo.Dock=DockStyle.Fill;undo.AutoSize=false;undo.AutoEllipsis=true;undo.Margin=new Padding(3);undo.Font=new Font("Segoe UI",8.25f);undo.Click+=(a,b)=>UndoLast();
                actions.Controls.Add(save,0,0);
                actions.Controls.Add(clear,1,0);
                actions.Controls.Add(undo,2,0);
                statusRow.Controls.Add(actions,0,1);
                p.Controls.Add(statusRow,0,9);
                p.SetColumnSpan(statusRow,2);
                Controls.Add(p);
            }
            /// <summary>
            /// Inside this class the call TextBox() resolves to this helper, while new TextBox
            /// still refers to the control type.
            /// </summary>
            private TextBox TextBox(){return new TextBox{Dock=DockStyle.Fill,BorderStyle=BorderStyle.FixedSingle,Margin=new Padding(6,7,8,7)};}
            /// <summary>
            /// Places a bold caption in column 0 and the given control in column 1 of the same row.
            /// </summary>
            private void AddRow(TableLayoutPanel layout,int row,string text,Control control)
            {
                Label l=new Label();
                l.Text=text;l.Dock=DockStyle.Fill;l.TextAlign=ContentAlignment.MiddleLeft;l.Margin=new Padding(3,5,3,5);l.Padding=new Padding(0);l.Font=new Font("Segoe UI",9,FontStyle.Bold);
                layout.Controls.Add(l,0,row);
                layout.Controls.Add(control,1,row);
            }
            private void RefreshCompetitions()
            {
                competitionBox.Items.Clear();
                // Newest competition first, so index 0 is the most recent one; Items.Clear resets
                // the selection, so setting index 0 raises SelectedIndexChanged and builds the
                // series inputs.
                foreach(CompetitionRecord c in data.Competitions.OrderByDescending(x=>x.Date))competitionBox.Items.Add(new CompetitionChoice(c));
                if(competitionBox.Items.Count>0)competitionBox.SelectedIndex=0;
                club.Items.Clear();
                // Zweifachparcours verwenden dieselbe Organisationsdatenbank wie
                // die normale Erfassungsmaske. Landes-/Bundesorganisationen werden
                // bewusst ausgeblendet; ohne Organisationsdatenbank bleiben die
                // vorhandenen Vereinsnamen sichtbar.
                IEnumerable<string> clubNames=data.Organizations!=null
                    ? data.Organizations.Where(x=>x!=null&&x.Active&&(x.OrganizationType??"").IndexOf("Bund",StringComparison.CurrentCultureIgnoreCase)<0&&(x.OrganizationType??"").IndexOf("Landes",StringComparison.CurrentCultureIgnoreCase)<0).Select(x=>x.Name)
                    : (data.Clubs??new List<string>());
                // Organization list: null entries, inactive entries and types containing "Bund" or
                // "Landes" are dropped, ignoring case. When Organizations is non-null but empty,
                // the plain Clubs list is not used. Blank names are then removed, names that
                // differ only in case are merged, and the rest is sorted.
                foreach(string n in clubNames.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x=>x))club.Items.Add(n);
            }
            /// <summary>
            /// Returns null when nothing is selected or the selected item is not a
            /// CompetitionChoice.
            /// </summary>
            private CompetitionRecord SelectedCompetition(){CompetitionChoice x=competitionBox.SelectedItem as CompetitionChoice;return x==null?null:x.Competition;}
            private void RebuildSeries()
            {
                // Clearing first means a competition without usable scoring shows no inputs at
                // all, which SaveResult's count check then catches.
                seriesPanel.Controls.Clear();seriesInputs.Clear();
                CompetitionRecord c=SelectedCompetition();
                if(c==null)return;
                // If any of series count, shots per series or maximum per shot is zero or
                // negative, no inputs are built.
                if(c.SeriesCount<=0||c.ShotsPerSeries<=0||c.MaxPerShot<=0){
                    if(string.IsNullOrWhiteSpace(club.Text))club.Text=c.HostClub;
                    status.Text=W500Localization.T("Wertung unvollständig: Serien, Schüsse je Serie und Maximalwert müssen zuerst in BW-02 festgelegt werden.");
                    return;
                }
                // Example: 6 series × 10 shots × 10 points = 600. A stored official maximum of 0
                // or 600 allows entry here; 590 marks a special scoring and no inputs are built.
                decimal standardMaximum=c.SeriesCount*c.ShotsPerSeries*c.MaxPerShot;
                if(c.OfficialMaximumResultSnapshot>0&&c.OfficialMaximumResultSnapshot!=standardMaximum){
                    if(string.IsNullOrWhiteSpace(club.Text))club.Text=c.HostClub;
                    status.Text=W500Localization.T("Sonderwertung: Ergebnis bitte in BW-03 mit nachvollziehbarer Gesamtkorrektur erfassen.");
                    return;
                }
                for(int i=0;i<c.SeriesCount;i++)
                {
                    TableLayoutPanel box=new TableLayoutPanel();
                    box.Width=112;
                    box.Height=74;
                    box.RowCount=2;
                    box.ColumnCount=1;
                    box.Margin=new Padding(4);
                    Label l=new Label();
                    l.Text=W500Localization.T("Serie")+" "+(i+1);l.Dock=DockStyle.Fill;l.TextAlign=ContentAlignment.MiddleCenter;l.Font=new Font("Segoe UI",8.5f,FontStyle.Bold);
                    // Ohne Bogenregel werden Dezimalwerte in 0,1-Schritten erfasst,
                    // sonst ganze Zahlen. Jede Serie bleibt dabei in genau einer Zelle.
                    NumericUpDown n=new NumericUpDown();
                    n.Dock=DockStyle.Fill;
                    n.Margin=new Padding(6,3,6,6);
                    n.BorderStyle=BorderStyle.FixedSingle;
                    // Competitions without a bow rule key get two decimal places and a 0.1 step;
                    // with a key, whole numbers and a step of 1.
                    n.DecimalPlaces=string.IsNullOrEmpty(c.BowRuleKey)?2:0;
                    n.Minimum=0;
                    // Per-series cap is shots times maximum per shot, for example 10 × 10 = 100.
                    n.Maximum=c.ShotsPerSeries*c.MaxPerShot;
                    n.Increment=string.IsNullOrEmpty(c.BowRuleKey)?0.1m:1;
                    box.Controls.Add(l,0,0);
                    box.Controls.Add(n,0,1);
                    seriesPanel.Controls.Add(box);seriesInputs.Add(n);
                }
                // The host club is filled in only when the organization field is empty, so a typed
                // club survives changes of competition.
                if(string.IsNullOrWhiteSpace(club.Text))club.Text=c.HostClub;
                status.Text=c.DisciplineCode+" – "+c.DisciplineName+" · "+c.Distance;
            }
            /// <summary>
            /// Repeats RebuildSeries' scoring checks, because the stored competition can differ
            /// from the one the inputs were built for.
            /// </summary>
            private void SaveResult()
            {
                CompetitionRecord c=SelectedCompetition();
                if(c==null){W500Localization.ShowMessage(this,"Bitte einen Wettkampf auswählen.");return;}
                if(c.SeriesCount<=0||c.ShotsPerSeries<=0||c.MaxPerShot<=0){
                    W500Localization.ShowMessage(this,"Die Wertung ist unvollständig. Bitte Serien, Schüsse je Serie und Maximalwert zuerst in BW-02 festlegen.");
                    return;
                }
                decimal standardMaximum=c.SeriesCount*c.ShotsPerSeries*c.MaxPerShot;
                if(c.OfficialMaximumResultSnapshot>0&&c.OfficialMaximumResultSnapshot!=standardMaximum){
                    W500Localization.ShowMessage(this,"Diese Sonderwertung kann an diesem Stand nicht nachvollziehbar erfasst werden. Bitte BW-03 mit begründeter Gesamtkorrektur verwenden.");
                    return;
                }
                // Refuses to save when the number of inputs no longer matches the competition's
                // series count.
                if(seriesInputs.Count!=c.SeriesCount){W500Localization.ShowMessage(this,"Die Eingabefelder passen nicht mehr zum Wettkampf. Bitte den Wettkampf erneut auswählen.");return;}
                if(string.IsNullOrWhiteSpace(firstName.Text)&&string.IsNullOrWhiteSpace(lastName.Text)){W500Localization.ShowMessage(this,"Bitte mindestens Vor- oder Nachname eingeben.");return;}
                string number=startNumber.Text.Trim();
                // A start number is checked only when one is entered; existing numbers are trimmed
                // and compared without regard to case.
                if(number.Length>0&&c.Participants.Any(x=>x!=null&&string.Equals((x.StartNumber??"").Trim(),number,StringComparison.CurrentCultureIgnoreCase))){W500Localization.ShowMessage(this,"Die Startnummer ist in diesem Wettkampf bereits vergeben.");return;}
                // A duplicate needs the same first name, last name and club; the same name with a
                // different club is accepted.
                if(c.Participants.Any(x=>x!=null&&string.Equals((x.FirstName??"").Trim(),firstName.Text.Trim(),StringComparison.CurrentCultureIgnoreCase)&&string.Equals((x.LastName??"").Trim(),lastName.Text.Trim(),StringComparison.CurrentCultureIgnoreCase)&&string.Equals((x.Club??"").Trim(),club.Text.Trim(),StringComparison.CurrentCultureIgnoreCase))){W500Localization.ShowMessage(this,"Dieser Schütze ist im ausgewählten Wettkampf bereits vorhanden.");return;}
                var p=new ParticipantResult();
                p.StartNumber=number;p.FirstName=firstName.Text.Trim();p.LastName=lastName.Text.Trim();p.Club=club.Text.Trim();p.ValueClass="Offene Wertung";
                p.SeriesValues=seriesInputs.Select(x=>x.Value).ToList();
                // Validate reports rule violations as InvalidDataException, which is shown to the
                // user, and nothing is added.
                try{BW0300Scoring.Validate(c,p);}
                catch(System.IO.InvalidDataException ex){W500Localization.ShowMessage(this,ex.Message);return;}
                // The official maximum is used when it is positive; by the earlier check it then
                // equals the standard maximum, so for 6 × 10 × 10 the limit is 600.
                decimal wgMaximum=(c.OfficialMaximumResultSnapshot>0?c.OfficialMaximumResultSnapshot:standardMaximum);
                if(p.Total>wgMaximum){W500Localization.ShowMessage(this,"Das Gesamtergebnis überschreitet den für diesen Wettkampf gespeicherten offiziellen Maximalwert von "+wgMaximum.ToString("0.##",CultureInfo.CurrentCulture)+".");return;}
                // Club matched by name; with no match, the organization id stays empty and the
                // competition's federation is used.
                OrganizationRecord organization=W3DataTools.FindByName(data,p.Club);
                p.OrganizationIdSnapshot=organization==null?"":organization.Id;p.OrganizationNameSnapshot=p.Club;p.FederationSnapshot=organization==null?c.Federation:organization.Federation;
                // Members are matched by trimmed first and last name only, ignoring case; the
                // first match wins.
                MemberRecord mem=data.Members.FirstOrDefault(x=>x!=null&&string.Equals((x.FirstName??"").Trim(),p.FirstName,StringComparison.CurrentCultureIgnoreCase)&&string.Equals((x.LastName??"").Trim(),p.LastName,StringComparison.CurrentCultureIgnoreCase));
                // Among memberships in the same organization by id or name, a primary one is taken
                // first.
                if(mem!=null){p.MemberId=mem.Id;MembershipRecord ms=data.Memberships.Where(x=>x!=null&&x.MemberId==mem.Id&&(x.OrganizationId==p.OrganizationIdSnapshot||string.Equals(x.OrganizationName,p.OrganizationNameSnapshot,StringComparison.CurrentCultureIgnoreCase))).OrderByDescending(x=>x.IsPrimary).FirstOrDefault();if(ms!=null)p.MemberNumberSnapshot=ms.MemberNumber;}
                // Kept so the competition can be restored exactly if saving fails.
                DateTime oldChanged=c.ModifiedAt;int oldRevision=c.Revision;
                // The revision is always at least 2 afterwards: 0 becomes 2, and 5 becomes 6.
                c.Participants.Add(p);c.ModifiedAt=DateTime.Now;c.Revision=System.Math.Max(1,c.Revision)+1;
                // If save throws, this exact object is removed by reference and the timestamp and
                // revision are restored. The undo target stays at the previous entry.
                try{if(saveAction!=null)saveAction();}
                catch(Exception ex){c.Participants.RemoveAll(x=>object.ReferenceEquals(x,p));c.ModifiedAt=oldChanged;c.Revision=oldRevision;W500Localization.ShowMessage(this,ex.Message);return;}
                // Set only after a successful save, so undo always refers to a stored entry.
                lastCompetitionId=c.Id;
                lastParticipantId=p.Id;
                status.Text=W500Localization.T("Gespeichert: ")+p.FullName+" · "+p.Total.ToString("0.##",CultureInfo.CurrentCulture)+" "+W500Localization.T("Ringe")+" · "+DateTime.Now.ToString("HH:mm:ss");
                // Competition and club stay selected for the next shooter at this stand.
                ClearFieldsKeepStatus();
            }
            /// <summary>
            /// Looks up the entry by id rather than by a held reference, so an entry removed or
            /// replaced elsewhere is reported instead of being removed twice.
            /// </summary>
            private void UndoLast()
            {
                if(string.IsNullOrWhiteSpace(lastParticipantId)){W500Localization.ShowMessage(this,"Für "+standName+" ist keine letzte Eingabe zum Rückgängigmachen vorhanden.");return;}
                CompetitionRecord c=data.Competitions.FirstOrDefault(x=>x!=null&&x.Id==lastCompetitionId);
                ParticipantResult p=c==null?null:c.Participants.FirstOrDefault(x=>x!=null&&x.Id==lastParticipantId);
                if(p==null){W500Localization.ShowMessage(this,"Die letzte Eingabe wurde bereits verändert oder entfernt.");return;}
                // If the user cancels the confirmation, nothing is changed.
                if(!W343DeletionSafety.Confirm(this,"Letzte Eingabe endgültig entfernen","Teilnehmer: "+p.FullName,"Abhängige Ergebnisdatensätze: 1"))return;
                // The position is kept so a failed save can put the entry back where it was.
                int oldIndex=c.Participants.IndexOf(p);
                DateTime oldChanged=c.ModifiedAt;int oldRevision=c.Revision;
                c.Participants.Remove(p);c.ModifiedAt=DateTime.Now;c.Revision=System.Math.Max(1,c.Revision)+1;
                try
                {
                    if(saveAction!=null)saveAction();
                }
                catch(Exception ex)
                {
                    // Clamped to the current list bounds before re-inserting.
                    c.Participants.Insert(Math.Min(Math.Max(0,oldIndex),c.Participants.Count),p);
                    c.ModifiedAt=oldChanged;
                    c.Revision=oldRevision;
                    W500Localization.ShowMessage(this,ex.Message);
                    return;
                }
                status.Text=W500Localization.T("Letzte Eingabe entfernt: ")+p.FullName;
                // Cleared only after success, so undo goes back one entry only and a second click
                // reports that nothing is left.
                lastParticipantId="";
                lastCompetitionId="";
            }
            private void ClearFields()
            {
                ClearFieldsKeepStatus();
                status.Text=W500Localization.T("Eingabefelder geleert.");
            }
            /// <summary>
            /// Start number, names and series values are reset, while club and competition stay;
            /// focus goes to the first-name field for the next entry.
            /// </summary>
            private void ClearFieldsKeepStatus()
            {
                startNumber.Text="";firstName.Text="";lastName.Text="";
                foreach(var x in seriesInputs)x.Value=0;
                firstName.Focus();
            }
            /// <summary>
            /// Wraps a competition so the combo box shows the record's own text and
            /// SelectedCompetition can get the record back.
            /// </summary>
            private class CompetitionChoice
            {
                public CompetitionRecord Competition;
                public CompetitionChoice(CompetitionRecord item){Competition=item;}
                public override string ToString(){return Competition==null?"":Competition.ToString();}
            }
        }
    }
}
