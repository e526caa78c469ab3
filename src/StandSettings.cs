using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenneRia
{
    /// <summary>
    /// Installation-wide settings stored in the shared master-data file: stand distances, club
    /// options, print mode, certificate texts and logos, folders and the demo-data marker. The
    /// constructor leaves the distance lists empty so XmlSerializer fills them only with the
    /// stored values; CreateDefaults gives the settings of a new installation.
    /// </summary>
    [Serializable]
    public class StandSettings
    {
        /// <summary>
        /// Schema of the settings written by this version. Normalize brings older settings up to
        /// it; the parameters dialog sets it before normalizing, so choices made there stay as
        /// they are.
        /// </summary>
        public const int CurrentSchemaVersion = 9;

        internal static readonly string[] DefaultHomeHandgunDistances = { "10 m", "18 m", "25 m", "30 m", "50 m", "60 m", "70 m" };
        internal static readonly string[] DefaultHomeLonggunDistances = { "10 m", "18 m", "25 m", "30 m", "35 m", "50 m", "65 m" };
        internal static readonly string[] DefaultAwayHandgunDistances = { "5 m", "10 m", "18 m", "25 m", "30 m", "50 m", "60 m", "70 m", "90 m" };
        internal static readonly string[] DefaultAwayLonggunDistances = { "10 m", "18 m", "25 m", "30 m", "35 m", "50 m", "65 m" };
        internal static readonly string[] PlacementStyles = { "Platz: 1", "1. Platz", "Erster Platz" };

        public int SchemaVersion { get; set; }
        public List<string> HomeHandgunDistances { get; set; }
        public List<string> HomeLonggunDistances { get; set; }
        public List<string> AwayHandgunDistances { get; set; }
        public List<string> AwayLonggunDistances { get; set; }
        public bool ShowHomeHandgun50RifleRange { get; set; }
        public bool EnableMultipleClubs { get; set; }
        public int AdditionalGuestClubCount { get; set; }
        public bool EnableDualStandView { get; set; }
        public string DefaultHostClub { get; set; }
        /// <summary>
        /// "Dialog" shows the printer selection before printing, "Direct" prints at once.
        /// </summary>
        public string PrintMode { get; set; }
        public string TemplateFolder { get; set; }
        public string BackupFolder { get; set; }
        public string UpdateFolder { get; set; }
        /// <summary>
        /// A blank body text means the built-in default text of that certificate type.
        /// </summary>
        public string CertificateBodyStandard { get; set; }
        public string CertificateBodyParticipation { get; set; }
        public string CertificateBodyWinner { get; set; }
        public string CertificateBodyTeam { get; set; }
        public List<CertificateTextRule> CertificateTextRules { get; set; }
        public string CertificatePlacementStyle { get; set; }
        public string CertificateLeftLogoPath { get; set; }
        public string CertificateRightLogoPath { get; set; }
        /// <summary>
        /// Set once the demo data were created or removed, so they are not created again.
        /// </summary>
        public bool K2DemoDataProvisioned { get; set; }

        public StandSettings()
        {
            HomeHandgunDistances = new List<string>();
            HomeLonggunDistances = new List<string>();
            AwayHandgunDistances = new List<string>();
            AwayLonggunDistances = new List<string>();
            CertificateTextRules = new List<CertificateTextRule>();
            AdditionalGuestClubCount = 1;
            DefaultHostClub = "";
            PrintMode = "Dialog";
            TemplateFolder = "";
            BackupFolder = "";
            UpdateFolder = "";
            CertificateBodyStandard = "";
            CertificateBodyParticipation = "";
            CertificateBodyWinner = "";
            CertificateBodyTeam = "";
            CertificatePlacementStyle = PlacementStyles[0];
            CertificateLeftLogoPath = "";
            CertificateRightLogoPath = "";
        }

        /// <summary>
        /// Settings of a new installation: all stand distances offered, one guest club, printer
        /// dialog before printing, dual stand view available, no demo data created yet.
        /// </summary>
        public static StandSettings CreateDefaults()
        {
            StandSettings settings = new StandSettings();
            settings.SchemaVersion = CurrentSchemaVersion;
            settings.HomeHandgunDistances.AddRange(DefaultHomeHandgunDistances);
            settings.HomeLonggunDistances.AddRange(DefaultHomeLonggunDistances);
            settings.AwayHandgunDistances.AddRange(DefaultAwayHandgunDistances);
            settings.AwayLonggunDistances.AddRange(DefaultAwayLonggunDistances);
            settings.EnableDualStandView = true;
            return settings;
        }

        /// <summary>
        /// Repairs loaded values and only fills gaps, so repeated calls change nothing more.
        /// Settings from a schema before CurrentSchemaVersion had no stand distances, so empty
        /// distance lists get the defaults once. The guest club count is kept within 1 to 8, an
        /// unknown print mode or placement style falls back to the first choice, and missing
        /// texts, folders and lists become empty.
        /// </summary>
        public void Normalize()
        {
            if (HomeHandgunDistances == null) HomeHandgunDistances = new List<string>();
            if (HomeLonggunDistances == null) HomeLonggunDistances = new List<string>();
            if (AwayHandgunDistances == null) AwayHandgunDistances = new List<string>();
            if (AwayLonggunDistances == null) AwayLonggunDistances = new List<string>();
            if (SchemaVersion < CurrentSchemaVersion)
            {
                if (HomeHandgunDistances.Count == 0) HomeHandgunDistances.AddRange(DefaultHomeHandgunDistances);
                if (HomeLonggunDistances.Count == 0) HomeLonggunDistances.AddRange(DefaultHomeLonggunDistances);
                if (AwayHandgunDistances.Count == 0) AwayHandgunDistances.AddRange(DefaultAwayHandgunDistances);
                if (AwayLonggunDistances.Count == 0) AwayLonggunDistances.AddRange(DefaultAwayLonggunDistances);
                SchemaVersion = CurrentSchemaVersion;
            }
            AdditionalGuestClubCount = Math.Max(1, Math.Min(8, AdditionalGuestClubCount));
            if (DefaultHostClub == null) DefaultHostClub = "";
            PrintMode = string.Equals(PrintMode, "Direct", StringComparison.OrdinalIgnoreCase) ? "Direct" : "Dialog";
            if (TemplateFolder == null) TemplateFolder = "";
            if (BackupFolder == null) BackupFolder = "";
            if (UpdateFolder == null) UpdateFolder = "";
            if (CertificateBodyStandard == null) CertificateBodyStandard = "";
            if (CertificateBodyParticipation == null) CertificateBodyParticipation = "";
            if (CertificateBodyWinner == null) CertificateBodyWinner = "";
            if (CertificateBodyTeam == null) CertificateBodyTeam = "";
            string style = PlacementStyles.FirstOrDefault(x => string.Equals(x, (CertificatePlacementStyle ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            CertificatePlacementStyle = style ?? PlacementStyles[0];
            if (CertificateLeftLogoPath == null) CertificateLeftLogoPath = "";
            if (CertificateRightLogoPath == null) CertificateRightLogoPath = "";
            if (CertificateTextRules == null) CertificateTextRules = new List<CertificateTextRule>();
            CertificateTextRules.RemoveAll(x => x == null);
        }
    }

    /// <summary>
    /// Individual certificate text for the places FromPlace to ToPlace (both included), e.g. 1–3.
    /// </summary>
    [Serializable]
    public class CertificateTextRule
    {
        public int FromPlace { get; set; }
        public int ToPlace { get; set; }
        public string Text { get; set; }

        public CertificateTextRule()
        {
            Text = "";
        }
    }
}
