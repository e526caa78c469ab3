/*
 * Defines serializable data shapes for exchanging starter lists and catalog contributions. These
 * are feature settings, a starter package with its entries, audit records, a store of invitation
 * and submission packages with audit history, and catalog packages of disciplines and
 * organizations. Constructors fill defaults so a new object is usable at once: fresh GUID
 * identifiers in "N" format (32 hex digits, no hyphens), revision 1, the current local time, a
 * format identifier with version 1.0, and empty rather than null lists. The two Normalize methods
 * repair objects whose values came back null, blank or out of range, so they can run before ids or
 * lists are read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// Switches for the starter exchange and its import and export directions, plus the local club
    /// id, reply address and schema version.
    /// </summary>
    [Serializable]
    public class W1800FeatureSettings
    {
        public bool StarterExchangeEnabled { get; set; }
        public bool StarterExchangeImportEnabled { get; set; }
        public bool StarterExchangeExportEnabled { get; set; }
        public string LocalClubId { get; set; }
        public string ReplyToEmail { get; set; }
        public int SchemaVersion { get; set; }

        /// <summary>
        /// By default the exchange and both directions are on, and each new instance gets its own
        /// LocalClubId.
        /// </summary>
        public W1800FeatureSettings()
        {
            StarterExchangeEnabled = true;
            StarterExchangeImportEnabled = true;
            StarterExchangeExportEnabled = true;
            LocalClubId = Guid.NewGuid().ToString("N");
            ReplyToEmail = "";
            SchemaVersion = 1;
        }

        /// <summary>
        /// Repairs values without overwriting valid ones. A blank LocalClubId gets a new GUID, a
        /// null ReplyToEmail becomes empty, and a SchemaVersion of 0 or below becomes 1.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(LocalClubId)) LocalClubId = Guid.NewGuid().ToString("N");
            if (ReplyToEmail == null) ReplyToEmail = "";
            if (SchemaVersion < 1) SchemaVersion = 1;
        }
    }

    /// <summary>
    /// One reported starter inside a package, carrying its own record id, revision and status next
    /// to the member and club data.
    /// </summary>
    [Serializable]
    public class W1800StarterEntry
    {
        public string RecordId { get; set; }
        public string MemberId { get; set; }
        public string ExternalMemberId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Display name of the reported shooter as the sending club shows it.
        /// </summary>
        public string Member { get; set; }
        public string ClubId { get; set; }
        public string ClubName { get; set; }
        public string Discipline { get; set; }
        public string ClassName { get; set; }
        public string StartLabel { get; set; }
        public string Team { get; set; }
        public int Revision { get; set; }
        public string Status { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }

        /// <summary>
        /// A new entry gets its own RecordId, Revision 1, Status "neu" and the current local time
        /// as both creation and change time.
        /// </summary>
        public W1800StarterEntry()
        {
            RecordId = Guid.NewGuid().ToString("N");
            Revision = 1;
            Status = "neu";
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
        }
    }

    /// <summary>
    /// Envelope for a list of starter entries. It carries competition details, sender and host or
    /// guest club, the allowed disciplines, classes and starts, and a checksum field.
    /// </summary>
    [Serializable]
    public class W1800StarterPackage
    {
        public string Format { get; set; }
        public string FormatVersion { get; set; }
        public string PackageType { get; set; }
        public string PackageId { get; set; }
        public string ParentPackageId { get; set; }
        public string CompetitionId { get; set; }
        public string CompetitionName { get; set; }
        public DateTime CompetitionDate { get; set; }
        public DateTime Deadline { get; set; }
        /// <summary>
        /// First and last competition day for events over several days; DateTime.MinValue when
        /// not given.
        /// </summary>
        public DateTime CompetitionFrom { get; set; }
        /// <summary>
        /// Last competition day, paired with CompetitionFrom.
        /// </summary>
        public DateTime CompetitionTo { get; set; }
        public string Location { get; set; }
        public string Organizer { get; set; }
        public string SenderName { get; set; }
        public string ClubId { get; set; }
        public string ClubName { get; set; }
        public string Federation { get; set; }
        public string Discipline { get; set; }
        public string ClassName { get; set; }
        public string HostClubId { get; set; }
        public string HostClubName { get; set; }
        public string GuestClubId { get; set; }
        public string GuestClubName { get; set; }
        public string ReplyToEmail { get; set; }
        public int Revision { get; set; }
        public DateTime CreatedAt { get; set; }
        public List<string> AllowedDisciplines { get; set; }
        public List<string> AllowedClasses { get; set; }
        public List<string> AllowedStarts { get; set; }
        public List<W1800StarterEntry> Entries { get; set; }
        public string ChecksumAlgorithm { get; set; }
        public string Checksum { get; set; }

        /// <summary>
        /// A new package gets a fresh PackageId, Revision 1, the format identifier with version 1.0
        /// and empty lists. Checksum starts empty beside the SHA-256 label, and nothing in this
        /// class computes it.
        /// </summary>
        public W1800StarterPackage()
        {
            Format = "SCHIESSSPORT-MANAGER-BW-STARTEREXCHANGE";
            FormatVersion = "1.0";
            PackageId = Guid.NewGuid().ToString("N");
            Revision = 1;
            CreatedAt = DateTime.Now;
            AllowedDisciplines = new List<string>();
            AllowedClasses = new List<string>();
            AllowedStarts = new List<string>();
            Entries = new List<W1800StarterEntry>();
            ChecksumAlgorithm = "SHA-256";
            Checksum = "";
        }
    }

    /// <summary>
    /// One logged exchange action with counts of new, updated, removed and skipped records and the
    /// file it came from.
    /// </summary>
    [Serializable]
    public class W1800ExchangeAuditRecord
    {
        public string Id { get; set; }
        public DateTime Timestamp { get; set; }
        public string Action { get; set; }
        public string PackageId { get; set; }
        public string ParentPackageId { get; set; }
        public string CompetitionId { get; set; }
        public string ClubName { get; set; }
        public int Revision { get; set; }
        public int NewRecords { get; set; }
        public int UpdatedRecords { get; set; }
        public int RemovedRecords { get; set; }
        public int SkippedRecords { get; set; }
        public string SourceFile { get; set; }
        public string Details { get; set; }

        /// <summary>
        /// Assigns a GUID Id and the current local time; the counters stay at 0 until set.
        /// </summary>
        public W1800ExchangeAuditRecord()
        {
            Id = Guid.NewGuid().ToString("N");
            Timestamp = DateTime.Now;
        }
    }

    /// <summary>
    /// Holds the invitation and submission packages together with the audit trail.
    /// </summary>
    [Serializable]
    public class W1800ExchangeStoreData
    {
        public List<W1800StarterPackage> Invitations { get; set; }
        public List<W1800StarterPackage> Submissions { get; set; }
        public List<W1800ExchangeAuditRecord> Audit { get; set; }

        public W1800ExchangeStoreData()
        {
            Invitations = new List<W1800StarterPackage>();
            Submissions = new List<W1800StarterPackage>();
            Audit = new List<W1800ExchangeAuditRecord>();
        }

        /// <summary>
        /// Replaces null lists with empty ones, since an object whose lists were set to null
        /// bypasses the constructor defaults.
        /// </summary>
        public void Normalize()
        {
            if (Invitations == null) Invitations = new List<W1800StarterPackage>();
            if (Submissions == null) Submissions = new List<W1800StarterPackage>();
            if (Audit == null) Audit = new List<W1800ExchangeAuditRecord>();
        }
    }

    /// <summary>
    /// Catalog entry for a discipline: SeriesCount series of ShotsPerSeries shots scored up to
    /// MaxPerShot, plus distance, timing, position, target and rule version.
    /// </summary>
    [Serializable]
    public class W1800CatalogDiscipline
    {
        public string Id { get; set; }
        public string Federation { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string WeaponType { get; set; }
        public string Distance { get; set; }
        public int SeriesCount { get; set; }
        public int ShotsPerSeries { get; set; }
        public decimal MaxPerShot { get; set; }
        public string TimeText { get; set; }
        public string Position { get; set; }
        public string Target { get; set; }
        public string RuleVersion { get; set; }
        public string SourceNote { get; set; }

        public W1800CatalogDiscipline() { }
    }

    /// <summary>
    /// Catalog entry for an organization with code, names, type, federation and region.
    /// </summary>
    [Serializable]
    public class W1800CatalogOrganization
    {
        public string Id { get; set; }
        public string OrganizationCode { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string OrganizationType { get; set; }
        public string Federation { get; set; }
        public string Region { get; set; }
        public string SourceNote { get; set; }

        public W1800CatalogOrganization() { }
    }

    [Serializable]
    public class W1800CatalogPackage
    {
        public string Format { get; set; }
        public string FormatVersion { get; set; }
        public string PackageId { get; set; }
        public string SourceSystem { get; set; }
        public string SenderName { get; set; }
        public DateTime CreatedAt { get; set; }
        public List<W1800CatalogDiscipline> Disciplines { get; set; }
        public List<W1800CatalogOrganization> Organizations { get; set; }
        public string ChecksumAlgorithm { get; set; }
        public string Checksum { get; set; }

        /// <summary>
        /// A new catalog package gets a fresh PackageId, its own format identifier at version 1.0,
        /// SourceSystem "BM", the current time and empty discipline and organization lists.
        /// Checksum starts empty beside the SHA-256 label.
        /// </summary>
        public W1800CatalogPackage()
        {
            Format = "FENRIDOR-BW-BM-CATALOG-CONTRIBUTION";
            FormatVersion = "1.0";
            PackageId = Guid.NewGuid().ToString("N");
            SourceSystem = "BM";
            CreatedAt = DateTime.Now;
            Disciplines = new List<W1800CatalogDiscipline>();
            Organizations = new List<W1800CatalogOrganization>();
            ChecksumAlgorithm = "SHA-256";
            Checksum = "";
        }
    }
}
