/*
 * Edits the organizations, members and memberships of the shared AppData in a three-tab form,
 * writing each cell edit straight into the record objects through setter delegates handed to
 * W3RecordGrid. Each grid's Changed collection gathers the records that Save stamps, and MarkDirty
 * flags unsaved work. The constructor normalizes the data and then serializes the four lists, so
 * that answering No on close can put them back. Setters such as RenameOrganization,
 * ChangeMemberClub and SetPrimary keep related records consistent, and RefreshAll refills all
 * three grids after records are added or removed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// 4.1 Verbände, Vereine und Benutzer: edits organizations (federations and clubs), members
    /// and their memberships in one form. Edits go straight into the records; Speichern stamps
    /// the edited records and runs the save action, closing without saving restores the lists.
    /// </summary>
    internal class W3MasterDataForm : Form
    {
        private static readonly string[] Genders = { "weiblich", "männlich", "divers" };

        private readonly AppData data;
        private readonly Action saveAction;
        private readonly TabControl tabs;
        private W3RecordGrid<OrganizationRecord> organizationGrid;
        private W3RecordGrid<MemberRecord> memberGrid;
        private W3RecordGrid<MembershipRecord> membershipGrid;
        private readonly Label status;
        /// <summary>
        /// Set by MarkDirty and cleared only after a successful save; OnFormClosing asks about
        /// saving only while it is set.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// XML snapshots of the four lists, taken at construction and after each successful save;
        /// Restore reloads them when the user discards changes.
        /// </summary>
        private string savedOrganizations, savedMembers, savedMemberships, savedClubs;

        public W3MasterDataForm(AppData appData, Action save)
        {
            // A null data set is replaced by an empty one, so the grids still have lists to show.
            data = appData ?? new AppData();
            saveAction = save;
            W3DataTools.EnsureW3Data(data);
            // The snapshot is taken after EnsureW3Data, so a discard returns to the normalized
            // lists, including any default federation, ids and timestamps that normalizing added.
            TakeSnapshot();

            Text = "4.1 " + W500Localization.ProgramText("Verbände, Vereine und Benutzer");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1280, 780);
            MinimumSize = new Size(940, 580);
            AutoScaleMode = AutoScaleMode.Dpi;

            tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(BuildOrganizationPage());
            tabs.TabPages.Add(BuildMemberPage());
            tabs.TabPages.Add(BuildMembershipPage());
            // Switching tabs refills every grid, which also re-filters the memberships to the
            // member now selected on the member tab.
            tabs.SelectedIndexChanged += delegate { RefreshAll(); };

            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            Button back = new Button { Text = "← " + W500Localization.ProgramText("Zurück"), Width = 170, Height = 40 };
            Button saveButton = new Button { Text = W500Localization.ProgramText("Speichern"), Width = 170, Height = 40 };
            status = new Label { AutoSize = false, Width = 420, Height = 40, TextAlign = ContentAlignment.MiddleLeft };
            back.Click += delegate { Close(); };
            saveButton.Click += delegate { Save(); };
            bottom.Controls.Add(back);
            bottom.Controls.Add(saveButton);
            bottom.Controls.Add(status);

            Controls.Add(tabs);
            Controls.Add(bottom);
            FormClosing += OnFormClosing;
            // RefreshAll needs all three grids, so it runs only after every page has been built.
            RefreshAll();
        }

        private TabPage BuildOrganizationPage()
        {
            organizationGrid = new W3RecordGrid<OrganizationRecord>(false);
            // Name goes through RenameOrganization so that dependent records follow the new name;
            // the other setters store the value trimmed or as chosen.
            organizationGrid.TextColumn("Kennung", r => r.OrganizationCode, (r, v) => r.OrganizationCode = v.Trim(), 70)
                .TextColumn("Name", r => r.Name, RenameOrganization, 200)
                .TextColumn("Kurzname", r => r.ShortName, (r, v) => r.ShortName = v.Trim(), 80)
                .ChoiceColumn("Art", W3DataTools.OrganizationTypes, r => r.OrganizationType, (r, v) => r.OrganizationType = v, 120)
                .ChoiceColumn("Verband", FederationNames(), r => r.Federation, (r, v) => r.Federation = v, 70)
                .TextColumn("Region", r => r.Region, (r, v) => r.Region = v.Trim(), 90)
                .CheckColumn("Aktiv", r => r.Active, (r, v) => r.Active = v);
            // Any cell edit the grid reports marks the form dirty.
            organizationGrid.RecordEdited += delegate { MarkDirty(); };
            return Page("Verbände und Vereine", organizationGrid,
                ActionButton("Neue Organisation", AddOrganization),
                ActionButton("Organisation löschen", DeleteOrganization));
        }

        private TabPage BuildMemberPage()
        {
            memberGrid = new W3RecordGrid<MemberRecord>(false);
            // The user code gets no setter; codes come from AddMember and ChangeMemberClub.
            memberGrid.TextColumn("Benutzerkennung", r => r.UserCode, null, 90)
                .TextColumn("Vorname", r => r.FirstName, (r, v) => r.FirstName = v.Trim(), 100)
                .TextColumn("Nachname", r => r.LastName, (r, v) => r.LastName = v.Trim(), 100)
                .TextColumn("Geburtsdatum", r => r.BirthDate, (r, v) => r.BirthDate = v.Trim(), 80)
                .ChoiceColumn("Geschlecht", Genders, r => r.Gender, (r, v) => r.Gender = v, 70)
                .ChoiceColumn("Verein", ClubNames(), r => r.Club, ChangeMemberClub, 160)
                .TextColumn("Mitgliedsnr.", r => r.MemberNumber, (r, v) => r.MemberNumber = v.Trim(), 70)
                .TextColumn("Verbandsnr.", r => r.FederationNumber, (r, v) => r.FederationNumber = v.Trim(), 70)
                .TextColumn("E-Mail", r => r.Email, (r, v) => r.Email = v.Trim(), 130)
                .TextColumn("Telefon", r => r.Phone, (r, v) => r.Phone = v.Trim(), 90)
                .CheckColumn("Aktiv", r => r.Active, (r, v) => r.Active = v);
            memberGrid.RecordEdited += delegate { MarkDirty(); };
            return Page("Schützen und Benutzer", memberGrid,
                ActionButton("Neuer Schütze", AddMember),
                ActionButton("Schütze löschen", DeleteMember));
        }

        private TabPage BuildMembershipPage()
        {
            membershipGrid = new W3RecordGrid<MembershipRecord>(false);
            // The member column is computed from MemberId, and Verband is copied from the
            // organization by AssignOrganization, so neither has a setter.
            membershipGrid.TextColumn("Schütze", r => MemberName(r.MemberId), null, 150)
                .ChoiceColumn("Organisation", OrganizationNames(), r => r.OrganizationName, AssignOrganization, 180)
                .TextColumn("Mitgliedsnr.", r => r.MemberNumber, (r, v) => r.MemberNumber = v.Trim(), 80)
                .TextColumn("Verband", r => r.Federation, null, 60)
                .TextColumn("Beginn", r => r.StartDate, (r, v) => r.StartDate = v.Trim(), 80)
                .CheckColumn("Hauptmitgliedschaft", r => r.IsPrimary, SetPrimary)
                .CheckColumn("Aktiv", r => r.Active, (r, v) => r.Active = v);
            membershipGrid.RecordEdited += delegate { MarkDirty(); };
            return Page("Mitgliedschaften", membershipGrid,
                ActionButton("Neue Mitgliedschaft für gewählten Schützen", AddMembership),
                ActionButton("Mitgliedschaft löschen", DeleteMembership));
        }

        private static TabPage Page(string title, Control grid, params Button[] buttons)
        {
            TabPage page = new TabPage(W500Localization.ProgramText(title));
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(6) };
            foreach (Button button in buttons) bar.Controls.Add(button);
            page.Controls.Add(grid);
            page.Controls.Add(bar);
            return page;
        }

        private static Button ActionButton(string caption, Action action)
        {
            Button button = new Button { Text = W500Localization.ProgramText(caption), AutoSize = true, MinimumSize = new Size(170, 38) };
            button.Click += delegate { action(); };
            return button;
        }

        /// <summary>
        /// Refills all three grids from the data lists and then tops up the drop-down items;
        /// organizations sort by SortOrder and then by name, members by last name and then by first
        /// name.
        /// </summary>
        private void RefreshAll()
        {
            organizationGrid.Fill(data.Organizations.OrderBy(x => x.SortOrder).ThenBy(x => x.Name ?? "", StringComparer.CurrentCultureIgnoreCase));
            memberGrid.Fill(data.Members.OrderBy(x => x.LastName ?? "", StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.FirstName ?? "", StringComparer.CurrentCultureIgnoreCase));
            // The selection is read after the member grid is refilled and drives the membership
            // filter below; with no member selected, all memberships show.
            MemberRecord member = memberGrid.SelectedRecord;
            // With a member selected, the membership page shows that member's memberships only.
            membershipGrid.Fill(data.Memberships
                .Where(x => member == null || x.MemberId == member.Id)
                .OrderBy(x => MemberName(x.MemberId), StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.SortOrder));
            RefreshChoices();
        }

        /// <summary>
        /// Organization names feed the club and organization drop-downs, so new or renamed
        /// organizations are offered at once.
        /// </summary>
        private void RefreshChoices()
        {
            // The indices follow the column order in the builders: Verein is the sixth member
            // column, Organisation the second membership column and Verband the fifth organization
            // column, so reordering columns there means updating these numbers.
            SetItems(memberGrid.Columns[5] as DataGridViewComboBoxColumn, ClubNames());
            SetItems(membershipGrid.Columns[1] as DataGridViewComboBoxColumn, OrganizationNames());
            SetItems(organizationGrid.Columns[4] as DataGridViewComboBoxColumn, FederationNames());
        }

        /// <summary>
        /// Adds only the names the column lacks and keeps existing items, so cells still holding an
        /// earlier name keep a value their column lists; a null column is skipped.
        /// </summary>
        private static void SetItems(DataGridViewComboBoxColumn column, IEnumerable<string> items)
        {
            if (column == null) return;
            foreach (string item in items)
                if (!column.Items.Contains(item)) column.Items.Add(item);
        }

        /// <summary>
        /// An empty entry comes first to allow no club; club-type organization names and the
        /// free-text club list are trimmed, merged without case-only duplicates and sorted, so "SV
        /// Nord" and "sv nord" appear once.
        /// </summary>
        private IEnumerable<string> ClubNames()
        {
            return new[] { "" }.Concat(data.Organizations.Where(x => IsClub(x)).Select(x => x.Name))
                .Concat(data.Clubs ?? new List<string>())
                .Where(x => x != null).Select(x => x.Trim()).Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Every non-blank organization name is a choice for a membership, whether it belongs to a
        /// club or a federation.
        /// </summary>
        private IEnumerable<string> OrganizationNames()
        {
            return data.Organizations.Select(x => x.Name).Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Short names are offered instead of full names because Federation stores the short name,
        /// such as DSB.
        /// </summary>
        private IEnumerable<string> FederationNames()
        {
            return new[] { "" }.Concat(data.Organizations.Where(x => !IsClub(x)).Select(x => x.ShortName))
                .Where(x => x != null).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Same rule as the club lists of the main form: federation, state, regional, district
        /// and county organizations are not clubs.
        /// </summary>
        private static bool IsClub(OrganizationRecord organization)
        {
            // Null counts as not a club; otherwise the type must contain none of the words, so
            // "Landesverband" and "Bezirk / Kreis" are excluded while "Verein / lokale
            // Organisation" is a club.
            string type = organization == null ? "" : organization.OrganizationType ?? "";
            return organization != null && new[] { "Bund", "Landes", "Region", "Bezirk", "Kreis" }.All(word => type.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0);
        }

        private string MemberName(string memberId)
        {
            // Ids are compared with ordinal equality, and an unknown or blank MemberId shows the
            // placeholder text.
            MemberRecord member = data.Members.FirstOrDefault(x => x.Id == memberId);
            return member == null ? W500Localization.ProgramText("(unbekannt)") : member.LastName + ", " + member.FirstName;
        }

        /// <summary>
        /// A renamed organization takes its members, memberships and directory entries along, so
        /// lookups by name keep finding it.
        /// </summary>
        private void RenameOrganization(OrganizationRecord organization, string value)
        {
            // Example: renaming "Neuer Verein" to "SV Nord" moves members whose Club is "neuer
            // verein" in any case, the memberships found by OrganizationId, and the matching Clubs
            // entries.
            string oldName = organization.Name ?? "";
            string newName = value.Trim();
            organization.Name = newName;
            // A previously blank name has nothing to carry along, and an identical name needs no
            // updates; a change of case alone still goes through, because the comparison is
            // ordinal.
            if (oldName.Length == 0 || string.Equals(oldName, newName, StringComparison.Ordinal)) return;
            foreach (MemberRecord member in data.Members.Where(x => string.Equals(x.Club, oldName, StringComparison.CurrentCultureIgnoreCase)))
            {
                member.Club = newName;
                // Records changed outside the grid are added to Changed so that Save stamps them
                // too.
                memberGrid.Changed.Add(member);
            }
            foreach (MembershipRecord membership in data.Memberships.Where(x => x.OrganizationId == organization.Id))
            {
                membership.OrganizationName = newName;
                membershipGrid.Changed.Add(membership);
            }
            // EnsureW3Data in the constructor and in Save replaces a null Clubs list, so the loop
            // can index it.
            for (int i = 0; i < data.Clubs.Count; i++)
                if (string.Equals(data.Clubs[i], oldName, StringComparison.CurrentCultureIgnoreCase)) data.Clubs[i] = newName;
        }

        /// <summary>
        /// A member moved to a club that is an organization gets a membership there unless one
        /// exists; the first membership of a member becomes primary.
        /// </summary>
        private void ChangeMemberClub(MemberRecord member, string club)
        {
            // A free-text club stops after the name is stored; only a name that matches an
            // organization goes on to get a code and a membership.
            member.Club = club.Trim();
            OrganizationRecord organization = W3DataTools.FindByName(data, member.Club);
            if (organization == null) return;
            // A missing user code is numbered under the club's organization code, for example
            // ORG-0003-0012 for ORG-0003; an existing code is kept.
            if (string.IsNullOrWhiteSpace(member.UserCode)) member.UserCode = W3DataTools.NextUserCode(data, organization.OrganizationCode);
            // An existing membership in that organization blocks a duplicate.
            if (data.Memberships.Any(x => x.MemberId == member.Id && x.OrganizationId == organization.Id)) return;
            membershipGrid.Changed.Add(NewMembership(member, organization));
        }

        private MembershipRecord NewMembership(MemberRecord member, OrganizationRecord organization)
        {
            // Example: a member who already has two memberships gets SortOrder 30 and IsPrimary
            // false, while a member's first membership gets 10 and becomes primary.
            int existing = data.Memberships.Count(x => x.MemberId == member.Id);
            MembershipRecord membership = new MembershipRecord
            {
                MemberId = member.Id,
                OrganizationId = organization == null ? "" : organization.Id,
                OrganizationName = organization == null ? "" : organization.Name,
                Federation = organization == null ? "" : organization.Federation,
                MemberNumber = member.MemberNumber ?? "",
                StartDate = DateTime.Today.ToString("yyyy-MM-dd"),
                IsPrimary = existing == 0,
                SortOrder = existing * 10 + 10
            };
            // Metadata is filled before the record is added, so the new record has an id,
            // timestamps and revision 1.
            W3DataTools.EnsureMembershipMetadata(membership);
            data.Memberships.Add(membership);
            return membership;
        }

        /// <summary>
        /// A name with no matching organization is still stored, but with a blank id and
        /// federation, so a later EnsureW3Data run tries to resolve the id by name again.
        /// </summary>
        private void AssignOrganization(MembershipRecord membership, string name)
        {
            OrganizationRecord organization = W3DataTools.FindByName(data, name);
            membership.OrganizationName = name.Trim();
            membership.OrganizationId = organization == null ? "" : organization.Id;
            membership.Federation = organization == null ? "" : organization.Federation ?? "";
        }

        /// <summary>
        /// Only one membership per member is primary; marking one clears the others.
        /// </summary>
        private void SetPrimary(MembershipRecord membership, bool primary)
        {
            // Clearing the flag affects only this record; setting it clears every other primary
            // membership of the same member and adds those records to Changed.
            membership.IsPrimary = primary;
            if (!primary) return;
            foreach (MembershipRecord other in data.Memberships.Where(x => x != membership && x.MemberId == membership.MemberId && x.IsPrimary))
            {
                other.IsPrimary = false;
                membershipGrid.Changed.Add(other);
            }
            // The refresh is posted with BeginInvoke, so the grid is refilled after the current
            // cell edit has returned rather than during it.
            BeginInvoke((MethodInvoker)RefreshAll);
        }

        private void AddOrganization()
        {
            // SortOrder 100 places new organizations after the default federation, which
            // EnsureW3Data gives SortOrder 1.
            OrganizationRecord organization = new OrganizationRecord
            {
                OrganizationCode = W3DataTools.NextOrganizationCode(data),
                Name = W500Localization.ProgramText("Neuer Verein"),
                OrganizationType = W3DataTools.ClubType,
                Federation = "DSB",
                SortOrder = 100
            };
            W3DataTools.EnsureOrganizationMetadata(organization);
            data.Organizations.Add(organization);
            organizationGrid.Changed.Add(organization);
            MarkDirty();
            RefreshAll();
            // The record is selected after RefreshAll, which has just put it into the grid.
            organizationGrid.SelectRecord(organization);
        }

        private void DeleteOrganization()
        {
            OrganizationRecord organization = organizationGrid.SelectedRecord;
            if (organization == null) return;
            // These counts are for the confirmation text: memberships and child organizations are
            // matched by id, and members by club name ignoring case.
            int memberships = data.Memberships.Count(x => x.OrganizationId == organization.Id);
            int members = data.Members.Count(x => string.Equals(x.Club, organization.Name, StringComparison.CurrentCultureIgnoreCase));
            int children = data.Organizations.Count(x => x.ParentId == organization.Id);
            if (!W343DeletionSafety.Confirm(this, "Organisation endgültig löschen", "Organisation: " + organization.Name,
                "Abhängige Mitgliedschaften: " + memberships + "\r\nSchützen mit diesem Verein: " + members + "\r\nUntergeordnete Organisationen: " + children +
                "\r\n\r\nMitgliedschaften werden mitgelöscht; Schützen behalten ihren Vereinsnamen.")) return;
            // Memberships go with the organization, child organizations lose their ParentId, and
            // members keep their Club text, as the dialog states.
            data.Memberships.RemoveAll(x => x.OrganizationId == organization.Id);
            foreach (OrganizationRecord child in data.Organizations.Where(x => x.ParentId == organization.Id))
            {
                child.ParentId = "";
                organizationGrid.Changed.Add(child);
            }
            data.Organizations.Remove(organization);
            // The record is removed from Changed so that Save does not stamp a record that is no
            // longer in the data.
            organizationGrid.Changed.Remove(organization);
            MarkDirty();
            RefreshAll();
        }

        private void AddMember()
        {
            MemberRecord member = new MemberRecord { FirstName = "", LastName = W500Localization.ProgramText("Neuer Schütze"), Club = "" };
            // An empty organization code makes NextUserCode number the member under the software
            // organization id.
            member.UserCode = W3DataTools.NextUserCode(data, "");
            W3DataTools.EnsureMemberMetadata(member);
            data.Members.Add(member);
            memberGrid.Changed.Add(member);
            MarkDirty();
            RefreshAll();
            memberGrid.SelectRecord(member);
        }

        private void DeleteMember()
        {
            MemberRecord member = memberGrid.SelectedRecord;
            if (member == null) return;
            int memberships = data.Memberships.Count(x => x.MemberId == member.Id);
            // A missing registration list counts as zero starts.
            int starts = data.StartRegistrations == null ? 0 : data.StartRegistrations.Count(x => x != null && x.MemberId == member.Id);
            if (!W343DeletionSafety.Confirm(this, "Schützen endgültig löschen", "Schütze: " + member.FullName + (string.IsNullOrWhiteSpace(member.Club) ? "" : " (" + member.Club + ")"),
                "Abhängige Mitgliedschaften: " + memberships + "\r\nStartmeldungen: " + starts +
                "\r\n\r\nMitgliedschaften werden mitgelöscht; Startmeldungen und Ergebnisse bleiben mit ihren Namensangaben erhalten.")) return;
            // Only memberships are removed; start registrations are left untouched, as the dialog
            // text says.
            data.Memberships.RemoveAll(x => x.MemberId == member.Id);
            data.Members.Remove(member);
            memberGrid.Changed.Remove(member);
            MarkDirty();
            RefreshAll();
        }

        private void AddMembership()
        {
            MemberRecord member = memberGrid.SelectedRecord;
            if (member == null)
            {
                // AddMembership works from the member selected on the member tab; without one, it
                // only shows this hint.
                W500Localization.ShowMessage(W500Localization.ProgramText("Bitte zuerst auf der Seite \"Schützen und Benutzer\" einen Schützen auswählen."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // If the member's current club names an organization, that organization is used;
            // otherwise the new membership starts with a blank organization.
            MembershipRecord membership = NewMembership(member, W3DataTools.FindByName(data, member.Club));
            membershipGrid.Changed.Add(membership);
            MarkDirty();
            RefreshAll();
            membershipGrid.SelectRecord(membership);
        }

        private void DeleteMembership()
        {
            MembershipRecord membership = membershipGrid.SelectedRecord;
            if (membership == null) return;
            // A membership has no dependent records, so the dialog shows a fixed zero.
            if (!W343DeletionSafety.Confirm(this, "Mitgliedschaft endgültig löschen", "Mitgliedschaft: " + MemberName(membership.MemberId) + " – " + membership.OrganizationName, "Abhängige Datensätze: 0")) return;
            data.Memberships.Remove(membership);
            membershipGrid.Changed.Remove(membership);
            MarkDirty();
            RefreshAll();
        }

        /// <summary>
        /// Only the flag and the status text are set here; Changed is filled by the callers and the
        /// grids.
        /// </summary>
        private void MarkDirty()
        {
            dirty = true;
            status.Text = W500Localization.ProgramText("Ungespeicherte Änderungen");
        }

        private void TakeSnapshot()
        {
            savedOrganizations = W3DataTools.Snapshot(data.Organizations);
            savedMembers = W3DataTools.Snapshot(data.Members);
            savedMemberships = W3DataTools.Snapshot(data.Memberships);
            savedClubs = W3DataTools.Snapshot(data.Clubs);
        }

        /// <summary>
        /// Stamps every edited record with a new revision and runs the save action. Returns false
        /// when saving failed; the edits then stay in the form.
        /// </summary>
        private bool Save()
        {
            // Open cell edits are committed first, so their values reach the records before
            // stamping.
            organizationGrid.EndEdit();
            memberGrid.EndEdit();
            membershipGrid.EndEdit();
            DateTime now = DateTime.Now;
            // The revision becomes at least 2: a record at revision 0 or 1 goes to 2, and one at 5
            // goes to 6.
            foreach (OrganizationRecord x in organizationGrid.Changed) { x.ModifiedAt = now; x.Revision = Math.Max(1, x.Revision) + 1; }
            foreach (MemberRecord x in memberGrid.Changed) { x.ModifiedAt = now; x.Revision = Math.Max(1, x.Revision) + 1; }
            foreach (MembershipRecord x in membershipGrid.Changed) { x.ModifiedAt = now; x.Revision = Math.Max(1, x.Revision) + 1; }
            try
            {
                // Normalizing inside the try lets both it and the save action fail into the error
                // message, which leaves Changed and the dirty flag as they were.
                W3DataTools.EnsureW3Data(data);
                if (saveAction != null) saveAction();
                // The change lists are cleared and a new snapshot taken only after the save action
                // returns, so a later discard goes back to the saved state.
                organizationGrid.Changed.Clear();
                memberGrid.Changed.Clear();
                membershipGrid.Changed.Clear();
                dirty = false;
                TakeSnapshot();
                status.Text = W500Localization.ProgramText("Gespeichert");
                return true;
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(W500Localization.ProgramText("Die Stammdaten konnten nicht gespeichert werden.") + "\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Pending cell values are committed first, so they reach their records before the
            // decision.
            organizationGrid.EndEdit();
            memberGrid.EndEdit();
            membershipGrid.EndEdit();
            // A clean form closes without asking.
            if (!dirty) return;
            DialogResult answer = W500Localization.ShowMessage(W500Localization.ProgramText("Die Änderungen an den Stammdaten speichern?"), Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel keeps the form open, and so does a Yes whose save fails; No falls through to
            // restoring the snapshots.
            if (answer == DialogResult.Cancel) e.Cancel = true;
            else if (answer == DialogResult.Yes) { if (!Save()) e.Cancel = true; }
            else
            {
                // Discarded edits must not stay in the caller's data.
                W3DataTools.Restore(data.Organizations, savedOrganizations);
                W3DataTools.Restore(data.Members, savedMembers);
                W3DataTools.Restore(data.Memberships, savedMemberships);
                W3DataTools.Restore(data.Clubs, savedClubs);
            }
        }
    }
}
