using System;

namespace ZenneRia
{
    /// <summary>
    /// W400: edition values shown by the dashboard, the start screens and the dialog captions.
    /// Nothing is stored here; every member reads the same source as MainForm, so the dashboard
    /// and the competition window always show the same edition.
    /// </summary>
    internal static class W400Edition
    {
        /// <summary>Visible program version, the same constant as MainForm.VersionText.</summary>
        internal static string VersionText { get { return MainForm.EditionVersionText; } }

        /// <summary>Internal build identifier shown on the splash screen, e.g. "BW-A02000".</summary>
        internal static string InternalBuildId { get { return W1703EditionConfig.InternalVersion; } }

        internal static string EditionText { get { return W1703EditionConfig.EditionText; } }

        internal static string DataSubfolder { get { return W1703EditionConfig.DataSubfolder; } }

        internal static string LeftLogoFile { get { return W1703EditionConfig.LeftLogoFile; } }

        /// <summary>The right logo of the edition, as MainForm.RightLogoFile reads it.</summary>
        internal static string RightLogoFile { get { return W1703EditionConfig.DefaultRightLogoFile; } }
    }

    public partial class MainForm
    {
        /// <summary>Makes the private VersionText constant readable for W400Edition.</summary>
        internal static string EditionVersionText { get { return VersionText; } }
    }
}
