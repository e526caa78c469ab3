using System.IO;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// W1703 rechtes Logo: an optional club or federation logo at the right of the header. A
    /// signed customer logo of the activation takes its place and cannot be replaced; otherwise
    /// the user's processed copy in the Logos folder of the data profile is shown.
    /// </summary>
    internal static class W1703RightLogo
    {
        public const string StoredFileName = "Logo-rechts.png";

        public static bool Choose(IWin32Window owner, string dataSubfolder)
        {
            if (!W1703EditionConfig.RightLogoEditable) return false;
            return W1102LeftLogo.ChooseInto(owner, dataSubfolder, StoredFileName,
                W500Localization.T("Logo auswählen"), W1102LeftLogo.T("Filter"), W1102LeftLogo.T("Failed"));
        }

        /// <summary>
        /// Deletes the user's right logo; a fixed edition logo is not touched.
        /// </summary>
        public static bool Remove(string dataSubfolder)
        {
            if (!W1703EditionConfig.RightLogoEditable) return false;
            return W1102LeftLogo.RemoveStored(dataSubfolder, StoredFileName);
        }

        /// <summary>
        /// While the right logo is editable the user's stored logo wins; otherwise, or without
        /// one, the edition's logo file is named. "" when there is neither. Never throws.
        /// </summary>
        public static string Resolve(string dataSubfolder, string editionFile)
        {
            try
            {
                if (W1703EditionConfig.RightLogoEditable)
                {
                    string stored = W1102LeftLogo.StoredPath(dataSubfolder, StoredFileName);
                    if (!string.IsNullOrEmpty(stored) && File.Exists(stored)) return stored;
                }
            }
            catch
            {
                // An unreadable activation state falls through to the edition file.
            }
            return W1102LeftLogo.ProgramFile(editionFile);
        }
    }
}
