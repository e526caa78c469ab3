using System;
using System.IO;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// What the dashboard's licence guide bar shows. Full hides the bar.
    /// </summary>
    internal enum W1130GuideState
    {
        Demo,
        Full,
        LicenseProblem
    }

    /// <summary>
    /// The dashboard's licence guide: reads the licence state, describes it in one line and leads
    /// to the licence centre. German source texts go through W500Localization.ProgramText.
    /// </summary>
    internal static class W1130ActivationGuide
    {
        /// <summary>
        /// A deactivated installation, a damaged Pro licence or a stored activation that is refused
        /// is a problem; otherwise a verified full version is Full and everything else the demo.
        /// </summary>
        internal static W1130GuideState ReadState()
        {
            if (ProblemText().Length > 0) return W1130GuideState.LicenseProblem;
            return W6320Activation.IsFullVersion ? W1130GuideState.Full : W1130GuideState.Demo;
        }

        internal static string Description(W1130GuideState state)
        {
            switch (state)
            {
                case W1130GuideState.Full:
                    return LicenseCenterStatusText();
                case W1130GuideState.LicenseProblem:
                    return W500Localization.ProgramText("Lizenzproblem: ") + ProblemText() + " " +
                        W500Localization.ProgramText("Die Hilfe zeigt die nächsten Schritte.");
                default:
                    return LicenseCenterStatusText() + " · " +
                        W500Localization.ProgramText("Schritt für Schritt zur Vollversion: Lizenzcenter öffnen.");
            }
        }

        /// <summary>
        /// One line for the licence centre: deactivation, licence problem, full version with the
        /// licensee, or the demo with its remaining days.
        /// </summary>
        internal static string LicenseCenterStatusText()
        {
            if (W1101LicenseMove.IsDeactivated)
                return W500Localization.ProgramText("Lizenzumzug – diese Installation ist deaktiviert (Nur-Lesen).");
            string problem = ProblemText();
            if (problem.Length > 0)
                return W500Localization.ProgramText("Lizenzproblem: ") + problem;
            if (W6320Activation.IsFullVersion)
                return W500Localization.ProgramText("Vollversion aktiv") + " · " + W6320Activation.ClubNameOr("") +
                    " · " + W500Localization.ProgramText("Lizenz") + " " + W6320Activation.EffectiveLicenseId;
            if (W1703InstalledRole.IsW2)
                return W500Localization.ProgramText("BW2 – Freigabe und Laufzeit kommen von der verbundenen BW1.");
            W1703LicenseStatus status;
            try
            {
                status = W1703LicenseManager.Evaluate(Path.Combine(
                    W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder), "lizenz-w1703.dat"));
            }
            catch (Exception ex)
            {
                return W500Localization.ProgramText("Lizenzproblem: ") + ex.Message;
            }
            if (status.IsExpired)
                return W500Localization.ProgramText(W1703EditionConfig.BaseDays + "-Tage-Demo abgelaufen – Nur-Lesen. Die Daten bleiben erhalten.");
            return W500Localization.ProgramText(W1703EditionConfig.BaseDays + "-Tage-Demo") + " · " +
                W500Localization.ProgramText("noch ") + status.DaysRemaining + W500Localization.ProgramText(" Tag(e)");
        }

        /// <summary>
        /// Explains the way to the full version (or out of a licence problem) and returns true when
        /// the user wants the licence centre opened.
        /// </summary>
        internal static bool Show(W400DashboardForm owner)
        {
            W1130GuideState state = ReadState();
            if (state == W1130GuideState.Full) return false;
            string steps = state == W1130GuideState.Demo
                ? W500Localization.ProgramText("1. Im Lizenzcenter die BW-Aktivierung öffnen.\r\n2. Die Installationskennung kopieren und mit der Bestellung senden.\r\n3. Die erhaltene Freischaltdatei (.bwliz) einlesen.")
                : W500Localization.ProgramText("Die vorhandenen Daten bleiben erhalten. Im Lizenzcenter stehen Installationskennung und Lizenzstatus; bitte beides mit der Meldung oben an den Anbieter senden.");
            return W500Localization.ShowMessage(owner, Description(state) + "\r\n\r\n" + steps + "\r\n\r\n" +
                W500Localization.ProgramText("Lizenzcenter jetzt öffnen?"), W2000ActivationUi.Title,
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
        }

        private static string ProblemText()
        {
            if (W1101LicenseMove.IsDeactivated)
                return W500Localization.ProgramText("Diese Installation wurde für einen Lizenzumzug deaktiviert.");
            if (W6320ProLicense.HasIntegrityFailure)
                return W6320ProLicense.IntegrityFailureMessage;
            return W6320Activation.LoadProblem;
        }
    }
}
