/*
 * Exposes the edition's product, licence and branding settings as constants plus derived static
 * properties. Most derived properties pass a Base constant to W6320Activation, W2000ActivationUi
 * or W1101Installation, or combine a Base flag with activation state. Callers read these
 * properties instead of the Base values, so what they get follows the current activation. With the
 * flags set as shown, an activated full version drops the time limit and locks personalization,
 * the left logo and the director field.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ZenneRia
{
    internal static class W1703EditionConfig
    {
        public const string VisibleVersion = "2.0.0.0";
        /// <summary>
        /// Demo identity and limits: a 45-day term with BaseDays and two additional workstations
        /// for the demo.
        /// </summary>
        public const string InternalVersion = "BW-A02000"; public const string RequestBuild = "A02000"; public const string TechnicalVersion = "7.10.2000.0"; public const string BasePackageChannel = "BW-DEMO-NEUGENERATION"; public const string BaseEditionName = "B-Software BW"; public const string BaseFixedName = "45-Tage-Demo"; public const string BaseFixedAddress = ""; public const string BaseFixedUserFirstName = ""; public const string BaseFixedUserLastName = ""; public const string BaseSoftwareOrganizationId = "BW-DEMO"; public const string BaseFixedUserCode = "BW-DEMO-BENUTZER"; public const int BaseDays = 45; public const int BaseDemoAdditionalWorkstations = 2;
        public const string Extension1Hash = ""; public const string Extension2Hash = ""; public const string FullVersionHash = ""; public const string BaseLeftLogoFile = ""; public const string BaseDefaultRightLogoFile = "";
        public const string ProductTitle = "Bogen- und Armbrust-Wettkampfmanager"; public const string BaseEditionText = "45-Tage-Demo"; public const string BaseDashboardPersonalizedUser = ""; public const string BaseDataSubfolder = "DATEN"; public const string BaseLegacyDataSubfolder = "__KEINE_MIGRATION__"; public const string BaseLicenseIdentity = "BW-DEMO-NEUGENERATION"; public const string BaseCustomerId = "BW-DEMO-NEUGENERATION"; public const string PermanentCustomerId = "BW-DEMO-NEUGENERATION"; public const string CustomerCode = "BW-DEMO"; public const string BaseExpectedLicenseFamilyId = "BW-DEMO-NICHT-AKTIVIERT"; public const int OwnerMasterAdditionalWorkstations = 10;

        /// <summary>
        /// Marker meaning "no legacy data to migrate"; W1703DataSeparation keeps its own copy of
        /// the same string and compares against it.
        /// </summary>
        private const string NoLegacyMigrationValue = "__KEINE_MIGRATION__";

        /// <summary>
        /// Passes the base edition name to W6320Activation, which returns the name that is shown.
        /// </summary>
        public static string EditionName { get { return W6320Activation.EditionNameOr(BaseEditionName); } }
        /// <summary>
        /// Runtime flags are static readonly rather than const; the derived properties below
        /// combine each with activation state.
        /// </summary>
        public static readonly bool BasePersonalized = false; public static readonly bool BaseTimeLimited = true;
        /// <summary>
        /// OwnerMaster is false, so LegalLicenseeName and CustomerId never take their owner-master
        /// branch with these values.
        /// </summary>
        public static readonly bool BaseLeftLogoLocked = false; public static readonly bool BaseRightLogoEditable = true; public static readonly bool BaseUseFederationRightLogoDefault = false; public static readonly bool BaseOwnerMaster = false; public static readonly bool OwnerMaster = false; public static readonly bool AllowsWliz2Activation = false; public static readonly bool AllowsWliz3Activation = true;
        /// <summary>
        /// With no verified personal identity and OwnerMaster false, this yields FixedName;
        /// otherwise it yields the identity's FullName.
        /// </summary>
        public static string LegalLicenseeName { get { var id = W6320Activation.VerifiedPersonalIdentity; return id == null ? (OwnerMaster ? BaseEditionName : FixedName) : id.FullName; } }
        /// <summary>
        /// The club name from activation, built on BaseFixedName, is passed through ContactValue
        /// with true; FixedAddress below uses false for the address.
        /// </summary>
        public static string FixedName { get { return W2000ActivationUi.ContactValue(true, W6320Activation.ClubNameOr(BaseFixedName)); } }
        public static string FixedAddress { get { return W2000ActivationUi.ContactValue(false, W6320Activation.AddressOr(BaseFixedAddress)); } }
        public static string FixedUserFirstName { get { return W6320Activation.ContactFirstNameOr(BaseFixedUserFirstName); } }
        public static string FixedUserLastName { get { return W6320Activation.ContactLastNameOr(BaseFixedUserLastName); } }
        public static string SoftwareOrganizationId { get { return W6320Activation.OrganizationIdOr(BaseSoftwareOrganizationId); } }
        public static string FixedUserCode { get { return W6320Activation.UserCodeOr(BaseFixedUserCode); } }
        /// <summary>
        /// BasePersonalized is false, so this equals W6320Activation.IsActivated.
        /// </summary>
        public static bool Personalized { get { return BasePersonalized || W6320Activation.IsActivated; } }
        /// <summary>
        /// BaseTimeLimited is true, so the edition is time-limited exactly when W6320Activation
        /// does not report a full version.
        /// </summary>
        public static bool TimeLimited { get { return BaseTimeLimited && !W6320Activation.IsFullVersion; } }
        public static bool LeftLogoLocked { get { return BaseLeftLogoLocked || W6320Activation.IsActivated; } }
        /// <summary>
        /// A signed logo from activation makes the right logo read-only and also disables the
        /// federation default below.
        /// </summary>
        public static bool RightLogoEditable { get { return BaseRightLogoEditable && !W6320Activation.HasSignedLogo; } }
        public static bool UseFederationRightLogoDefault { get { return BaseUseFederationRightLogoDefault && !W6320Activation.HasSignedLogo; } }
        public static string LeftLogoFile { get { return BaseLeftLogoFile; } }
        public static string DefaultRightLogoFile { get { return W6320Activation.LogoFileOr(BaseDefaultRightLogoFile); } }
        public static string EditionText { get { return W6320Activation.EditionTextOr(BaseEditionText); } }
        public static string DashboardPersonalizedUser { get { return W6320Activation.ContactOr(BaseDashboardPersonalizedUser); } }
        public static string DataSubfolder { get { return W1101Installation.DataSubfolder; } }
        /// <summary>
        /// With the current constants both branches return the same no-migration marker.
        /// </summary>
        public static string LegacyDataSubfolder { get { return W6320Activation.IsActivated ? BaseLegacyDataSubfolder : NoLegacyMigrationValue; } }
        /// <summary>
        /// Passes the property name as the key and the base constant to
        /// W1101Installation.CompatibilityValue.
        /// </summary>
        public static string LicenseIdentity { get { return W1101Installation.CompatibilityValue("LicenseIdentity", BaseLicenseIdentity); } }
        /// <summary>
        /// Because OwnerMaster is false, the customer ID always comes from W6320Activation with
        /// BaseCustomerId passed in.
        /// </summary>
        public static string CustomerId { get { return OwnerMaster ? PermanentCustomerId : W6320Activation.CustomerIdOr(BaseCustomerId); } }
        public static string CompatibilityCustomerId { get { return W1101Installation.CompatibilityValue("CompatibilityCustomerId", BaseCustomerId); } }
        public static string ExpectedLicenseFamilyId { get { return W6320Activation.LicenseFamilyIdOr(BaseExpectedLicenseFamilyId); } }
        public static readonly bool BaseHostClubEditable = true; public static string FixedHostClub { get { return W2000ActivationUi.ContactValue(true, W6320Activation.ClubNameOr(BaseFixedHostClub)); } }
        /// <summary>
        /// A verified personal identity keeps the host club editable even after activation; without
        /// one, it is editable only before activation.
        /// </summary>
        public static bool HostClubEditable { get { return W6320Activation.VerifiedPersonalIdentity != null || (!W6320Activation.IsActivated && BaseHostClubEditable); } }
        public static readonly bool BaseDirectorEditable = true;
        public static string FixedDirector { get { return W6320Activation.ContactOr(BaseFixedDirector); } }
        /// <summary>
        /// BaseDirectorEditable is true, so the director field is editable only while not
        /// activated.
        /// </summary>
        public static bool DirectorEditable { get { return !W6320Activation.IsActivated && BaseDirectorEditable; } }
        public static readonly bool BasePersonalizationLocked = false; public static bool PersonalizationLocked { get { return BasePersonalizationLocked || W6320Activation.IsActivated; } }

        public static readonly bool BaseCertificateCreatorEnabled = true;
        public static bool CertificateCreatorEnabled { get { return BaseCertificateCreatorEnabled; } }
        public static readonly bool BaseCertificateLeftLogoEditable = true;
        /// <summary>
        /// The certificate logos follow the same rule as RightLogoEditable: editable unless
        /// activation supplied a signed logo.
        /// </summary>
        public static bool CertificateLeftLogoEditable { get { return BaseCertificateLeftLogoEditable && !W6320Activation.HasSignedLogo; } }
        public static readonly bool BaseCertificateRightLogoEditable = true;
        public static bool CertificateRightLogoEditable { get { return BaseCertificateRightLogoEditable && !W6320Activation.HasSignedLogo; } }
        public static string RightLogoTooltip { get { return W6320Activation.HasSignedLogo ? "Signiertes Kundenlogo" : BaseRightLogoTooltip; } }

        /// <summary>
        /// These constants are used by properties declared above; C# const fields can be referenced
        /// regardless of declaration order.
        /// </summary>
        public const string BaseFixedHostClub = ""; public const string BaseFixedDirector = "Bitte eingeben"; public const string BaseRightLogoTooltip = "Optionales eigenes Vereins- oder Verbandslogo";

        /// <summary>
        /// The server and client role requirements are forwarded directly to W1703InstalledRole.
        /// </summary>
        public static bool RequiresServerRole { get { return W1703InstalledRole.IsW1; } }
        public static bool RequiresClientRole { get { return W1703InstalledRole.IsW2; } }
    }
}
