using System;
using System.Xml.Serialization;

namespace ZenneRia
{
    /// <summary>
    /// A shooter in the master data. A new record gets its own Id and counts as active; the
    /// metadata (CreatedAt, ModifiedAt, Revision, SourceSystem, RecordStatus) is filled by the
    /// code that creates or imports it, or by W3DataTools.EnsureMemberMetadata.
    /// </summary>
    [Serializable]
    public class MemberRecord
    {
        public string Id { get; set; }
        public string ExternalId { get; set; }
        public string UserCode { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BirthDate { get; set; }
        public string Gender { get; set; }
        public string Club { get; set; }
        public string MemberNumber { get; set; }
        public string FederationNumber { get; set; }
        public string StateFederationNumber { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public bool Active { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Null while the shooter has not yet decided whether results from outside competitions
        /// count in the overall statistics.
        /// </summary>
        public bool? ExternalResultsInOverallStatistics { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }

        public MemberRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Active = true;
        }

        /// <summary>
        /// First and last name joined by a space; "" when both are blank.
        /// </summary>
        [XmlIgnore]
        public string FullName
        {
            get { return ((FirstName ?? "").Trim() + " " + (LastName ?? "").Trim()).Trim(); }
        }
    }

    /// <summary>
    /// Links a member to an organization (club) with the member number there. A member can hold
    /// several memberships; IsPrimary marks the main one.
    /// </summary>
    [Serializable]
    public class MembershipRecord
    {
        public string Id { get; set; }
        public string MemberId { get; set; }
        public string OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public string Federation { get; set; }
        public string MemberNumber { get; set; }
        public string StartDate { get; set; }
        public bool IsPrimary { get; set; }
        public bool Active { get; set; }
        public int SortOrder { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }

        public MembershipRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Active = true;
        }
    }

    /// <summary>
    /// A club, federation or other organization. ParentId points at the parent organization,
    /// e.g. a club at its federation.
    /// </summary>
    [Serializable]
    public class OrganizationRecord
    {
        public string Id { get; set; }
        public string OrganizationCode { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string OrganizationType { get; set; }
        public string Federation { get; set; }
        public string ParentId { get; set; }
        public string Region { get; set; }
        public int SortOrder { get; set; }
        public bool Active { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }

        public OrganizationRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Active = true;
        }
    }

    /// <summary>
    /// An entry of the club directory with address, contact and dispatch data used for
    /// invitations and certificates. UserDefined marks entries added by the user rather than
    /// taken from a directory source.
    /// </summary>
    [Serializable]
    public class ClubDirectoryRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Federation { get; set; }
        public string OrganizationCode { get; set; }
        public string Email { get; set; }
        public string ContactName { get; set; }
        public string PreferredDispatch { get; set; }
        public string DataSource { get; set; }
        public string DataStatus { get; set; }
        public bool Active { get; set; }
        public bool UserDefined { get; set; }
        public string SourceSystem { get; set; }
        public string RecordStatus { get; set; }
        public bool IsDemo { get; set; }
        public string DemoGroupId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public int Revision { get; set; }

        public ClubDirectoryRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Active = true;
        }
    }

    /// <summary>
    /// Describes one group of demo records; every demo record carries its Id as DemoGroupId.
    /// </summary>
    [Serializable]
    public class DemoGroupRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public bool Active { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
