/*
 * Builds the log-entry side of the main form. It commits participant edits together with any
 * correction or result-entry record they need, shows a modal editor for single log entries, and
 * renders stored entries as readable text. KrhCommitParticipant works on a clone of current. It
 * may open KrhEditEntry to collect a correction, records it through BW0300KrhCore, validates, and
 * then hands the clone to KrhCommitCompetition. The small Krh* factories build the labelled
 * two-column rows of the editor dialog. KrhEntryText and its helpers decode length-prefixed result
 * snapshots into localized multi-line text.
 */
using System;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Drawing.Printing;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Media;
using System.IO.Packaging;

namespace ZenneRia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Compares two results while ignoring CreatedAt, ModifiedAt and Revision. It copies those
        /// three from before onto a clone of after, XML-serializes both with one serializer, and
        /// compares the texts ordinally, so any other serialized difference makes them unequal.
        /// </summary>
        private static bool KrhParticipantPayloadEqual(ParticipantResult before, ParticipantResult after)
        {
            // Cloning keeps the caller's replacement object unchanged.
            ParticipantResult c=KrhClone(after); c.CreatedAt=before.CreatedAt;c.ModifiedAt=before.ModifiedAt;c.Revision=before.Revision;
            XmlSerializer s=new XmlSerializer(typeof(ParticipantResult));
            using(StringWriter a=new StringWriter(CultureInfo.InvariantCulture),b=new StringWriter(CultureInfo.InvariantCulture)){s.Serialize(a,before);s.Serialize(b,c);return string.Equals(a.ToString(),b.ToString(),StringComparison.Ordinal);}
        }
        /// <summary>
        /// Adds or replaces a participant in a clone of the competition and commits it. Returns
        /// false only when a required correction dialog is cancelled, and true after a commit or
        /// when only metadata differed.
        /// </summary>
        private bool KrhCommitParticipant(ParticipantResult replacement, bool adding)
        {
            // Adding an Id that is already present (index >= 0) throws, and so does editing an Id
            // that is absent (index -1). Null slots are skipped by the search.
            KrhRequireWritable(false); CompetitionRecord c=KrhClone(current);int index=c.Participants.FindIndex(x=>x!=null&&x.Id==replacement.Id); if(!adding&&index<0||adding&&index>=0)throw new InvalidOperationException(KrhT("selectParticipant"));
            ParticipantResult before=index<0?null:c.Participants[index];
            // A metadata-only change writes no log entry and does not commit.
            if(before!=null&&KrhParticipantPayloadEqual(before,replacement)) return true;
            bool wasPending=before!=null&&BW0300Scoring.IsPendingRegistration(before);
            // A pending registration has no prior result, so only a differing score fingerprint on
            // an existing, non-pending participant counts as a changed result.
            bool changedResult=before!=null&&!wasPending&&KrhScoreFingerprint(before)!=KrhScoreFingerprint(replacement);
            // A correction entry is required for a changed result, or for a new or pending
            // participant that arrives with a total correction. In client mode no dialog opens and
            // the change goes ahead without one. A cancelled dialog returns false before the clone
            // is touched.
            BW0300KrhEntry required=null;if(changedResult||((adding||wasPending)&&replacement.HasTotalCorrection)){if(!W6100MultiUser.ClientModeSelected){required=KrhEditEntry(BW0300KrhKind.Correction,null,replacement.Id,replacement.TotalCorrectionReason,replacement);if(required==null)return false;}}
            // This must come before the recording calls below, which receive the clone already
            // holding the replacement.
            if(adding)c.Participants.Add(replacement);else c.Participants[index]=replacement;
            if(required!=null){
                // A new participant has no prior state, so the baseline is the replacement with
                // every total-correction field reset. The record then sets the corrected total
                // against an uncorrected one.
                if(before==null){before=KrhClone(replacement);before.HasTotalCorrection=false;before.CorrectedTotal=0;before.CalculatedTotalAtCorrection=0;before.TotalCorrectionReason="";before.TotalCorrectedAt=DateTime.MinValue;}
                BW0300KrhCore.RecordCorrection(c,before,replacement,required.Actor,required.Reason,required.Phase,required.EndNumber,required.RuleReference,required.EvidenceReference);
            }else if((adding||wasPending)&&!W6100MultiUser.ClientModeSelected){
                // The first result for a new or pending participant is logged with the director as
                // actor, or "BW1" when the director is blank.
                BW0300KrhCore.RecordResultEntry(c,before,replacement,string.IsNullOrWhiteSpace(c.Director)?"BW1":c.Director,KrhT("resultRecorded"));
            }
            // If Validate throws, the clone is never committed and current stays as it was.
            BW0300Scoring.Validate(c,replacement);KrhCommitCompetition(c,false,null);return true;
        }
        private static Label KrhLabel(string key){return new Label{Text=KrhT(key),AutoSize=true,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Tag="NO_LOCALIZE",Margin=new Padding(4,7,8,4)};}
        /// <summary>
        /// Multiline boxes accept up to 4000 characters, single-line boxes up to 500.
        /// </summary>
        private static TextBox KrhTextBox(bool multiline){return new TextBox{Dock=DockStyle.Fill,Multiline=multiline,ScrollBars=multiline?ScrollBars.Vertical:ScrollBars.None,Tag="NO_LOCALIZE",MaxLength=multiline?4000:500,Margin=new Padding(4)};}
        private static Button KrhButton(string key,EventHandler handler){var b=new Button{Text=KrhT(key),AutoSize=true,MinimumSize=new Size(110,34),Tag="NO_LOCALIZE",Margin=new Padding(5),Padding=new Padding(8,3,8,3)};b.Click+=handler;return b;}
        /// <summary>
        /// Lists every name of enum T, each labelled by the translation of prefix plus the name and
        /// storing the name as Value. The first name is preselected.
        /// </summary>
        private static ComboBox KrhEnum<T>(string prefix){var c=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,Tag="NO_LOCALIZE",Margin=new Padding(4),DropDownWidth=500};foreach(string n in Enum.GetNames(typeof(T)))c.Items.Add(new KrhChoice{Value=n,Label=KrhT(prefix+n)});if(c.Items.Count>0)c.SelectedIndex=0;return c;}
        /// <summary>
        /// Reverses KrhEnum by parsing the stored name case-sensitively. Throws with the "invalid"
        /// text when nothing is selected.
        /// </summary>
        private static T KrhSelected<T>(ComboBox combo){var item=combo.SelectedItem as KrhChoice;if(item==null)throw new InvalidOperationException(KrhT("invalid"));return(T)Enum.Parse(typeof(T),item.Value,false);}
        /// <summary>
        /// Leaves the selection unchanged when no item matches. Every item must be a KrhChoice or
        /// the cast throws.
        /// </summary>
        private static void KrhSelect(ComboBox combo,string value){for(int i=0;i<combo.Items.Count;i++)if(((KrhChoice)combo.Items[i]).Value==value){combo.SelectedIndex=i;return;}}
        /// <summary>
        /// The first entry, with Value "", stands for the whole competition; non-null participants
        /// follow in start-number order. A null or unknown selectedId leaves that first entry
        /// selected.
        /// </summary>
        private ComboBox KrhParticipants(string selectedId){
            var combo=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,Tag="NO_LOCALIZE",DropDownWidth=650,Margin=new Padding(4)};combo.Items.Add(new KrhChoice{Value="",Label=KrhT("wholeCompetition")});
            foreach(ParticipantResult p in current.Participants.Where(x=>x!=null).OrderBy(x=>x.StartNumber))combo.Items.Add(new KrhChoice{Value=p.Id,Label=p.StartNumber+" — "+p.FullName+" — "+p.Club});
            combo.SelectedIndex=0;KrhSelect(combo,selectedId??"");return combo;
        }
        /// <summary>
        /// RowCount is read and then incremented, so r is the new row's index. The translated label
        /// goes in column 0 and the control in column 1, in a row of fixed pixel height.
        /// </summary>
        private static void KrhRow(TableLayoutPanel table,string label,Control control,int height){int r=table.RowCount++;table.RowStyles.Add(new RowStyle(SizeType.Absolute,height));table.Controls.Add(KrhLabel(label),0,r);table.Controls.Add(control,1,r);}
        private static TableLayoutPanel KrhEditorTable(){return new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,RowCount=0,Padding=new Padding(12),Tag="NO_LOCALIZE",ColumnStyles={new ColumnStyle(SizeType.Percent,34),new ColumnStyle(SizeType.Percent,66)}};}
        private static Form KrhDialog(string title){return new Form{Text=KrhT(title),Size=new Size(1020,760),MinimumSize=new Size(860,570),StartPosition=FormStartPosition.CenterParent,AutoScaleMode=AutoScaleMode.Dpi,Tag="NO_LOCALIZE"};}
        private static void KrhShowError(IWin32Window owner,Exception error){MessageBox.Show(owner,error.Message,KrhT("invalid"),MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        /// <summary>
        /// Any code starting "6.6" (e.g. "6.61") gives ThreeDRound, exactly "6.30", "6.40" or
        /// "6.50" gives FieldRound, and everything else gives Qualification. That includes a null
        /// competition or code.
        /// </summary>
        private BW0300KrhPhase KrhDefaultPhase(){string d=current==null?"":current.DisciplineCode??"";if(d.StartsWith("6.6",StringComparison.Ordinal))return BW0300KrhPhase.ThreeDRound;if(d=="6.30"||d=="6.40"||d=="6.50")return BW0300KrhPhase.FieldRound;return BW0300KrhPhase.Qualification;}
        /// <summary>
        /// Returns the entry built on Save, or null after Cancel or closing the window. A related
        /// entry fixes the participant and phase. pendingParticipant lets a participant not yet in
        /// current be listed and selected.
        /// </summary>
        private BW0300KrhEntry KrhEditEntry(BW0300KrhKind kind,BW0300KrhEntry related,string participantId,string suggestedReason,ParticipantResult pendingParticipant=null){
            BW0300KrhEntry result=null;using(var dialog=KrhDialog(kind==BW0300KrhKind.Correction?"correctionTitle":"entryTitle")){
                var panel=new Panel{Dock=DockStyle.Fill,AutoScroll=true,Tag="NO_LOCALIZE"};var table=KrhEditorTable();panel.Controls.Add(table);
                // Corrections and entries tied to a related entry keep the participant that was
                // passed in, so the picker is disabled for them.
                var participant=KrhParticipants(participantId);if(pendingParticipant!=null&&!participant.Items.Cast<KrhChoice>().Any(x=>x.Value==pendingParticipant.Id)){participant.Items.Add(new KrhChoice{Value=pendingParticipant.Id,Label=pendingParticipant.StartNumber+" — "+pendingParticipant.FullName+" — "+pendingParticipant.Club});KrhSelect(participant,pendingParticipant.Id);}participant.Enabled=kind!=BW0300KrhKind.Correction&&related==null;
                ComboBox phase=KrhEnum<BW0300KrhPhase>("phase_");KrhSelect(phase,(related==null?KrhDefaultPhase():related.Phase).ToString());phase.Enabled=related==null;
                // The range runs from 0 to the series count, with a negative count clamped to 0. A
                // related end above the maximum is clamped down so assigning Value does not throw.
                var end=new NumericUpDown{Dock=DockStyle.Fill,Minimum=0,Maximum=Math.Max(0,current.SeriesCount),Tag="NO_LOCALIZE"};if(related!=null)end.Value=Math.Min(end.Maximum,related.EndNumber);
                TextBox actor=KrhTextBox(false);actor.Text=current.Director??"";TextBox reason=KrhTextBox(true);reason.Text=suggestedReason??"";TextBox changed=KrhTextBox(true);TextBox rule=KrhTextBox(false);TextBox evidence=KrhTextBox(false);CheckBox confirmed=new CheckBox{Text=KrhT("confirmDecision"),Dock=DockStyle.Fill,AutoSize=true,Tag="NO_LOCALIZE"};
                // Appeals start at ManualOther, not at the first enum member.
                ComboBox incident=KrhEnum<BW0300KrhIncident>("incident_");ComboBox appeal=KrhEnum<BW0300KrhAppeal>("appeal_");KrhSelect(appeal,BW0300KrhAppeal.ManualOther.ToString());
                DateTimePicker reference=new DateTimePicker{Dock=DockStyle.Fill,Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy HH:mm:ss",Value=DateTime.Now,Tag="NO_LOCALIZE"};
                // Received and next-match times start unchecked, and an unchecked picker stores no
                // value on Save.
                DateTimePicker received=new DateTimePicker{Dock=DockStyle.Fill,Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy HH:mm:ss",ShowCheckBox=true,Value=DateTime.Now,Checked=false,Tag="NO_LOCALIZE"};
                DateTimePicker next=new DateTimePicker{Dock=DockStyle.Fill,Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy HH:mm:ss",ShowCheckBox=true,Value=DateTime.Now.AddHours(1),Checked=false,Tag="NO_LOCALIZE"};
                TextBox deadline=KrhTextBox(false);deadline.ReadOnly=true;
                // Setting SelectedIndex to 0 needs ChecklistKeys to hold at least one key.
                ComboBox checklist=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,Tag="NO_LOCALIZE",DropDownWidth=600};foreach(string key in BW0300KrhCore.ChecklistKeys)checklist.Items.Add(new KrhChoice{Value=key,Label=KrhT("checklist_"+key)});checklist.SelectedIndex=0;
                CheckBox checklistPassed=new CheckBox{Text=KrhT("checklistPassed"),Dock=DockStyle.Fill,AutoSize=true,Tag="NO_LOCALIZE"};
                // Every kind gets these rows. Rows below are added only for kinds that use them,
                // and hidden controls keep their defaults.
                KrhRow(table,"kind",new Label{Text=KrhT("kind_"+kind),Dock=DockStyle.Fill,Tag="NO_LOCALIZE",TextAlign=ContentAlignment.MiddleLeft},38);KrhRow(table,"participant",participant,38);KrhRow(table,"phase",phase,38);KrhRow(table,"end",end,38);
                if(kind==BW0300KrhKind.Incident)KrhRow(table,"incidentType",incident,38);
                if(kind==BW0300KrhKind.Appeal){KrhRow(table,"appealType",appeal,38);KrhRow(table,"referenceTime",reference,38);KrhRow(table,"receivedTime",received,38);KrhRow(table,"nextMatch",next,38);KrhRow(table,"deadline",deadline,38);
                    // Recomputes the deadline when the appeal type, phase, reference time or
                    // next-match time changes, and once immediately so the box is filled on
                    // opening. Times go in as UTC and the result is shown in local time. The
                    // received time is not an input. An InvalidDataException puts its message in
                    // the box.
                    EventHandler update=(s,e)=>{try{var dl=BW0300KrhCore.ComputeAppealDeadline(current,KrhSelected<BW0300KrhAppeal>(appeal),KrhSelected<BW0300KrhPhase>(phase),(DateTime?)reference.Value.ToUniversalTime(),next.Checked?(DateTime?)next.Value.ToUniversalTime():null);deadline.Text=dl.HasValue?dl.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss",CultureInfo.CurrentCulture):KrhT("noDeadline");}catch(InvalidDataException ex){deadline.Text=ex.Message;}};appeal.SelectedIndexChanged+=update;phase.SelectedIndexChanged+=update;reference.ValueChanged+=update;next.ValueChanged+=update;update(null,EventArgs.Empty);}
                if(kind==BW0300KrhKind.Checklist){KrhRow(table,"checklistItem",checklist,44);KrhRow(table,"status",checklistPassed,52);}
                // The changed box appears only for resolutions. For other non-checklist kinds its
                // empty text becomes NewValue.
                KrhRow(table,"actor",actor,38);KrhRow(table,"reason",reason,100);if(kind==BW0300KrhKind.Resolution)KrhRow(table,"changed",changed,100);KrhRow(table,"rule",rule,38);KrhRow(table,"evidence",evidence,38);KrhRow(table,"status",confirmed,52);
                // Right-to-left flow puts the first button added, Save, at the right edge.
                var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,FlowDirection=FlowDirection.RightToLeft,WrapContents=true,Tag="NO_LOCALIZE"};
                // Save stores times in UTC and sets unused fields to None, null or "". A
                // correction is checked here for actor, reason and the confirmation tick. Every
                // other kind is trial-appended with Append against KrhClone(current), and that
                // clone is not kept. Any exception clears result, shows the message and leaves the
                // dialog open.
                buttons.Controls.Add(KrhButton("save",(s,e)=>{try{KrhRequireWritable(true);result=new BW0300KrhEntry{Kind=kind,Phase=KrhSelected<BW0300KrhPhase>(phase),ParticipantId=((KrhChoice)participant.SelectedItem).Value,EndNumber=(int)end.Value,Actor=actor.Text.Trim(),Reason=reason.Text.Trim(),NewValue=kind==BW0300KrhKind.Checklist?(checklistPassed.Checked?"true":"false"):changed.Text.Trim(),RuleReference=rule.Text.Trim(),EvidenceReference=evidence.Text.Trim(),Confirmed=confirmed.Checked,RelatedEntryId=related==null?"":related.Id,IncidentType=kind==BW0300KrhKind.Incident?KrhSelected<BW0300KrhIncident>(incident):BW0300KrhIncident.None,AppealType=kind==BW0300KrhKind.Appeal?KrhSelected<BW0300KrhAppeal>(appeal):BW0300KrhAppeal.None,ReferenceUtc=kind==BW0300KrhKind.Appeal?(DateTime?)reference.Value.ToUniversalTime():null,ReceivedUtc=kind==BW0300KrhKind.Appeal&&received.Checked?(DateTime?)received.Value.ToUniversalTime():null,NextMatchUtc=kind==BW0300KrhKind.Appeal&&next.Checked?(DateTime?)next.Value.ToUniversalTime():null,ChecklistKey=kind==BW0300KrhKind.Checklist?((KrhChoice)checklist.SelectedItem).Value:""};if(kind==BW0300KrhKind.Correction){if(string.IsNullOrWhiteSpace(result.Actor)||string.IsNullOrWhiteSpace(result.Reason)||!result.Confirmed)throw new InvalidDataException(KrhT("correctionReasonRequired"));}else BW0300KrhCore.Append(KrhClone(current),result);dialog.DialogResult=DialogResult.OK;}catch(Exception ex){result=null;KrhShowError(dialog,ex);}}));
                buttons.Controls.Add(KrhButton("cancel",(s,e)=>{dialog.DialogResult=DialogResult.Cancel;}));
                // Adding the Fill panel before the Bottom button bar lets the bar claim its edge
                // first, so the panel takes the remaining space.
                dialog.Controls.Add(panel);dialog.Controls.Add(buttons);W400ThemeManager.ShowDialogPrepared(dialog,this);
            }
            return result;
        }
        /// <summary>
        /// Two sentinel values map to fixed texts. Anything that does not parse as a
        /// length-prefixed field list is returned unchanged.
        /// </summary>
        private static string KrhReadableSnapshot(string value){
            if(value=="NO_PRIOR_RESULT")return KrhT("noPriorResult");if(value=="RESULT_REMOVED")return KrhT("resultRemoved");
            var fields=new List<string>();int pos=0;
            // Each field is a decimal length, a colon, then that many characters, so "3:abc1:7"
            // yields "abc" and "7". NumberStyles.None allows digits only. The length check keeps
            // Substring inside the string, and any violation returns the raw value.
            while(pos<(value??"").Length){int colon=value.IndexOf(':',pos);int len;if(colon<0||!int.TryParse(value.Substring(pos,colon-pos),NumberStyles.None,CultureInfo.InvariantCulture,out len)||len<0||len>value.Length-colon-1)return value;fields.Add(value.Substring(colon+1,len));pos=colon+1+len;}
            // Exactly 16 fields are expected; otherwise the raw value is shown, or "" for null.
            if(fields.Count!=16)return value??"";
            // If field 2 is "1", field 3 is shown as the corrected total; otherwise field 1 is the
            // total. Field 11 is the series; if field 12 is "1", field 13 holds the original tokens.
            return KrhT("total")+": "+(fields[2]=="1"?fields[3]+" ("+KrhT("kind_Correction")+")":fields[1])+Environment.NewLine+KrhT("seriesValues")+": "+fields[11]+Environment.NewLine+KrhT("originalTokens")+": "+(fields[12]=="1"?fields[13]:KrhT("detailsNotEntered"));
        }
        /// <summary>
        /// A participant no longer in current is shown by the label snapshot stored with the entry,
        /// plus its Id.
        /// </summary>
        private string KrhParticipantLabel(BW0300KrhEntry entry){if(string.IsNullOrEmpty(entry.ParticipantId))return KrhT("wholeCompetition");var p=current.Participants.FirstOrDefault(x=>x!=null&&x.Id==entry.ParticipantId);return p!=null?p.FullName:KrhT("historicalParticipant")+": "+entry.ParticipantLabelSnapshot+" ["+entry.ParticipantId+"]";}
        private string KrhEntryText(BW0300KrhEntry entry){
            // A null entry renders as an empty string.
            if(entry==null)return "";
            // Corrections and result entries decode their original and changed values as
            // snapshots. A checklist entry shows "true" as passed and any other value as open.
            // Other kinds show raw text.
            var values=new List<string>{KrhT("kind")+": "+KrhT("kind_"+entry.Kind),KrhT("time")+": "+entry.TimestampUtc.ToLocalTime().ToString("G",CultureInfo.CurrentCulture),KrhT("phase")+": "+KrhT("phase_"+entry.Phase),KrhT("participant")+": "+KrhParticipantLabel(entry),KrhT("end")+": "+entry.EndNumber.ToString(CultureInfo.CurrentCulture),KrhT("actor")+": "+entry.Actor,KrhT("reason")+": "+entry.Reason,KrhT("original")+": "+((entry.Kind==BW0300KrhKind.Correction||entry.Kind==BW0300KrhKind.ResultEntry)?KrhReadableSnapshot(entry.OriginalValue):entry.OriginalValue),KrhT("changed")+": "+((entry.Kind==BW0300KrhKind.Correction||entry.Kind==BW0300KrhKind.ResultEntry)?KrhReadableSnapshot(entry.NewValue):(entry.Kind==BW0300KrhKind.Checklist?KrhT(entry.NewValue=="true"?"checklistPassed":"open"):entry.NewValue)),KrhT("rule")+": "+entry.RuleReference,KrhT("evidence")+": "+entry.EvidenceReference};
            // Incident and appeal type lines are added only when the type is not None.
            if(entry.IncidentType!=BW0300KrhIncident.None)values.Add(KrhT("incidentType")+": "+KrhT("incident_"+entry.IncidentType));if(entry.AppealType!=BW0300KrhAppeal.None)values.Add(KrhT("appealType")+": "+KrhT("appeal_"+entry.AppealType));
            // Every appeal gets a received line, showing "not recorded" when no time was stored.
            if(entry.Kind==BW0300KrhKind.Appeal)values.Add(KrhT("receivedTime")+": "+(entry.ReceivedUtc.HasValue?entry.ReceivedUtc.Value.ToLocalTime().ToString("G",CultureInfo.CurrentCulture):KrhT("notRecorded")));
            if(entry.DeadlineUtc.HasValue)values.Add(KrhT("deadline")+": "+entry.DeadlineUtc.Value.ToLocalTime().ToString("G",CultureInfo.CurrentCulture));
            if(!string.IsNullOrWhiteSpace(entry.ChecklistKey))values.Add(KrhT("checklistItem")+": "+KrhT("checklist_"+entry.ChecklistKey));
            // Fields are separated by a blank line.
            return string.Join(Environment.NewLine+Environment.NewLine,values.ToArray());
        }
    }
}
