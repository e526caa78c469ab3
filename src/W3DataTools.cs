using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace ZenneRia
{
    /// <summary>
    /// W3 master data: organizations (federations and clubs), members and memberships. The Ensure
    /// methods only fill gaps, so running them again on the same data changes nothing; the shared
    /// data fingerprint taken before and after them depends on that.
    /// </summary>
    internal static class W3DataTools
    {
        public const string DefaultSourceSystem = "MILELOR";
        public const string ClubType = "Verein / lokale Organisation";
        public const string FederationType = "Bundesverband";

        /// <summary>
        /// The organization types offered in the master data form. Club lists leave out every
        /// type containing "Bund", "Landes", "Region", "Bezirk" or "Kreis".
        /// </summary>
        public static readonly string[] OrganizationTypes = new[]
        {
            FederationType,
            "Landesverband",
            "Bezirk / Kreis",
            ClubType
        };

        /// <summary>
        /// The federation every installation knows. Its ShortName is what competitions store in
        /// Federation, so FindByShortName(data, "DSB") finds it.
        /// </summary>
        private static readonly string[][] DefaultFederations = new[]
        {
            new[] { "DSB", "Deutscher Schützenbund e.V." }
        };

        /// <summary>
        /// Replaces null lists, adds a missing default federation and fills the metadata of every
        /// organization, member and membership. A null argument is ignored.
        /// </summary>
        public static void EnsureW3Data(AppData data)
        {
            if (data == null) return;
            if (data.Organizations == null) data.Organizations = new List<OrganizationRecord>();
            if (data.Members == null) data.Members = new List<MemberRecord>();
            if (data.Memberships == null) data.Memberships = new List<MembershipRecord>();
            if (data.Clubs == null) data.Clubs = new List<string>();
            // Null entries would break every lookup below, so they are dropped.
            data.Organizations.RemoveAll(x => x == null);
            data.Members.RemoveAll(x => x == null);
            data.Memberships.RemoveAll(x => x == null);

            for (int i = 0; i < DefaultFederations.Length; i++)
            {
                string shortName = DefaultFederations[i][0];
                if (FindByShortName(data, shortName) != null) continue;
                data.Organizations.Add(new OrganizationRecord
                {
                    OrganizationCode = shortName,
                    Name = DefaultFederations[i][1],
                    ShortName = shortName,
                    OrganizationType = FederationType,
                    Federation = shortName,
                    ParentId = "",
                    Region = "Deutschland",
                    SortOrder = i + 1,
                    Active = true
                });
            }

            foreach (OrganizationRecord organization in data.Organizations) EnsureOrganizationMetadata(organization);
            foreach (MemberRecord member in data.Members) EnsureMemberMetadata(member);
            foreach (MembershipRecord membership in data.Memberships)
            {
                EnsureMembershipMetadata(membership);
                // A membership stored with only the organization name gets the id of the
                // organization of that name, and the reverse.
                if (string.IsNullOrWhiteSpace(membership.OrganizationId))
                {
                    OrganizationRecord organization = FindByName(data, membership.OrganizationName);
                    if (organization != null) membership.OrganizationId = organization.Id;
                }
                else if (string.IsNullOrWhiteSpace(membership.OrganizationName))
                {
                    OrganizationRecord organization = data.Organizations.FirstOrDefault(x => string.Equals(x.Id, membership.OrganizationId, StringComparison.OrdinalIgnoreCase));
                    if (organization != null) membership.OrganizationName = organization.Name ?? "";
                }
            }
        }

        /// <summary>
        /// The first organization whose trimmed Name equals name, ignoring case; null for a blank
        /// name or no match.
        /// </summary>
        public static OrganizationRecord FindByName(AppData data, string name)
        {
            if (data == null || data.Organizations == null || string.IsNullOrWhiteSpace(name)) return null;
            string wanted = name.Trim();
            return data.Organizations.FirstOrDefault(x => x != null && string.Equals((x.Name ?? "").Trim(), wanted, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// The first organization whose ShortName equals shortName, ignoring case. Active records
        /// win over inactive ones of the same short name.
        /// </summary>
        public static OrganizationRecord FindByShortName(AppData data, string shortName)
        {
            if (data == null || data.Organizations == null || string.IsNullOrWhiteSpace(shortName)) return null;
            string wanted = shortName.Trim();
            return data.Organizations
                .Where(x => x != null && string.Equals((x.ShortName ?? "").Trim(), wanted, StringComparison.CurrentCultureIgnoreCase))
                .OrderByDescending(x => x.Active)
                .FirstOrDefault();
        }

        public static void EnsureMemberMetadata(MemberRecord member)
        {
            if (member == null) return;
            if (string.IsNullOrWhiteSpace(member.Id)) member.Id = Guid.NewGuid().ToString("N");
            if (member.FirstName == null) member.FirstName = "";
            if (member.LastName == null) member.LastName = "";
            if (member.Club == null) member.Club = "";
            if (member.UserCode == null) member.UserCode = "";
            if (member.CreatedAt == DateTime.MinValue) member.CreatedAt = member.ModifiedAt == DateTime.MinValue ? DateTime.Now : member.ModifiedAt;
            if (member.ModifiedAt == DateTime.MinValue) member.ModifiedAt = member.CreatedAt;
            if (member.Revision < 1) member.Revision = 1;
            if (string.IsNullOrWhiteSpace(member.SourceSystem)) member.SourceSystem = DefaultSourceSystem;
            if (string.IsNullOrWhiteSpace(member.RecordStatus)) member.RecordStatus = "aktiv";
        }

        public static void EnsureOrganizationMetadata(OrganizationRecord organization)
        {
            if (organization == null) return;
            if (string.IsNullOrWhiteSpace(organization.Id)) organization.Id = Guid.NewGuid().ToString("N");
            if (organization.Name == null) organization.Name = "";
            // Without a short name the full name stands in, so FindByShortName can still reach it.
            if (string.IsNullOrWhiteSpace(organization.ShortName)) organization.ShortName = organization.Name;
            if (string.IsNullOrWhiteSpace(organization.OrganizationType)) organization.OrganizationType = ClubType;
            if (organization.Federation == null) organization.Federation = "";
            if (organization.Region == null) organization.Region = "";
            if (organization.ParentId == null) organization.ParentId = "";
            if (organization.OrganizationCode == null) organization.OrganizationCode = "";
            if (organization.CreatedAt == DateTime.MinValue) organization.CreatedAt = organization.ModifiedAt == DateTime.MinValue ? DateTime.Now : organization.ModifiedAt;
            if (organization.ModifiedAt == DateTime.MinValue) organization.ModifiedAt = organization.CreatedAt;
            if (organization.Revision < 1) organization.Revision = 1;
            if (string.IsNullOrWhiteSpace(organization.SourceSystem)) organization.SourceSystem = DefaultSourceSystem;
            if (string.IsNullOrWhiteSpace(organization.RecordStatus)) organization.RecordStatus = "aktiv";
        }

        public static void EnsureMembershipMetadata(MembershipRecord membership)
        {
            if (membership == null) return;
            if (string.IsNullOrWhiteSpace(membership.Id)) membership.Id = Guid.NewGuid().ToString("N");
            if (membership.MemberId == null) membership.MemberId = "";
            if (membership.OrganizationId == null) membership.OrganizationId = "";
            if (membership.OrganizationName == null) membership.OrganizationName = "";
            if (membership.Federation == null) membership.Federation = "";
            if (membership.MemberNumber == null) membership.MemberNumber = "";
            if (membership.StartDate == null) membership.StartDate = "";
            if (membership.CreatedAt == DateTime.MinValue) membership.CreatedAt = membership.ModifiedAt == DateTime.MinValue ? DateTime.Now : membership.ModifiedAt;
            if (membership.ModifiedAt == DateTime.MinValue) membership.ModifiedAt = membership.CreatedAt;
            if (membership.Revision < 1) membership.Revision = 1;
            if (string.IsNullOrWhiteSpace(membership.SourceSystem)) membership.SourceSystem = DefaultSourceSystem;
            if (string.IsNullOrWhiteSpace(membership.RecordStatus)) membership.RecordStatus = "aktiv";
        }

        /// <summary>
        /// The next free code of the form ORG-0001. The number is one above the highest number
        /// already used with that prefix, so codes of deleted organizations are not handed out
        /// again while a higher one exists.
        /// </summary>
        public static string NextOrganizationCode(AppData data)
        {
            IEnumerable<string> used = data == null || data.Organizations == null
                ? Enumerable.Empty<string>()
                : data.Organizations.Where(x => x != null).Select(x => x.OrganizationCode);
            return "ORG-" + NextNumber(used, "ORG-").ToString("0000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The next free user code below the organization code, for example "ORG-0003-0012".
        /// A blank organization code falls back to the software organization id.
        /// </summary>
        public static string NextUserCode(AppData data, string organizationCode)
        {
            string prefix = (string.IsNullOrWhiteSpace(organizationCode) ? W1703EditionConfig.SoftwareOrganizationId : organizationCode.Trim()) + "-";
            IEnumerable<string> used = data == null || data.Members == null
                ? Enumerable.Empty<string>()
                : data.Members.Where(x => x != null).Select(x => x.UserCode);
            return prefix + NextNumber(used, prefix).ToString("0000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// XML copy of a record list, for restoring it when a form discards its edits.
        /// </summary>
        internal static string Snapshot<T>(List<T> list)
        {
            var serializer = new XmlSerializer(typeof(List<T>));
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                serializer.Serialize(writer, list ?? new List<T>());
                return writer.ToString();
            }
        }

        /// <summary>
        /// Puts the records of snapshot back into list, keeping the list instance that the data
        /// set holds.
        /// </summary>
        internal static void Restore<T>(List<T> list, string snapshot)
        {
            if (list == null || string.IsNullOrEmpty(snapshot)) return;
            var serializer = new XmlSerializer(typeof(List<T>));
            using (var reader = new StringReader(snapshot))
            {
                var restored = (List<T>)serializer.Deserialize(reader);
                list.Clear();
                list.AddRange(restored);
            }
        }

        /// <summary>
        /// Highest number behind prefix plus one. Values with other prefixes or with a
        /// non-numeric rest are ignored, so "ORG-0007" and "ORG-12" give 13.
        /// </summary>
        private static int NextNumber(IEnumerable<string> used, string prefix)
        {
            int highest = 0;
            foreach (string value in used)
            {
                if (string.IsNullOrWhiteSpace(value) || !value.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                int number;
                if (int.TryParse(value.Trim().Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > highest)
                    highest = number;
            }
            return highest + 1;
        }
    }
}
